/*
 * Runs the two built executables as child processes under mono, each from a copy in a fresh temp
 * folder, and then checks what they left on disk. The converter tests share the machine-wide
 * SystemScopeTool folder under CommonApplicationData. ResetSysscopeFolder wipes it and fills it
 * with fake report files before a run, and clears it afterwards. RunConverter requires exit code 0
 * and exactly one .ATT file in HsdUpload, and returns its path. ZipEntries reads that file back as
 * entry-name-to-text pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tests
{
    // Both programs run as users run them: the built exe, copied into a folder of its own, under mono.
    public class ProgramTests
    {
        private static readonly string SysscopeFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SystemScopeTool");

        /// <summary>
        /// The exe is copied alone into a new folder, and the folders the converter makes appear
        /// beside it. So each run starts with no leftovers, and the results can be found from the
        /// returned folder.
        /// </summary>
        private static string CopyExe(string exeName)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName), Path.Combine(folder, exeName));
            return folder;
        }

        private static int Run(string fileName, params string[] args)
        {
            // Each argument is wrapped in double quotes so that a temp path with spaces stays one
            // argument.
            var startInfo = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            };
            using (var process = Process.Start(startInfo))
            {
                // Waits with no timeout, and hands the exit code back for the caller to assert.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Deletes the folder recursively, then recreates it only if reports are given, so a call
        /// with no arguments leaves it absent.
        /// </summary>
        private static void ResetSysscopeFolder(params string[] reports)
        {
            if (Directory.Exists(SysscopeFolder))
            {
                Directory.Delete(SysscopeFolder, true);
            }

            if (reports.Length > 0)
            {
                Directory.CreateDirectory(SysscopeFolder);
            }

            foreach (string report in reports)
            {
                // Each report's content holds its own name, so a test can tell which report ended
                // up in the archive.
                File.WriteAllText(Path.Combine(SysscopeFolder, report), "<report>" + report + "</report>");
            }
        }

        private static string RunConverter(string folder, params string[] args)
        {
            Assert.Equal(0, Run("mono", new[] { Path.Combine(folder, "ConvertFIleToByteData.exe") }.Concat(args).ToArray()));
            // Single throws on zero or several matches, which fails the test unless exactly one
            // .ATT was written.
            return Directory.GetFiles(Path.Combine(folder, "HsdUpload"), "*.ATT").Single();
        }

        private static Dictionary<string, string> ZipEntries(string zipPath)
        {
            using (var archive = new ZipArchive(File.OpenRead(zipPath)))
            {
                // Entries are read inside the using block because the archive and its stream are
                // disposed when it ends.
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var reader = new StreamReader(e.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        [Fact]
        public void LauncherRunsInstallServiceWithInstallArgument()
        {
            string folder = CopyExe("LaunchSystemScopeTool.exe");
            string script = Path.Combine(folder, "installService.bat");
            // A shell script stands in for the batch file and writes its arguments to "args" next
            // to itself. chmod makes it runnable, so the test can see what the launcher passed.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\n");
            Assert.Equal(0, Run("chmod", "+x", script));

            Assert.Equal(0, Run("mono", Path.Combine(folder, "LaunchSystemScopeTool.exe")));
            Assert.Equal("-i", File.ReadAllText(Path.Combine(folder, "args")).Trim());
        }

        [Fact]
        public void ConverterZipsFilesWithReportAndWritesByteData()
        {
            string folder = CopyExe("ConvertFIleToByteData.exe");
            string input = Path.Combine(folder, "input");
            Directory.CreateDirectory(input);
            File.WriteAllText(Path.Combine(input, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(input, "b.log"), "second file");
            ResetSysscopeFolder("Sysscope.html");

            // Two input files plus one report give the three entries checked below.
            string att = RunConverter(folder, Path.Combine(input, "a.txt"), Path.Combine(input, "b.log"));

            var entries = ZipEntries(att);
            Assert.Equal(3, entries.Count);
            Assert.Equal("first file", entries["AttachedFilesDir/a.txt"]);
            Assert.Equal("second file", entries["AttachedFilesDir/b.log"]);
            Assert.Equal("<report>Sysscope.html</report>", entries["AttachedFilesDir/Sysscope.html"]);
            byte[] bytes = File.ReadAllBytes(att);
            // The same bytes must also sit in Archive under the same file name, and in ByteData in
            // the shared folder.
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, "Archive", Path.GetFileName(att))));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(SysscopeFolder, "ByteData")));
            // The staging folder used for zipping is expected to be removed once the .ATT exists.
            Assert.False(Directory.Exists(Path.Combine(folder, "HsdUpload", "AttachedFilesDir")));
            Assert.True(Directory.Exists(Path.Combine(folder, "HsdHistory")));
            Assert.True(Directory.Exists(Path.Combine(folder, "LogFiles")));
            // Clears the shared folder so later tests start without these reports.
            ResetSysscopeFolder();
        }

        [Fact]
        public void ConverterAttachesHtmlReportBeforeXml()
        {
            ResetSysscopeFolder("Sysscope.html", "Sysscope.xml");
            // With both reports present, only the HTML one is attached. With no input arguments,
            // the report is the archive's only entry.
            Assert.Equal(new[] { "AttachedFilesDir/Sysscope.html" }, ZipEntries(RunConverter(CopyExe("ConvertFIleToByteData.exe"))).Keys);

            ResetSysscopeFolder("Sysscope.xml");
            // With only the XML report present, the XML report is attached instead.
            Assert.Equal(new[] { "AttachedFilesDir/Sysscope.xml" }, ZipEntries(RunConverter(CopyExe("ConvertFIleToByteData.exe"))).Keys);
            ResetSysscopeFolder();
        }

        [Fact]
        public void ConverterWithoutArgumentsOrSysscopeFolderOnlyMakesFolders()
        {
            ResetSysscopeFolder();
            string folder = CopyExe("ConvertFIleToByteData.exe");

            // With no arguments and no shared folder, the converter must still exit with 0.
            Assert.Equal(0, Run("mono", Path.Combine(folder, "ConvertFIleToByteData.exe")));

            foreach (string name in new[] { "HsdUpload", "Archive", "HsdHistory", "LogFiles" })
            {
                Assert.True(Directory.Exists(Path.Combine(folder, name)), name);
            }
            // It creates all four folders but writes no .ATT file anywhere under its folder.
            Assert.Empty(Directory.GetFiles(folder, "*.ATT", SearchOption.AllDirectories));
        }
    }
}
