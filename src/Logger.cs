/*
 * Appends timestamped lines to one log file: in LogDir when given, otherwise under the bare file
 * name relative to the current directory.
 */
using System;
using System.IO;

namespace NormeVio.WebPrint.Handler
{
    public class Logger
    {
        private string _logPath;
        private bool _debugMode;

        public Logger(CommandLineHandler cmdLine, string logFileName)
        {
            _logPath = (cmdLine.LogDir == null) ? logFileName : Path.Combine(cmdLine.LogDir, logFileName);
            _debugMode = cmdLine.DebugEnabled;
        }

        public bool DebugMode { get { return _debugMode; } }
        /// <summary>
        /// Debug lines are written only when -d was given; Info and Error are always written.
        /// </summary>
        public void Debug(string format, params Object[] args)
        {
            if (_debugMode)
                WriteLog("DEBUG", format, args);
        }


        public void Info(string format, params Object[] args)
        {
            WriteLog("INFO", format, args);
        }

        public void Error(string format, params Object[] args)
        {
            WriteLog("ERROR", format, args);
        }

        private void WriteLog(string type, string format, params Object[] args)
        {
            string log = string.Format(format, args);
            // Each line is local time without a year, then the level and message, ending in CRLF.
            string line = string.Format("{0} {1} : {2}\r\n", DateTime.Now.ToString("MMM dd HH:mm:ss"), type, log);
            try
            {
                File.AppendAllText(_logPath, line);
            }
            catch (Exception e)
            {
                // A failed write is reported on the console and swallowed, so a file error does
                // not stop the caller.
                Console.WriteLine("Unable to write to logfile: '{0}', Error: {1}", _logPath, e.Message);
            }
        }
    }
}
