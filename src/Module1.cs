/*
 * A console tool that takes a server name and a destination folder, then writes one text file per
 * SQL Server Agent job on that server, each holding the job's SMO script. Main checks the
 * arguments and builds the folder path "<destination>\<server name>\Jobs", creating it if absent.
 * It then walks the server's job collection by index. StrFormatForFileName turns each job name
 * into something usable in a file name. Each file is opened, written and closed inside its own
 * try.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.SqlServer.Management.Smo;

namespace ConsoleJobScripter
{
    internal static class Module1
    {
        /// <summary>
        /// Each of the nine characters Windows rejects in file names becomes an underscore, one
        /// Replace per character; for example "Backup: DB/Log" becomes "Backup_ DB_Log". An empty
        /// string comes back empty.
        /// </summary>
        public static string StrFormatForFileName(string str)
        {
            str = str.Replace("\\", "_");
            str = str.Replace("/", "_");
            str = str.Replace(":", "_");
            str = str.Replace("*", "_");
            str = str.Replace("?", "_");
            str = str.Replace("\"", "_");
            str = str.Replace("<", "_");
            str = str.Replace(">", "_");
            str = str.Replace("|", "_");

            return str;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Server server;
            string path;
            int cntr;
            System.Collections.Specialized.StringCollection jobscript;
            int jobCount;
            string fileName;

            // check parameters to see if the input is valid
            if (args.Length == 0) // there are no parameters entered.
            {
                Console.WriteLine("No parameters are entered!!");
                Console.WriteLine("Enter 'ConsoleJobScripter.exe ?' for help");
                return;
            }
            else if (args[0] == "?" || args[0] == "help") // help is asked for, show help and usage syntax.
            {
                // Help is tested before the two-argument check, so "?" or "help" alone shows usage
                // rather than the missing-folder message.
                string HelpStr;
                HelpStr = "" + "\r\n" + "Usage:" + "\r\n" + "    ConsoleJobScripter.exe is a Job Scritping application that scripts out" + "\r\n" + "    all the jobs on a server and saves all the scripts of every single job" + "\r\n" + "    into the descination folder" + "\r\n" + "\r\n" + "Syntax: " + "\r\n" + "    ConsoleJobScripter.exe <servername> <destinationFolderPath>" + "\r\n" + "Example:" + "\r\n" + "    ConsoleJobScripter.exe sqlhost01 c:\\scripts" + "\r\n" + "\r\n" + "> ? =  Help" + "\r\n" + "> ServerName = Name of the server you want the jobs to be scripted out for" + "\r\n" + "> Path = Path of the destination folder where the scripts will be stored" + "\r\n" + "> Note: A new flder with the Instance name will be created in this " + "\r\n" + "        directory if it doesnt already exist" + "\r\n" + "\r\n";
                Console.Write(HelpStr);
                return;
            }
            else if (args.Length < 2) // the destination folder is missing.
            {
                Console.WriteLine("No destination folder is entered!!");
                Console.WriteLine("Enter 'ConsoleJobScripter.exe ?' for help");
                return;
            } // end checking parameters

            // The console title is saved here and put back at the end of Main, after the last job.
            string CurTitle = Console.Title;
            Console.Title = "ConsoleJobScripter.exe is working, please wait...";

            server = new Server(args[0]);
            path = args[1];
            // Dropping one trailing backslash keeps the join below from doubling it: "c:\scripts\"
            // with server sqlhost01 gives "c:\scripts\sqlhost01\Jobs".
            if (path.EndsWith("\\"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            path = path + "\\" + server.Name + "\\Jobs";
            Console.WriteLine("Server:" + server.ToString());
            Console.WriteLine("Path:  " + path);
            Console.WriteLine("==============================================");
            if (System.IO.Directory.Exists(path) == false)
            {
                Console.WriteLine(path + " doesn't exist; It will be created now. ");
                try
                {
                    // CreateDirectory also creates any missing parent folders, so the server-name
                    // level and the Jobs level are made in one call.
                    System.IO.Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    // The error is only printed and Main carries on, so each job's file creation
                    // below will then report its own error.
                    Console.Write(" >> Houston, we have a problem. << " + "\r\n" + "JobScripter encountered a problem while creating the folder '" + path + "'" + "\r\n" + "Reason:" + "\r\n" + ex.ToString());
                }
            }
            // The count is read once before the loop, and jobs are then fetched by position from 0
            // to jobCount - 1.
            jobCount = server.JobServer.Jobs.Count;
            cntr = 0;
            Console.WriteLine(">>Creating " + jobCount.ToString() + " jobScript files at " + path);

            while (cntr < jobCount)
            {
                Console.WriteLine(cntr.ToString() + ") " + server.JobServer.Jobs[cntr].Name);
                // The cleaned name is used only in the file name; the console line above and the
                // file header keep the job's real name.
                string jobName = StrFormatForFileName(server.JobServer.Jobs[cntr].Name);
                // The clock is read once and written zero-padded in the Gregorian calendar, so the
                // name is fixed-width: yyyyMMdd_HHmmss.
                fileName = path + "\\" + server.Name + "_" + jobName + "_" + DateAndTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt";
                System.IO.StreamWriter strm = null;

                // A failure on one job is reported and the loop moves on to the next, so one bad
                // job or file does not stop the run.
                try
                {
                    // The script is fetched before the file is created, so if Script() throws, no
                    // file is left behind for that job.
                    jobscript = server.JobServer.Jobs[cntr].Script();
                    strm = System.IO.File.CreateText(fileName);
                    strm.WriteLine("-- DB Server: " + server.Name + " - SQL server Version: " + server.Information.VersionString);
                    strm.WriteLine("-- Job Name(" + cntr.ToString() + "): " + server.JobServer.Jobs[cntr].Name);
                    strm.WriteLine("-- Script generated using ConsoleJobScripter at " + DateAndTime.Now.ToString());
                    strm.WriteLine("----------------------------------------------------------------------------");

                    foreach (string curline in jobscript)
                    {
                        // WriteLine already ends the line, so adding "\r\n" leaves a blank line
                        // after every script line.
                        strm.WriteLine(curline + "\r\n");
                    }
                    strm.WriteLine("-- End Of Script --");
                    // Close runs only on the success path; the catch below disposes the writer
                    // when an earlier step throws.
                    strm.Close();
                }
                catch (Exception ex)
                {
                    Console.Write("JobScripter encountered a problem creating the file:" + "\r\n" + "    '" + fileName + "'" + "\r\n" + "Please refer the error message below:" + "\r\n" + ex.ToString());
                    // The file is closed here too, so a failed write does not leave it open; closing
                    // it may fail again on the same fault, which has been reported just above.
                    if (strm != null)
                    {
                        try
                        {
                            // An IOException thrown while disposing is ignored, so the loop still
                            // moves on to the next job.
                            strm.Dispose();
                        }
                        catch (System.IO.IOException)
                        {
                        }
                    }
                }

                // The counter is advanced outside the try, so the next job is reached whether or
                // not this one failed.
                cntr = cntr + 1;
            }

            Console.Title = CurTitle;
        }
    }
}
