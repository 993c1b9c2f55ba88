using System;
using System.Diagnostics;
using System.IO;


namespace NormeVio.WebPrint.Handler.Image
{
    internal class WebPrintImageHandler
    {
        private static void Main(string[] args)
        {
            RunHandler(args);
        }

        // We use a lowercase, normalized, fully qualified path spec
        // so all equivalent strings compare the same
        private static string NormalizeDirPath(string path)
        {
            // Trailing slashes are trimmed and case is folded, so C:\Temp\ and c:\temp compare
            // equal.
            return Path.GetFullPath(path.TrimEnd('\\', '/')).ToLowerInvariant();
        }

        // We compare canonically-formatted strings to make
        // sure that any forms without the same literal string
        // properly compare as equal here (such as "C:" and "C:\")
        private static bool AreDirectoriesEqual(string dir1, string dir2)
        {
            return NormalizeDirPath(dir1) == NormalizeDirPath(dir2);
        }

    
        //
        //This function is checking that the path does not end with "." or ".."
        //which would indicate the parent should be traversed.  Children are
        //acceptable.
        // relative paths are not allowed - as we perform a Path.Combine
        private static string PathCombineCheck(string parentDir, string fname)
        {
            // Avoid security problems with Path.GetFullPath().
            // Path.Combine expects the parent dir to always end in a backslash.
            // but then the next Path.GetFullPath(result) 
            // call will collapse the "final" backslash, causing it to nix
            // out the last path element, which is actually the enclosing
            // folder, instead of pushing it to another child element,
            // which is what we want. So we canonicalize parentDir
            // first, and then add the final backslash in to make sure
            // everything's OK.

            parentDir = Path.GetFullPath(parentDir);

            // append final separator if it wasn't there provided
            if (!parentDir.EndsWith(Path.DirectorySeparatorChar.ToString())) parentDir += Path.DirectorySeparatorChar;

            // the name should already be clean - if it isn't, we aren't going to allow it
            string combinedStr = Path.Combine(parentDir, fname);

            // GetFullPath resolves . and .., so any text change between the two strings means
            // fname held navigation or redundant separators.
            string fullFilePath = Path.GetFullPath(combinedStr);
            // we clean the path up (get rid of any double back-slashes etc)
            if (fullFilePath.ToLowerInvariant() != combinedStr.ToLowerInvariant())
            {
                throw new IOException(string.Format("Path {0} is not a canonical path ({1})", combinedStr, fullFilePath));
            }

            // get the directory path() 
            string checkDir = Path.GetDirectoryName(fullFilePath);

            // This path is not canonicalized properly - as we do not allow directories in the filename
            if (!AreDirectoriesEqual(checkDir, parentDir))
            {
                throw new IOException(string.Format("File name {0} contains directories", fname));
            }

            // grab the file attribues 
            FileAttributes attributes = File.GetAttributes(parentDir);

            // check for reparse point junctions/symbolic links
            if ((attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                throw new IOException(string.Format("Parent directory {0} is a reparse point", parentDir));
            }
            return combinedStr;
        }


    /// <summary>
    /// Prints PASS or FAIL for each path case in dir; rejection cases pass when an exception is
    /// thrown.
    /// </summary>
    private static void RunUnitTests(string dir)
    {
      try
      {
        PathCombineCheck(dir, "f");
        Console.WriteLine("PathCombineCheck normal case PASS");
      }
      catch (Exception e)
      {
        Console.WriteLine("PathCombineCheck on normal case FAIL: {0}", e.Message);
      }
      try
      {
        PathCombineCheck(dir, "d\\..\\e");
        Console.WriteLine("PathCombineCheck dotdot check FAIL");
      }
      catch (Exception e)
      {
        Console.WriteLine("PathCombineCheck dotdot check PASS: {0}", e.Message);
      }
      try
      {
        PathCombineCheck(dir, "../filename");
        Console.WriteLine("PathCombineCheck dotdot Unix check FAIL");
      }
      catch (Exception e)
      {
        Console.WriteLine("PathCombineCheck dotdot Unix check PASS: {0}", e.Message);
      }
      try
      {
        PathCombineCheck(dir, "d\\e");
        Console.WriteLine("PathCombineCheck filename path check FAIL");
      }
      catch (Exception e)
      {
        Console.WriteLine("PathCombineCheck filename path check PASS: {0}", e.Message);
      }
      try
      {
        string junction = Path.Combine(dir, "junction");
        string junctionTarget = Path.Combine(dir, "woof");
        // Each cmd process is waited for, so the junction exists when it is checked.
        Process.Start("cmd.exe", "/c rmdir /Q \"" + junction + "\"").WaitForExit();
        Process.Start("cmd.exe", "/c mkdir \"" + junctionTarget + "\"").WaitForExit();
        Process.Start("cmd.exe", "/c mklink /J \"" + junction + "\" \"" + junctionTarget + "\"").WaitForExit();
        PathCombineCheck(junction, "f");
        Console.WriteLine("PathCombineCheck on junction check FAIL");
      }
      catch (Exception e)
      {
        Console.WriteLine("PathCombineCheck dir junction check PASS: {0}", e.Message);
      }
    }

    public static void RunHandler(string[] args)
        {
            CommandLineHandler cmdLine = new CommandLineHandler(args);
            Logger logger = new Logger(cmdLine, "web-print-handler-image.log");
            logger.Debug("Running WebPrint image handler. JobID={0}", cmdLine.JobID);

            if (cmdLine.TestIfValid)
            {
                logger.Debug("Tested valid - so exiting handler");
                return;
            }
            
            if (cmdLine.RunUnitTests)
            {
                RunUnitTests(cmdLine.TmpDir + Path.DirectorySeparatorChar);
                // Repeats the checks with a drive-only path, which has no trailing separator.
                RunUnitTests("C:");
                return;
            }

            WebPrintJobMetadata jobMD = new WebPrintJobMetadata(logger);
            // Status and metadata files are resolved against the current directory by job id.
            StatusWriter status = new StatusWriter(cmdLine.JobID + ".status");

            string data;
            // In -test mode the metadata comes from the command line and the source file is used
            // as the data file.
            if (cmdLine.SourceFile != null)
            {
                jobMD = new WebPrintJobMetadata(logger, cmdLine.Server, cmdLine.Printer, cmdLine.SourceFile);
                data = cmdLine.SourceFile;
            }
            else
            {
                string metadataFile = cmdLine.JobID + ".metadata";

                if (!jobMD.Parse(metadataFile))
                {
                    logger.Error("Unable to parse metadata file: {0}", metadataFile);
                    status.AppendError("Unable to parse job metadata file");
                    return;
                }
                data = cmdLine.JobID + ".data";
            }

            logger.Debug("dataFile={0}", data);
            if (!File.Exists(data))
            {
                logger.Error("Data file '{0}' does not exist.", data);
                status.AppendError("Print data file does not exist.");
                return;
            }

            // Have to copy the data file into the temp folder with the right filename
            status.AppendStatus(Status.WP_STATUS_PREPARING_JOB);

            string printFile = "";
            try {
                // PrintAsName comes from the job, so it goes through the path check before
                // becoming a file name in the temp folder.
                printFile = PathCombineCheck(cmdLine.TmpDir, jobMD.PrintAsName);
                File.Copy(data, printFile, true);
            }
            catch(Exception ex) {
                logger.Error("Unable to copy data file {0} to file {1}\\{2} error: {3}", 
                    data, cmdLine.TmpDir, jobMD.PrintAsName, ex.Message);
                status.AppendError("Unable copy print data file when preparing print job.");
                return;
            }
            IDocumentProcessor documentProcessor;
            // PDF conversion reads the original data file, while printing uses the renamed copy.
            if (jobMD.ConvertToPdf)
            {
                string convertedDataFile = "";
                try
                {
                    convertedDataFile = PathCombineCheck(cmdLine.HotFolderDir, cmdLine.JobID + "-converted.pdf");
                }
                catch (IOException ex)
                {
                    logger.Error("Invalid converted data file path for pdf job {0}: {1}", cmdLine.JobID, ex.Message);
                    status.AppendError("Unable to create path for converted pdf job.");
                    return;
                }
                documentProcessor = new ImageToPdf(data, convertedDataFile, jobMD, logger);
            }
            else
            {
                documentProcessor = new ImagePrinter(printFile, jobMD, logger);
            }

            try
            {
                status.AppendStatus(Status.WP_STATUS_RENDER_RUNNING);
                documentProcessor.Render();
                status.AppendStatus(Status.WP_STATUS_RENDER_SUCCESS);
            }
            catch (Exception ex)
            {
                logger.Error("Unable to render document {0} for job {1} - Error: {2}",
                    data, cmdLine.JobID, ex.Message);
                status.AppendStatus(Status.WP_ERROR_RENDER_ERROR);
            }
        }
    }
}
