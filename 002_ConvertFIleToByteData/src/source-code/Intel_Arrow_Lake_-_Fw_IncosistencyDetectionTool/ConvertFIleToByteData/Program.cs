/*
 * Packs a set of files into one zip archive and writes its raw bytes to a fixed location. Main
 * takes file paths from the command line and keys them by file name. It adds a Sysscope report
 * when one exists, makes sure the working folders beside the executable exist, and then builds the
 * archive. ConvertFileFormatToByte copies each file into a staging folder, and
 * CompressAttachedFiles zips that folder into a GUID-named .ATT file. The result is copied to the
 * archive folder and written as "ByteData" in the SystemScopeTool folder. All steps share the
 * static file dictionary, so Main must fill it before the conversion runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ConvertFIleToByteData
{
   public class Program
    {

        /// <summary>
        /// Raw command-line paths, in the order given; they are only read while building the
        /// dictionary below.
        /// </summary>
        private static List<string> _attachedFilesList = new List<string>();
        /// <summary>
        /// Maps a file name to its full path; the name becomes the file's name inside the staging
        /// folder and the zip.
        /// </summary>
        private static IDictionary<string, string> _attachedFilesDictionary;
        /// <summary>
        /// Every working folder below is rooted at the executable's own directory.
        /// </summary>
        public static string FEEDBACK_DIRECTORY_PATH = IddRootPath;
        public static string HSD_UPLOAD_DIRECTORY_NAME = "HsdUpload";
        public static string HSD_HISTORY_DIRECTORY_NAME = "HsdHistory";
        public static string HSD_RESUBMIT_PATH = "Archive";
        public static string IDDLOG_DIRECTORY_PATH = Path.Combine(IddRootPath, "LogFiles");
        public static string COMPRESSION_DIRECTORY = "AttachedFilesDir";
        /// <summary>
        /// Machine-wide program-data folder that holds the Sysscope reports and receives the final
        /// ByteData file.
        /// </summary>
        public static string SYSSCOPE_DIRECTORY_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SystemScopeTool");

        public static void Main(string[] args)
        {
            _attachedFilesDictionary = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                _attachedFilesList.Add(args[i]);
            }

            for (int j = 0; j < _attachedFilesList.Count; j++)
            {
                string fileName = Path.GetFileName(_attachedFilesList[j]);

                // Only the first path with a given file name is kept, since two files with one
                // name would collide in the staging folder; e.g. "a\log.txt" and "b\log.txt" keep
                // only "a\log.txt".
                if (!_attachedFilesDictionary.ContainsKey(fileName))
                {
                    _attachedFilesDictionary.Add(fileName, _attachedFilesList[j]);
                }
            }

            // Order matters: the report must be in the dictionary before conversion, and the
            // folders must exist before files are copied into them.
            AttachSysscopeLog();
            InitializeDirectory();
            ConvertFileFormatToByte();
        }

        private static void AttachSysscopeLog()
        {
            // Any failure here, such as a missing SystemScopeTool folder or a report name already
            // in the dictionary, is swallowed so the report stays optional.
            try
            {
                bool bIsIDDLogFound = false;

                string[] fileRptDetailsHtml = System.IO.Directory.GetFiles(SYSSCOPE_DIRECTORY_PATH, "*.html");

               
                string[] fileRptDetailsXml = System.IO.Directory.GetFiles(SYSSCOPE_DIRECTORY_PATH, "*.xml");

                // The HTML report is preferred; the XML one is only attached when no Sysscope.html
                // was matched or there are no HTML files at all.
                if (fileRptDetailsHtml.Length > 0)
                {
                    foreach (var file in fileRptDetailsHtml)
                    {
                        // The match is a substring test on the full path, but the path actually
                        // attached is always the fixed Sysscope.html in that folder.
                        if (file.Contains("Sysscope.html"))
                        {
                            FileInfo finfo = FileHelper.GetFile(Path.Combine(SYSSCOPE_DIRECTORY_PATH, "Sysscope.html"));
                            _attachedFilesDictionary.Add(finfo.Name, finfo.FullName);
                            bIsIDDLogFound = true;
                        }
                    }

                    if (!bIsIDDLogFound && fileRptDetailsXml.Length > 0)
                    {
                        foreach (var file in fileRptDetailsXml)
                        {
                            if (file.Contains("Sysscope.xml"))
                            {
                                FileInfo finfo = FileHelper.GetFile(Path.Combine(SYSSCOPE_DIRECTORY_PATH, "Sysscope.xml"));
                                _attachedFilesDictionary.Add(finfo.Name, finfo.FullName);
                            }
                        }
                    }
                }
                else if (fileRptDetailsXml.Length > 0)
                {
                    foreach (var file in fileRptDetailsXml)
                    {
                        if (file.Contains("Sysscope.xml"))
                        {
                            FileInfo finfo = FileHelper.GetFile(Path.Combine(SYSSCOPE_DIRECTORY_PATH, "Sysscope.xml"));
                            _attachedFilesDictionary.Add(finfo.Name, finfo.FullName);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parent directory of the running assembly's file.
        /// </summary>
        private static string IddRootPath
        {
            get
            {
                return Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
            }
        }

        public static string HsdUploadFolder
        {
            get
            {
                return Path.Combine(FEEDBACK_DIRECTORY_PATH, HSD_UPLOAD_DIRECTORY_NAME);
            }
        }

        public static string HistoryFolder
        {
            get
            {
                return Path.Combine(FEEDBACK_DIRECTORY_PATH, HSD_HISTORY_DIRECTORY_NAME);
            }
        }

        public static string HSDArchiveFolder
        {
            get
            {
                return Path.Combine(FEEDBACK_DIRECTORY_PATH, HSD_RESUBMIT_PATH);
            }
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folder, so the order of these checks
        /// does not matter.
        /// </summary>
        public static void InitializeDirectory()
        {
            if (!Directory.Exists(HsdUploadFolder))
            {
                Directory.CreateDirectory(HsdUploadFolder);
            }

            if (!Directory.Exists(HSDArchiveFolder))
            {
                Directory.CreateDirectory(HSDArchiveFolder);
            }

            if (!Directory.Exists(HistoryFolder))
            {
                Directory.CreateDirectory(HistoryFolder);
            }

            if (!Directory.Exists(IDDLOG_DIRECTORY_PATH))
            {
                Directory.CreateDirectory(IDDLOG_DIRECTORY_PATH);
            }
        }

        public static void ConvertFileFormatToByte()
        {
            byte[] attachedFilesBinaryByte;

            string zippedFileWithFullPath = string.Empty;

            // With nothing to attach, no archive is built and ByteData is left untouched.
            if (_attachedFilesDictionary != null && _attachedFilesDictionary.Count > 0)
            {
                string zipFolder = Path.Combine(HsdUploadFolder, COMPRESSION_DIRECTORY);

                if (!Directory.Exists(zipFolder))
                {
                    Directory.CreateDirectory(zipFolder);
                }

                // A new GUID gives each run a distinct archive name, so earlier archives in the
                // upload and archive folders are not overwritten.
                string zipFilename = string.Format("{0}.ATT", Guid.NewGuid().ToString());
                zippedFileWithFullPath = Path.Combine(HsdUploadFolder, zipFilename);

                // Each file is copied under its dictionary key, overwriting any copy left from a
                // previous run.
                foreach (var entry in _attachedFilesDictionary)
                {
                    var file = new FileInfo(entry.Value);
                    file.CopyTo(Path.Combine(zipFolder, entry.Key), true);
                }

                // On failure the staging folder is removed at once; no zip file is written in that
                // case.
                if (!CompressAttachedFiles(zipFolder, zipFilename))
                {
                    if (Directory.Exists(zipFolder))
                    {
                        Directory.Delete(zipFolder, true);
                    }
                }

                File.Copy(zippedFileWithFullPath, Path.Combine(HSDArchiveFolder, Path.GetFileName(zippedFileWithFullPath)), true);

                // The staging copies are deleted once the archive exists; the archive itself
                // remains in the upload folder.
                if (Directory.Exists(zipFolder))
                {
                    Directory.Delete(zipFolder, true);
                }

                // The whole archive is read into memory and written unchanged to
                // SystemScopeTool\ByteData, replacing any earlier one.
                attachedFilesBinaryByte = File.ReadAllBytes(zippedFileWithFullPath);
                File.WriteAllBytes(Path.Combine(SYSSCOPE_DIRECTORY_PATH, "ByteData"), attachedFilesBinaryByte);
            }
        }

        /// <summary>
        /// Zips every file in zipFolder into HsdUpload\compressedFilesName and returns true, or
        /// returns false at the first file that cannot be read or added, writing nothing.
        /// </summary>
        private static bool CompressAttachedFiles(string zipFolder, string compressedFilesName)
        {
            bool bResult;
            string zipFileWithFullPath = Path.Combine(HsdUploadFolder, compressedFilesName);
            IList<FileInfo> allFilenames = FileHelper.GetAllFiles(zipFolder, "*");
            
                using (var afiles = new MemoryStream())
                {
                    using (var archive = new ZipArchive(afiles, ZipArchiveMode.Create))
                    {
                        foreach (var filename in allFilenames)
                        {
                            try
                            {
                                byte[] fileData = System.IO.File.ReadAllBytes(filename.FullName);
                                var fullpath = System.IO.Path.GetFullPath(filename.FullName);
                                // Entry names are the full path with the HsdUpload folder prefix
                                // removed; e.g. with zipFileWithFullPath "C:\app\HsdUpload\X.ATT"
                                // the prefix is "C:\app\HsdUpload\", so
                                // "C:\app\HsdUpload\AttachedFilesDir\a.log" becomes
                                // "AttachedFilesDir\a.log".
                                var zipEntryFilename = fullpath.Replace(zipFileWithFullPath.Replace(compressedFilesName, string.Empty), string.Empty);

                                var zipEntry = archive.CreateEntry(zipEntryFilename);
                                using (var zipFile = zipEntry.Open())
                                {
                                    zipFile.Write(fileData, 0, fileData.Length);
                                }
                                bResult = true;
                          }
                            catch
                            {
                                bResult = false;
                            }

                            if (!bResult)
                            {
                                return  false;
                            }
                        }
                    }

                    // The file is written only after the ZipArchive is disposed, because disposing
                    // it writes the central directory into the memory stream; bytes taken earlier
                    // would not form a complete zip.
                    using (var file = System.IO.File.Create(zipFileWithFullPath))
                    {
                        var data = afiles.ToArray();
                        file.Write(data, 0, data.Length);
                        file.Flush();
                    }
                 }

            return true;
        }
    }
}
