/*
 * Loads the TlcConnector.OutputFile assembly by name and invokes its Program.Main by reflection,
 * checking the exit code and the written file. Arguments after the path are appended joined by a
 * space, with nothing inserted between calls, and missing folders are created. The second fact
 * checks the exit codes for no arguments, a path alone, and a folder given as the path.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace TlcConnector.Tests
{
    public class OutputFileTests
    {
        private static int Run(params string[] args)
        {
            // Main must be public and static, take string[] and return int, as the null Invoke
            // target and the cast require.
            var main = Assembly.Load("TlcConnector.OutputFile").GetType("TlcConnector.OutputFile.Program").GetMethod("Main");
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void AppendsArgumentsToFileInNewFolder()
        {
            // The fresh GUID folder and its "sub" folder do not exist yet, so the first call must
            // create both.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "sub", "measures.csv");

            Assert.Equal(0, Run(file, "1.234;01/02/2026", "name\r\n"));
            Assert.Equal(0, Run(file, "5.678"));

            Assert.Equal("1.234;01/02/2026 name\r\n5.678", File.ReadAllText(file));

            // A bare file name is a file of the current directory.
            string previous = System.Environment.CurrentDirectory;
            System.Environment.CurrentDirectory = Path.GetDirectoryName(file);
            try
            {
                Assert.Equal(0, Run("bare.csv", "9.0"));
            }
            finally
            {
                // The current directory is process-wide, so it is restored in finally for later
                // tests.
                System.Environment.CurrentDirectory = previous;
            }
            Assert.Equal("9.0", File.ReadAllText(Path.Combine(Path.GetDirectoryName(file), "bare.csv")));
        }

        [Fact]
        public void ExitCodesTellWhatFailed()
        {
            Assert.Equal(1, Run());
            Assert.Equal(2, Run(Path.Combine(Path.GetTempPath(), "unused.csv")));
            Assert.Equal(-1, Run(Path.GetTempPath(), "text"));
        }
    }
}
