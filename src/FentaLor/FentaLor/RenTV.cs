/*
 * Renames recorded .mpg and .ts files in a folder, along with the other files that share their
 * base name, by running phoenix-renamer on one recording at a time inside a temporary folder. Main
 * reads the arguments and builds a list of recordings whose names carry an airing ID found by
 * GetAiringId. For each recording it moves the files into the temp folder, runs the renamer there,
 * then moves the results back with the airing ID kept in their names. The static fields hold the
 * settings and folders that these steps share.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RenTV
{
    class Program
    {
        static ArrayList FileList = new ArrayList();
        static string TempDir = "";
        static string DirPath = "";
        static string PhoenixPath = "";
        static bool SuppressOutput = false;
        static int MaxFiles;

        struct FileDataInfo
        {
            public string FullName;
            public string FileName;
            public string ShortName;
            public string AiringId;
        }
        static FileDataInfo FileData;
        static DirectoryInfo DirInfo;
        static DirectoryInfo TempDirInfo;

        public static void Main(string[] Args)
        {
            try
            {
                #region Initialization

                if (Args.Length > 0) DirPath = Args[0];
                if (Args.Length > 1) PhoenixPath = Args[1];
                if (Args.Length > 2) MaxFiles = int.Parse(Args[2]);
                // A zero or missing third argument means no limit. A non-numeric value makes
                // int.Parse throw, which the outer catch reports.
                if (MaxFiles == 0) MaxFiles = int.MaxValue;
                if (Args.Length > 3)
                    if (Args[3] == "1") SuppressOutput = true;
                if (DirPath == "") DirPath = ".";
                if (!DirPath.EndsWith(Path.DirectorySeparatorChar)) DirPath += Path.DirectorySeparatorChar;
                if (DirPath.StartsWith(@"\\"))
                {
                    Console.WriteLine("*** Cannot use UNC paths to the SageTV recordings folder. ***");
                    Console.ReadLine();
                    return;
                }
                if (PhoenixPath == "") PhoenixPath = ".";
                else if (!PhoenixPath.EndsWith(Path.DirectorySeparatorChar)) PhoenixPath += Path.DirectorySeparatorChar;
                DirInfo = new DirectoryInfo(DirPath);
                TempDirInfo = DirInfo;
                // Climbs to the top of the path. Each pass sets TempDir to the drive root plus
                // @RenTV, so for D:\Rec\TV it ends as D:\@RenTV\, on the same root as the
                // recordings.
                while (TempDirInfo.Parent != null)
                {
                    TempDir = TempDirInfo.Root + "@RenTV" + Path.DirectorySeparatorChar;
                    TempDirInfo = new DirectoryInfo(TempDirInfo.Parent.FullName);
                }
                TempDirInfo = new DirectoryInfo(TempDir);
                Directory.CreateDirectory(TempDir);

                #endregion

                #region Create file list

                int Count = 0;
                foreach (FileInfo Info in DirInfo.GetFiles())
                {
                    if (Info.Extension == ".mpg" || Info.Extension == ".ts")
                    {
                        FileData = new FileDataInfo();
                        FileData.FullName = Info.FullName;
                        FileData.FileName = Info.Name;
                        FileData.ShortName = Path.GetFileNameWithoutExtension(Info.Name);
                        FileData.AiringId = GetAiringId(Info.Name);
                        if (FileData.AiringId != "")
                        {
                            FileList.Add(FileData);
                            Count++;
                            // Stops once MaxFiles recordings are queued. When MaxFiles is
                            // int.MaxValue, this effectively never triggers.
                            if (Count == MaxFiles)
                                break;
                        }
                    }
                }

                #endregion

                #region Rename each file

                foreach (FileDataInfo FileData in FileList)
                {
                    ArrayList Arr = new ArrayList();
                    // Moves the recording and every file whose name starts with its base name, so
                    // the temp folder holds only this recording's set when the renamer runs.
                    Arr.AddRange(DirInfo.GetFiles(FileData.ShortName + "*"));
                    foreach (FileInfo Info in Arr)
                        File.Move(Info.FullName, TempDir + Info.Name);
                    if (!SuppressOutput) Console.WriteLine("Renaming " + FileData.FileName);
                    ProcessStartInfo PSI = new ProcessStartInfo("cmd.exe");
                    PSI.WindowStyle = ProcessWindowStyle.Hidden;
                    PSI.WorkingDirectory = PhoenixPath;
                    // cmd /c runs the renamer from the PhoenixPath working directory against the
                    // temp folder. WaitForExit blocks until it finishes, so the moves below see
                    // its output.
                    PSI.Arguments = "/c phoenix-renamer --renameArtifacts " + TempDir;
                    Process P = Process.Start(PSI);
                    P.WaitForExit();
                    foreach (FileInfo Info in TempDirInfo.GetFiles())
                    {
                        string NewName = Info.Name;
                        // A file whose new name lacks the airing ID gets -ID-0 inserted before its
                        // extension, so Show.mpg with ID 12345 becomes Show-12345-0.mpg. A name
                        // that still equals the original means the renamer left it unchanged.
                        if (!Info.Name.Contains(FileData.AiringId))
                            NewName = Info.Name.Replace(Info.Extension, "-" + FileData.AiringId + "-0" + Info.Extension);
                        else if (Info.Name == FileData.FileName)
                            Console.WriteLine("   *** Rename Failed ***");
                        try
                        {
                            File.Move(Info.FullName, DirPath + NewName);
                        }
                        catch
                        {
                            // If the first move fails, for example because the target name already
                            // exists, a -1 suffix is tried. If that also fails, the file stays in
                            // the temp folder.
                            NewName = Info.Name.Replace(Info.Extension, "-" + FileData.AiringId + "-1" + Info.Extension);
                            try
                            {
                                File.Move(Info.FullName, DirPath + NewName);
                            }
                            catch { }
                        }
                    }
                }
                FileInfo[] FileInfos = TempDirInfo.GetFiles();
                // The temp folder is deleted only when every file has been moved back out of it.
                if (FileInfos.Count() == 0) Directory.Delete(TempDirInfo.FullName);
                if (!SuppressOutput)
                {
                    Console.WriteLine("--- Done ---");
                    Console.ReadLine();
                }
                #endregion
            }
            catch (Exception Ex)
            {
                Console.WriteLine("*** Exception thrown. " + Ex.Message + " ***");
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Gets the airing ID from a filename.
        /// </summary>
        static string GetAiringId(string FileName)
        {
            long Id;
            // Expects names like Show-Title-12345-0.mpg, with at least three dash-separated parts
            // and a numeric second-to-last part, which is returned as the ID (12345 here). Names
            // whose second part matches the S01E02 pattern return an empty string, as does any
            // failed check, and an empty result keeps the file off the list.
            string[] Parts = FileName.Split('-');
            if (Parts.Length < 3) return "";
            string AiringId = Parts[Parts.Length - 2];
            if (!long.TryParse(AiringId, out Id)) return "";
            if (Regex.IsMatch(Parts[1], @"[S]\d\d[E]\d\d")) return ""; // Episode filename
            return AiringId;
        }
    }
}
