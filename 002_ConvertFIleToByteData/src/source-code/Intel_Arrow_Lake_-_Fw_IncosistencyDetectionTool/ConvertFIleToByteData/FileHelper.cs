using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConvertFIleToByteData
{

    public sealed class FileHelper
    {
        /// <summary>
        /// This function to read file info
        /// </summary>
        /// <param name="filepath">Filepath of log file</param>
        /// <returns>Return file content info</returns>
        public static string ReadFile(string filepath)
        {
            string content = string.Empty;

            // A missing file gives this message as the return value instead of an exception, so
            // callers get text either way.
            if (File.Exists(filepath))
            {
                FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);

                try
                {
                    // The length is cast to int, and the whole file is read into one buffer of
                    // that size.
                    int length = (int)fs.Length;

                    byte[] buff = new byte[length];

                    int intCounter = 0;
                    int intTotalBytesRead = 0;

                    // Read may return fewer bytes than asked for, so it loops until Read returns 0
                    // or the buffer is full.
                    while ((intCounter = fs.Read(buff, intTotalBytesRead, length - intTotalBytesRead)) > 0)
                    {
                        intTotalBytesRead = intTotalBytesRead + intCounter;
                    }

                    content = Encoding.UTF8.GetString(buff);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    fs.Close();
                }
            }
            else
            {
                content = "File does not exists: " + filepath;
            }

            return content;
        }

        /// <summary>
        /// This funtion to get all file
        /// </summary>
        /// <param name="folderpath">Absolute folder path to read file</param>
        /// <param name="filter">Filter to search</param>
        /// <returns>Return array of files path with specify filter</returns>
        public static IList<FileInfo> GetAllFiles(string folderpath, string filter)
        {
            IList<FileInfo> listOfFiles = new List<FileInfo>();

            // A missing folder gives an empty list, never null.
            if (System.IO.Directory.Exists(folderpath))
            {
                var files = System.IO.Directory.GetFiles(folderpath);

                if (filter == "*")
                {
                    listOfFiles = files.Select(file => new FileInfo(file)).ToList();
                }
                else
                {
                    // Any other filter is a case-insensitive substring test on the full path, not
                    // a wildcard pattern. Only the top level of the folder is listed.
                    listOfFiles = files.Where(file => file.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).Select(file => new FileInfo(file)).ToList();
                }
            }

            return listOfFiles;
        }

        /// <summary>
        /// This funtion to get file info
        /// </summary>
        /// <param name="fullfilename">Absolute filename full path</param>
        /// <returns>Return file info, or null if the file does not exist</returns>
        public static FileInfo GetFile(string fullfilename)
        {
            FileInfo fileinfo = null;

            if (File.Exists(fullfilename))
            {
                fileinfo = new FileInfo(fullfilename);
            }

            return fileinfo;
        }
    }
}
