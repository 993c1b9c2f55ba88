/*
 * Parses the handler's command line in one pass into read-only properties. Flags set booleans,
 * options that take a value consume the next argument, and one bare argument becomes JobID. After
 * the loop, a missing job id is checked, and the shared temp folder is created and stored in
 * TmpDir. On any failure the usage text is printed and the exception is rethrown to the caller.
 */
using System;
using System.Collections;
using System.IO;

namespace NormeVio.WebPrint.Handler
{
    public class CommandLineHandler
    {
        /// <summary>
        /// Server, Printer and SourceFile are set only by -test, from the three arguments that
        /// follow it.
        /// </summary>
        public string Server { get; private set; }
        public string Printer { get; private set; }

        public string SourceFile { get; private set; }
        public bool RunUnitTests { get; private set; }

        public bool DebugEnabled { get; private set; }

        public bool TestIfValid { get; private set; }

        public bool RunningAsService { get; private set; }

        /// <summary>
        /// TimeoutSecs is never assigned in this class, so it stays 0.
        /// </summary>
        public int TimeoutSecs { get; private set; }

        public string LogDir { get; private set; }
        /// <summary>
        /// Recomputed on each read as a web-print folder under the user's temp path; TmpDir keeps a
        /// copy once parsing succeeds.
        /// </summary>
        private string TempDir
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "web-print");
            }
        }

        public string TmpDir { get; private set; }
        public string JobID { get; private set; }

        public string HotFolderDir { get; private set; }

        public static string Usage
        {
            get
            {
                // FriendlyName is normally the executable's file name, so the usage names the
                // program as it was started.
                string exePath = AppDomain.CurrentDomain.FriendlyName;
                return String.Format("Usage: {0} [-d] [-t] [-l logdir] [-o options] jobid\n" +
                    " or: {0} -test server printer sourceFile\n" +
                    " or: {0} -unittests", exePath);
            }
        }

        public CommandLineHandler(string[] args)
        {
            // With no arguments the constructor returns without throwing, leaving every property
            // at its default, including a null JobID and TmpDir.
            if (args == null || args.Length == 0)
            {
                Console.WriteLine(Usage);
                return;
            }

            try
            {

                // A manual enumerator lets value-taking options step past their value inside the
                // same loop.
                IEnumerator argEnumerator = args.GetEnumerator();
                while (argEnumerator.MoveNext())
                {
                    string arg = argEnumerator.Current as string;
                    switch (arg)
                    {
                        case "-unittests":
                            RunUnitTests = true;
                            continue;

                        case "-test":
                            //arg server printer sourceFile
                            argEnumerator.MoveNext();
                            Server = argEnumerator.Current as string;
                            argEnumerator.MoveNext();
                            Printer = argEnumerator.Current as string;
                            argEnumerator.MoveNext();
                            SourceFile = argEnumerator.Current as string;
                            // These defaults apply only if -h or -l came earlier; a later -h or -l
                            // still overrides them, since the last assignment wins.
                            if (HotFolderDir == null)
                                HotFolderDir = TempDir;
                            if (LogDir == null)
                                LogDir = TempDir;
                            continue;

                        case "-d":
                            DebugEnabled = true;
                            continue;

                        case "-t":
                            TestIfValid = true;
                            continue;

                        case "-s":
                            RunningAsService = true;
                            continue;

                        case "-l":
                            // A value-taking option at the very end throws, which the catch turns
                            // into the usage message plus a rethrow.
                            if (!argEnumerator.MoveNext())
                                throw new InvalidOperationException("Missing log directory value");
                            LogDir = argEnumerator.Current as string;
                            continue;

                        case "-h":
                            if (!argEnumerator.MoveNext())
                                throw new InvalidOperationException("Missing hot folder directory value");
                            HotFolderDir = argEnumerator.Current as string;
                            continue;

                        case "-o":
                            //Options value is accepted but not used.
                            if (!argEnumerator.MoveNext())
                                throw new InvalidOperationException("Missing options string");
                            continue;

                        default:
                            // Only one bare argument is allowed; for example "a b" sets JobID to
                            // "a" and then throws on "b".
                            if (JobID != null)
                                throw new InvalidOperationException("Too many arguments");
                            JobID = arg.Trim();
                            continue;

                    }
                }

                // Without a job id, -test (which sets SourceFile) or -t still run under the
                // placeholder id "1234"; any other run fails here, and -unittests skips the check.
                if (JobID == null && !RunUnitTests)
                {
                    if (SourceFile == null && !TestIfValid)
                        throw new InvalidOperationException("Missing JobID");
                    JobID = "1234";
                }

                // The temp folder is created only after validation, so rejected arguments create
                // nothing on disk.
                TmpDir = TempDir;
                if (!File.Exists(TmpDir))
                    Directory.CreateDirectory(TmpDir);
            }
            catch (Exception)
            {
                // Every parsing failure prints the usage before the exception is rethrown
                // unchanged.
                Console.WriteLine(Usage);
                throw;
            }

        }
    }
}
