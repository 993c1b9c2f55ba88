/*
 * Holds a print job's settings, either filled directly for a test run or read from a key=value
 * metadata file. Parse reopens the file on each of up to three passes. ParseStream accepts a pass
 * only when it reaches a line starting with "#END", which marks a fully written file.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace NormeVio.WebPrint.Handler
{
    internal class WebPrintJobMetadata
    {
        private const int DefaultTimeout = 60;

        public string MimeType { get; private set; }
        public string Server { get; private set; }
        public string Printer { get; private set; }
        public string PrintAsName { get; private set; }
        public int Copies { get; private set; }
        public int TimeoutSecs { get; private set; }
        public bool ConvertToPdf { get; private set; }
        private readonly Logger _logger;

        public WebPrintJobMetadata(Logger logger)
        {
            _logger = logger;
            // Copies defaults to 1, so a file without a usable copies value prints once.
            Copies = 1;
        }
        
        public WebPrintJobMetadata(Logger logger, string server, string printer, string dataFile)
            : this(logger)
        {
            Server = server;
            Printer = printer;
            PrintAsName = Path.GetFileName(dataFile);
            // A printer named "pdf" in any case selects conversion; TimeoutSecs stays 0 because
            // only Parse applies the default.
            ConvertToPdf = Printer.ToLower() == "pdf";
        }
        
        public bool Parse(string metadataFile)
        {
            var retries = 3;

            if (!File.Exists(metadataFile))
            {
                _logger.Error("Unable to open metadata file {0}", metadataFile);
                return false;
            }
            // Each failed pass waits 500 ms, including the last, so an unfinished file costs about
            // 1.5 s; values set by a failed pass stay unless a later pass sets them again.
            while (retries-- > 0)
            {
                using (StreamReader sr = new StreamReader(metadataFile, Encoding.UTF8))
                {
                    if (ParseStream(sr))
                    {
                        // A missing, zero or negative timeout becomes 60 seconds.
                        if (TimeoutSecs < 1)
                            TimeoutSecs = DefaultTimeout;
                        return true;
                    }
                    else
                    {
                        _logger.Debug("Partially written metadata file detected");
                        Thread.Sleep(500);      // try again
                    }
                }
            }
            return false;
        }

        private bool ParseStream(StreamReader sr)
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                if (line.StartsWith("#END"))
                    return true;

                int indexOfEqual = line.IndexOf('=');
                // Skips lines without "=", with an empty key, or with "=" as the last character;
                // "copies= " still passes and trims to an empty value.
                if (indexOfEqual <= 0 || indexOfEqual+1 >= line.Length)
                    continue;
                string key = line.Substring(0, indexOfEqual).Trim();
                string val = line.Substring(indexOfEqual + 1).Trim();
                int result;
                // Unknown keys are ignored and a repeated key keeps its last value; non-integer
                // copies, timeout or convert-pdf values leave the field unchanged.
                switch (key)
                {
                    case "mime-type": MimeType = val; break;
                    case "server": Server = val; break;
                    case "printer": Printer = val; break;
                    case "print-as-name": PrintAsName = val; break;
                    case "copies": if (int.TryParse(val, out result)) Copies = result; break;
                    case "timeout": if (int.TryParse(val, out result)) TimeoutSecs = result; break;
                    case "convert-pdf":
                        if (int.TryParse(val, out result))
                            ConvertToPdf = (result != 0);
                        break;
                }
            }
            return false;
        }
    }
}
