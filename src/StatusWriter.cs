/*
 * Appends one-line records to a single status file, prefixed "STATUS " or "ERROR-RAW " and ending
 * in a newline.
 */
using System;
using System.IO;

namespace NormeVio.WebPrint.Handler
{
    public class StatusWriter
    {
        private readonly string _statusFile;

        public StatusWriter(string statusFile)
        {
            _statusFile = statusFile;
        }
        
        private void AppendLine(string line)
        {
            try
            {
                // Write failures go to the console and are swallowed, so status reporting does not
                // abort the job.
                File.AppendAllText(_statusFile, line + "\n");
            }
            catch (Exception e)
            {
                Console.WriteLine("Unable to append to status file: '{0}, Error: {1}", _statusFile, e.Message);
            }
        }

        public void AppendError(string error)
        {
            AppendLine("ERROR-RAW " + error);
        }
        
        public void AppendStatus(string status)
        {
            AppendLine("STATUS " + status);
        }
        
    }
}
