/*
 * Tests the static FileHelper methods against a throwaway GUID-named folder under the system temp
 * path. They cover reading text or a missing-file message, filtering a folder's files by name, and
 * getting null for an absent file.
 */
using System;
using System.IO;
using System.Linq;
using ConvertFIleToByteData;
using Xunit;

namespace Tests
{
    public class FileHelperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own unique
        /// folder. The tests that write files create it themselves.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        [Fact]
        public void ReadFileGivesTextOrSaysFileIsMissing()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, "log.txt");
            File.WriteAllText(path, "log text");

            Assert.Equal("log text", FileHelper.ReadFile(path));
            // A missing file gives back a message string rather than throwing, so callers must
            // compare the text to tell an error from real content.
            Assert.Equal("File does not exists: " + path + ".missing", FileHelper.ReadFile(path + ".missing"));
        }

        [Fact]
        public void GetAllFilesKeepsFilesMatchingFilter()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "Sysscope.html"), "");
            File.WriteAllText(Path.Combine(_folder, "other.txt"), "");

            // The lowercase filter "sysscope" still matches "Sysscope.html", so matching is
            // expected to ignore case. "other.txt" is left out.
            Assert.Equal(new[] { "Sysscope.html" }, FileHelper.GetAllFiles(_folder, "sysscope").Select(f => f.Name));
            // A folder that doesn't exist is expected to give an empty result, not an exception.
            Assert.Empty(FileHelper.GetAllFiles(Path.Combine(_folder, "missing"), "*"));
        }

        [Fact]
        public void GetFileGivesNullForMissingFile()
        {
            // Nothing creates _folder in this test, so the path lies inside a folder that is also
            // absent.
            Assert.Null(FileHelper.GetFile(Path.Combine(_folder, "missing.txt")));
        }
    }
}
