/*
 * Runs SqlInstance.exe under mono against a throwaway registry and checks the text files it
 * writes. The static constructor points MONO_REGISTRY_PATH at a fresh temp folder before any
 * registry call, so Register fills that registry with instance names and Setup paths. Run starts
 * the program with a given registry folder, and Lines reads its outputs from the base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SqlInstance.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The program runs with this as its working directory and Lines reads from here, so output
        /// files given by bare names are found.
        /// </summary>
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static ProgramTests()
        {
            // Mono reads this once, at the first registry call; the started program inherits it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        /// <summary>
        /// Writes two keys: under "Instance Names\SQL" the instance maps to its folder, and under
        /// that folder's Setup key the SQLPath value is stored. xRegKey must end in a backslash
        /// because it is concatenated directly.
        /// </summary>
        private static void Register(string xRegKey, string xInstance, string xFolder, string xPath)
        {
            using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(xRegKey + @"Instance Names\SQL"))
            {
                lKey.SetValue(xInstance, xFolder);
            }

            using (RegistryKey lKey = Registry.LocalMachine.CreateSubKey(xRegKey + xFolder + @"\Setup"))
            {
                lKey.SetValue("SQLPath", xPath);
            }
        }

        private static void Run(string xRegistry, params string[] xParam)
        {
            ProcessStartInfo lStart = new ProcessStartInfo("mono", "SqlInstance.exe " + string.Join(" ", xParam));
            lStart.WorkingDirectory = Folder;
            lStart.UseShellExecute = false;
            lStart.EnvironmentVariables["MONO_IOMAP"] = "all";
            lStart.EnvironmentVariables["MONO_REGISTRY_PATH"] = xRegistry;

            using (Process lProcess = Process.Start(lStart))
            {
                lProcess.WaitForExit();
                // A nonzero exit fails the test before any output is read.
                Assert.Equal(0, lProcess.ExitCode);
            }
        }

        private static string[] Lines(string xFile)
        {
            return File.ReadAllLines(Path.Combine(Folder, xFile));
        }

        [Fact]
        public void WritesInstancesOfBothViewsToTheGivenFiles()
        {
            Register(@"SOFTWARE\Microsoft\Microsoft SQL Server\", "MAIN", "MSSQL15.MAIN", @"C:\Sql\Main");
            Register(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\", "OLD", "MSSQL10.OLD", @"C:\Sql\Old");
            // Listed, but its Setup key is gone: its line has an empty path.
            Register(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\", "GONE", "MSSQL9.GONE", "");
            Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server\MSSQL9.GONE\Setup");

            // The two arguments name the list file and the path file; the expected order is the
            // plain view's instances, then the Wow6432Node ones.
            Run(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "List.txt", "Path.ini");

            Assert.Equal(new[] { "MAIN", "OLD", "GONE" }, Lines("List.txt"));
            Assert.Equal(new[] { "[SQLExePath]", @"MAIN=C:\Sql\Main", @"OLD=C:\Sql\Old", "GONE=" }, Lines("Path.ini"));
        }

        [Fact]
        public void WritesOnlyTheHeaderToTheDefaultFilesWhenNothingIsRegistered()
        {
            // No arguments, so the default file names are used, and the new folder is an empty
            // registry with no instances.
            Run(NewFolder());

            Assert.Empty(Lines("SrvList.fgd"));
            Assert.Equal(new[] { "[SQLExePath]" }, Lines("SrvExePath.fgd"));
        }
    }
}
