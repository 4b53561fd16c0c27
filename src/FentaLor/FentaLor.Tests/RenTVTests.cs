/*
 * Launches RenTV.dll through dotnet as a child process, then checks the file names it leaves in a
 * fresh temporary folder and the text it prints. Each test fills a folder with small files using
 * NewFolder, runs the program with Run, and compares the sorted names from Files with the expected
 * ones. The stubs folder is put first on PATH and is also passed as an argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RenTV.Tests
{
    // One class: every run of RenTV shares the temporary folder /@RenTV/.
    public class RenTVTests
    {
        /// <summary>
        /// Walks six folders up from the test binaries to reach the stubs folder.
        /// </summary>
        static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../../stubs"));

        /// <summary>
        /// Runs RenTV.dll as its user does, in WorkingFolder, with stubs/ first on the PATH and standard input closed.
        /// </summary>
        static string Run(string WorkingFolder, params string[] Args)
        {
            ProcessStartInfo PSI = new ProcessStartInfo("dotnet");
            PSI.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RenTV.dll"));
            foreach (string Arg in Args) PSI.ArgumentList.Add(Arg);
            PSI.WorkingDirectory = WorkingFolder;
            PSI.Environment["PATH"] = Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            PSI.RedirectStandardInput = true;
            PSI.RedirectStandardOutput = true;
            Process P = Process.Start(PSI);
            // Closing input at once gives any prompt the program reads an end of stream, so it
            // cannot wait forever.
            P.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full pipe from stalling the child
            // process.
            string Output = P.StandardOutput.ReadToEnd();
            P.WaitForExit();
            return Output;
        }

        static string[] Files(string Folder)
        {
            // An ordinal sort fixes the order, e.g. "The.Office..." comes before "TheSimpsons..."
            // because '.' sorts below 'S'.
            return Directory.GetFiles(Folder).Select(Path.GetFileName).OrderBy(Name => Name, StringComparer.Ordinal).ToArray();
        }

        static string NewFolder(params string[] Names)
        {
            string Folder = Directory.CreateTempSubdirectory().FullName;
            // Each file holds its own name, so no file is empty.
            foreach (string Name in Names) File.WriteAllText(Path.Combine(Folder, Name), Name);
            return Folder;
        }

        [Fact]
        public void RenamesRecordingsAndArtifacts()
        {
            string Folder = NewFolder("TheSimpsons-BartsDog-1234567-0.mpg", "TheSimpsons-BartsDog-1234567-0.edl", "Movie-7654321-0.ts", "The.Office-Pilot-2222222-0.ts", "Friends-S01E02-TheOne-111-0.mpg", "HomeVideo.mpg");
            string Output = Run(Folder, Folder, Stubs, "0", "0");
            // The .edl file is renamed along with its .mpg, while the Movie, Friends and HomeVideo
            // names stay unchanged.
            Assert.Equal(new[] { "Friends-S01E02-TheOne-111-0.mpg", "HomeVideo.mpg", "Movie-7654321-0.ts", "The.Office - Pilot-2222222-0.ts", "TheSimpsons - BartsDog-1234567-0.edl", "TheSimpsons - BartsDog-1234567-0.mpg" }, Files(Folder));
            Assert.Contains("Renaming TheSimpsons-BartsDog-1234567-0.mpg", Output);
            Assert.Contains("--- Done ---", Output);
            // The run must leave the shared temporary folder removed.
            Assert.False(Directory.Exists("/@RenTV"));
        }

        [Fact]
        public void RenamesNoMoreThanMaxFilesQuietly()
        {
            string Folder = NewFolder("Show-One-11-0.mpg", "Show-Two-22-0.mpg");
            // With "1" and "1" the run prints nothing, and exactly one of the two files gets the "
            // - " form.
            Assert.Equal("", Run(Folder, Folder, Stubs, "1", "1"));
            Assert.Single(Files(Folder), Name => Name.StartsWith("Show - "));
        }

        [Fact]
        public void RenamesInWorkingFolderWhenNoneIsGiven()
        {
            string Folder = NewFolder("Show-One-11-0.ts");
            // An empty folder argument makes the program rename inside its working directory.
            Run(Folder, "", Stubs, "0", "1");
            Assert.Equal(new[] { "Show - One-11-0.ts" }, Files(Folder));
        }

        [Fact]
        public void ReportsErrors()
        {
            string Folder = NewFolder();
            Assert.Contains("*** Cannot use UNC paths to the SageTV recordings folder. ***", Run(Folder, @"\\server\recordings"));
            // A non-numeric "many" must produce a printed exception message rather than a crash.
            Assert.Contains("*** Exception thrown. ", Run(Folder, Folder, Stubs, "many"));
        }
    }
}
