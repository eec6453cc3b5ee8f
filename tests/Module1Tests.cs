using System;
using System.Linq;
using Xunit;

namespace ConsoleJobScripter.Tests
{
    // Runs Module1.Main as the program does, with the console captured. The run needs MONO_IOMAP=all,
    // as the README's test command sets, so the program's backslash paths make real folders.
    public class Module1Tests : IDisposable
    {
        private readonly string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public Module1Tests()
        {
            System.IO.Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("SMO_STANDIN_SERVERS", temp);
            // Both jobs have no steps, so each script holds only the sp_add_job and
            // sp_add_jobserver batches. The first name has a colon and a slash to test file-name
            // cleaning.
            System.IO.File.WriteAllText(System.IO.Path.Combine(temp, "testhost.xml"),
                "<server version=\"14.0\"><job name=\"Copy: A/B\" enabled=\"1\" /><job name=\"Second\" enabled=\"0\" /></server>");
        }

        public void Dispose()
        {
            // The recursive delete also removes the out, Jobs and blocked entries the tests
            // create.
            System.IO.Directory.Delete(temp, true);
        }

        private static string Run(params string[] args)
        {
            System.IO.TextWriter console = Console.Out;
            System.IO.StringWriter output = new System.IO.StringWriter();
            Console.SetOut(output);
            try
            {
                Module1.Main(args);
            }
            finally
            {
                // This is restored in finally so that a Main that throws does not leave later
                // tests writing into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void NoArgumentsGivesMessageAndHelpHint()
        {
            Assert.Equal("No parameters are entered!!" + Environment.NewLine + "Enter 'ConsoleJobScripter.exe ?' for help" + Environment.NewLine, Run());
        }

        [Theory]
        [InlineData("?")]
        [InlineData("help")]
        public void HelpGivesUsage(string arg)
        {
            string output = Run(arg);
            Assert.Contains("Usage:", output);
            Assert.Contains("ConsoleJobScripter.exe <servername> <destinationFolderPath>", output);
        }

        [Fact]
        public void ServerWithoutDestinationGivesMessage()
        {
            Assert.StartsWith("No destination folder is entered!!", Run("testhost"));
        }

        [Fact]
        public void ServerAndDestinationWriteOneScriptPerJob()
        {
            string output = Run("testhost", temp + "\\out\\");

            string jobs = System.IO.Path.Combine(temp, "out", "testhost", "Jobs");
            // "Second" is the job at zero-based index 1, matching the Job Name(0) header for the
            // first job.
            Assert.Contains("1) Second", output);
            string[] files = System.IO.Directory.GetFiles(jobs).OrderBy(f => f).ToArray();
            Assert.Equal(2, files.Length);
            // Sorting puts the "Copy" file first. The ':' and '/' become '_' while the space
            // stays, and an eight-digit date and six-digit time follow.
            Assert.Matches("^testhost_Copy_ A_B_[0-9]{8}_[0-9]{6}\\.txt$", System.IO.Path.GetFileName(files[0]));
            string[] lines = System.IO.File.ReadAllLines(files[0]);
            Assert.Equal("-- DB Server: testhost - SQL server Version: 14.0", lines[0]);
            Assert.Equal("-- Job Name(0): Copy: A/B", lines[1]);
            Assert.StartsWith("-- Script generated using ConsoleJobScripter at ", lines[2]);
            // The nine lines are three header lines, this 76-dash rule, the two batches each
            // followed by a blank line, and the end marker.
            Assert.Equal(new string('-', 76), lines[3]);
            Assert.StartsWith("EXEC msdb.dbo.sp_add_job ", lines[4]);
            Assert.Equal("", lines[5]);
            Assert.StartsWith("EXEC msdb.dbo.sp_add_jobserver ", lines[6]);
            Assert.Equal("", lines[7]);
            Assert.Equal("-- End Of Script --", lines[8]);
            Assert.Equal(9, lines.Length);
        }

        [Fact]
        public void FolderThatFailsIsReportedAndRunGoesOn()
        {
            string blocked = System.IO.Path.Combine(temp, "blocked");
            // A plain file where a folder is needed makes creating folders under it fail.
            System.IO.File.WriteAllText(blocked, "");

            string output = Run("testhost", blocked);

            Assert.Contains("JobScripter encountered a problem while creating the folder", output);
            Assert.Contains("1) Second", output);
            // Splitting on the message and subtracting one counts its occurrences, one per job, so
            // 2 shows that neither failure stopped the run.
            Assert.Equal(2, output.Split(new[] { "encountered a problem creating the file" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void JobThatFailsToScriptIsReportedAndRunGoesOn()
        {
            // enabled="x" cannot be cast to int in Job.Script, so scripting Broken throws while
            // Second still scripts.
            System.IO.File.WriteAllText(System.IO.Path.Combine(temp, "badhost.xml"),
                "<server version=\"14.0\"><job name=\"Broken\" enabled=\"x\" /><job name=\"Second\" enabled=\"0\" /></server>");

            string output = Run("badhost", temp);

            Assert.Contains("encountered a problem creating the file", output);
            string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(temp, "badhost", "Jobs"));
            Assert.StartsWith("badhost_Second_", System.IO.Path.GetFileName(Assert.Single(files)));
        }

        [Fact]
        public void FileNameForbiddenCharactersBecomeUnderscores()
        {
            // Each of the nine forbidden characters becomes '_', while the space and the dot are
            // kept.
            Assert.Equal("a_b_c_d_e_f_g_h_i_ j.k", Module1.StrFormatForFileName("a\\b/c:d*e?f\"g<h>i| j.k"));
        }
    }
}
