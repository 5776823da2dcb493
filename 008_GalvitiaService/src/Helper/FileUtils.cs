/*
 * Resolves configured paths by first replacing brace placeholders with folders, user or date
 * values, then anchoring relative paths at the application base directory and trimming a trailing
 * separator. GetPathType and TryDelete build on that resolution, and TryDelete retries while a
 * file or folder is held by another process. Reads and writes go through 1 MiB chunks, with text
 * as UTF-8 and objects as Newtonsoft JSON layered on top of the byte methods. CleanFileName
 * sanitizes names and also formats the {Date} placeholder. Path helpers swallow exceptions and
 * return empty or None, while the read and write methods let them propagate.
 */
using CoreLibraries.Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Galvitia.Service.Helper
{
    public class FileUtils
    {
        #region All About Environment Variables

        /// <summary>
        /// Gets absolute path from relative path. If the path is absolute it will just return path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetAbsolutePath(string path)
        {
            // Null, empty or whitespace input yields an empty string, not an exception.
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            string absulutePath = string.Empty;
            try
            {
                path = path.Trim();

                // Evet if we cannot find that path we need at least return it as absolute path
                ReplaceCustomVariables(ref path);

                // A relative path such as "logs\a.txt" is combined with the application base
                // directory, and GetFullPath then collapses ".." segments.
                if (IsPathRelative(path))
                {
                    absulutePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                }
                else
                {
                    absulutePath = Path.GetFullPath(path);
                }

                if (!string.IsNullOrEmpty(absulutePath))
                {
                    // A trailing separator is removed unless the path is a drive root, so
                    // "C:\data\" becomes "C:\data" while "C:\" stays as it is.
                    if (!absulutePath.EndsWith(":\\") && !absulutePath.EndsWith(":/"))
                    {
                        if (absulutePath.EndsWith("\\") || absulutePath.EndsWith("/"))
                        {
                            absulutePath = absulutePath.Substring(0, absulutePath.Length - 1);
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception during resolution, for example from illegal path characters, leaves
            // the result as an empty string.
            return absulutePath;
        }

        /// <summary>
        /// Replaces custom variables. If path has variable it will return true.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ReplaceCustomVariables(ref string value)
        {
            // Without any "{" the value is returned unchanged and the method reports false.
            if (value == null || value.IndexOf("{") == -1)
            {
                return false;
            }

            bool hasVariable = false;

            // archivePath starts empty, so the whitespace check always substitutes the application
            // base directory for {Archive}.
            if (value.IndexOf("{Archive}") != -1)
            {
                string archivePath = "";

                if (string.IsNullOrWhiteSpace(archivePath))
                {
                    archivePath = AppDomain.CurrentDomain.BaseDirectory;
                }

                value = value.Replace("{Archive}", archivePath);
                hasVariable = true;
            }

            // Every occurrence of each placeholder is replaced, and the placeholders are handled
            // in this fixed order.
            if (value.IndexOf("{DataDirectory}") != -1)
            {
                value = value.Replace("{DataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                hasVariable = true;
            }

            if (value.IndexOf("{CommonDataDirectory}") != -1)
            {
                value = value.Replace("{CommonDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                hasVariable = true;
            }

            // {Documents} and {MyDocuments} both resolve to the same Personal folder.
            if (value.IndexOf("{Documents}") != -1)
            {
                value = value.Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                hasVariable = true;
            }

            if (value.IndexOf("{MyDocuments}") != -1)
            {
                value = value.Replace("{MyDocuments}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                hasVariable = true;
            }

            // Downloads comes from KnownFolders because Environment.SpecialFolder has no entry for
            // it.
            if (value.IndexOf("{MyDownloads}") != -1)
            {
                string downloadfolder = KnownFolders.GetPath(KnownFolder.Downloads);
                value = value.Replace("{MyDownloads}", downloadfolder);
                hasVariable = true;
            }

            if (value.IndexOf("{Desktop}") != -1)
            {
                value = value.Replace("{Desktop}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                hasVariable = true;
            }

            if (value.IndexOf("{UserName}") != -1)
            {
                value = value.Replace("{UserName}", Environment.UserName);
                hasVariable = true;
            }

            if (value.IndexOf("{AppFolder}") != -1)
            {
                value = value.Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory);
                hasVariable = true;
            }

            // Uses the current culture's short date, passed through CleanFileName with "." so the
            // slashes of a date like 3/14/2000 become dots.
            if (value.IndexOf("{Date}") != -1)
            {
                value = value.Replace("{Date}", CleanFileName(DateTime.Now.ToString("d"), "."));
                hasVariable = true;
            }

            if (value.IndexOf("{Temp}") != -1)
            {
                value = value.Replace("{Temp}", System.IO.Path.GetTempPath());
                hasVariable = true;
            }

            // True only if a recognized placeholder was found; an unknown one such as "{Foo}"
            // stays in the text and alone yields false.
            return hasVariable;
        }

        public enum PathType
        {
            None,
            File,
            Directory,
        }

        /// <summary>
        /// Decides if the given path is relative or absolute.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsPathRelative(string path)
        {
            // Null or empty counts as relative.
            if (string.IsNullOrEmpty(path))
            {
                return true;
            }
            // "C:\x" has ":\" at index 1 and is absolute, a UNC path starting with two backslashes
            // is absolute, and "/usr" or a string starting with ":\" counts as relative.
            return path.IndexOf(":/") <= 0 && path.IndexOf(":\\") <= 0 && !path.StartsWith(@"\\");
        }

        /// <summary>
        /// Returns whether the absolute path is a file, a directory or does not exist.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static PathType GetPathType(string path)
        {
            try
            {
                // Resolves placeholders and relative paths first and checks for a file before a
                // directory; a missing path or one that fails to resolve gives None.
                string absulutePath = GetAbsolutePath(path);
                if (!string.IsNullOrEmpty(absulutePath))
                {
                    if (File.Exists(absulutePath))
                    {
                        return PathType.File;
                    }
                    else if (Directory.Exists(absulutePath))
                    {
                        return PathType.Directory;
                    }
                }
            }
            catch
            {
            }
            return PathType.None;
        }

        #endregion All About Environment Variables


        /// <summary>
        /// An empty path returns false at once; otherwise the blocking delete runs on the thread
        /// pool.
        /// </summary>
        public static Task<bool> TryDeleteAsync(string path, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
        {
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult(false);
            }
            return Task.Run(() => TryDelete(path, maxWaitForAccess, waitComplete, cancel));
        }

        public static bool TryDelete(string path, int maxWaitForAccess = 2000, bool waitComplete = true, CancellationToken cancel = default)
        {
            if (cancel.IsCancellationRequested)
            {
                return false;
            }
            // A path that does not exist reports false rather than counting as already deleted.
            var pathType = GetPathType(path);
            if (pathType == PathType.None)
            {
                return false;
            }
            path = GetAbsolutePath(path);

            var start = DateTime.Now;
            while (true)
            {
                try
                {
                    if (pathType == PathType.Directory)
                    {
                        // Deletes recursively; the wait below polls every millisecond with no
                        // timeout, and only cancellation ends it early.
                        Directory.Delete(path, true);
                        if (waitComplete)
                        {
                            // Somehow it doesn't do block like file deletion,
                            while (Directory.Exists(path))
                            {
                                if (cancel.IsCancellationRequested)
                                {
                                    return false;
                                }
                                Thread.Sleep(1);
                            }
                        }
                    }
                    else
                    {
                        // To avoid exceptions...
                        File.SetAttributes(path, FileAttributes.Normal);
                        // Attributes were reset to Normal first, so a read-only file does not make
                        // Delete throw.
                        File.Delete(path);
                        if (waitComplete)
                        {
                            // Delete method doesn't block while writing to file...
                            while (File.Exists(path))
                            {
                                if (cancel.IsCancellationRequested)
                                {
                                    return false;
                                }
                                Thread.Sleep(1);
                            }
                        }
                    }
                    return true;
                }
                catch
                {
                }

                // Any failure above lands here, where cancellation ends the retries.
                if (cancel.IsCancellationRequested)
                {
                    break;
                }

                // Received this from other process...
                if (maxWaitForAccess >= 0)
                {
                    // A negative maxWaitForAccess retries until success or cancellation, 0 allows
                    // a single attempt, and a positive value retries until that many milliseconds
                    // have passed since start.
                    if (maxWaitForAccess <= 0)
                    {
                        break;
                    }
                    else if ((DateTime.Now - start).TotalMilliseconds >= maxWaitForAccess)
                    {
                        break;
                    }
                }
                // Waits min(150, maxWaitForAccess) ms between attempts (150 ms when negative), so
                // the default 2000 retries about every 150 ms and a value of 100 every 100 ms.
                Thread.Sleep(maxWaitForAccess < 0 ? 150 : Math.Max(1, Math.Min(150, maxWaitForAccess)));
            }
            return false;
        }


        /// <summary>
        /// A faster way to read all bytes in a file.
        /// Because File.ReadAllBytes has complexity so it turns out to be very slow 
        /// while reading large candidate files. Others might have the same issue as well. 
        /// It doesn't hurt to have this helper method.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static byte[] ReadAllBytes(string filePath)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing; a missing file throws.
            using (var sourceStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Data is copied through a 1 MiB buffer into a memory stream until Read returns 0.
                var buffer = new byte[1048576];
                using (var ms = new MemoryStream())
                {
                    int cbSize;
                    while ((cbSize = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, cbSize);
                    }
                    return ms.ToArray();
                }
            }
        }

        public static void WriteAllBytes(string filePath, byte[] data)
        {
            // Null data deletes an existing file, clearing its attributes first, so
            // WriteAllBytes(null) acts as a delete; an empty array writes a zero-length file.
            if (data == null)
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
                return;
            }

            string dirPath = Path.GetDirectoryName(filePath);
            // Missing parent folders are created, so a write into a new directory succeeds.
            if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            int offset = 0;
            int remaining = data.Length;
            // FileMode.Create truncates an existing file; the data goes out in 1 MiB chunks, so
            // 2.5 MiB is written as 1, 1 and 0.5 MiB.
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                while (remaining > 0)
                {
                    var currWrite = Math.Min(remaining, 1048576);
                    fs.Write(data, offset, currWrite);
                    remaining -= currWrite;
                    offset += currWrite;
                }
            }
        }

        public static void WriteAllText(string filePath, string json, CancellationToken cancel = default)
        {
            // A null string writes an empty file; Encoding.UTF8.GetBytes adds no byte-order mark.
            WriteAllBytes(filePath, System.Text.Encoding.UTF8.GetBytes(json ?? string.Empty));
        }

        public static string ReadAllText(string filePath, CancellationToken cancel = default)
        {
            var bytes = ReadAllBytes(filePath);
            return bytes == null ? string.Empty : System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static T ReadFrom<T>(string filePath, CancellationToken cancel = default)
        {
            var json = ReadAllText(filePath, cancel);
            // An empty file gives default(T) rather than a JSON error.
            return !string.IsNullOrEmpty(json) ? JsonConvert.DeserializeObject<T>(json) : default;
        }

        public static void WriteTo<T>(string filePath, T obj, CancellationToken cancel = default)
        {
            // A null object writes an empty file, which ReadFrom turns back into default(T).
            var serialized = obj == null ? string.Empty : JsonConvert.SerializeObject(obj);
            WriteAllText(filePath, serialized, cancel);
        }

        /// <summary>
        /// Cleans file name.
        /// </summary>
        /// <param name="uncleanFileName"></param>
        /// <param name="replaceString"></param>
        /// <param name="groupReplaced"></param>
        /// <returns></returns>
        public static string CleanFileName(string uncleanFileName, string replaceString = "_", bool groupReplaced = false)
        {
            // Null or whitespace input is returned unchanged, not trimmed.
            if (string.IsNullOrWhiteSpace(uncleanFileName))
            {
                return uncleanFileName;
            }

            string newFileName = uncleanFileName.Trim();
            var invalidChars = Path.GetInvalidFileNameChars();
            // Each invalid file name character is replaced by replaceString, which may be longer
            // than one character.
            foreach (char c in invalidChars)
            {
                newFileName = newFileName.Replace(c.ToString(), replaceString);
            }

            // Names longer than 160 characters are cut to 159, so 161 becomes 159 while exactly
            // 160 stays.
            if (newFileName.Length > 160)
            {
                // Cut file name length to 159...
                newFileName = newFileName.Remove(159);
            }

            if (groupReplaced && !string.IsNullOrEmpty(replaceString))
            {
                // Replace collapses only pairs in one pass, so "a____b" becomes "a__b" and then
                // "a_b", which is why this loops until no pair remains.
                while (newFileName.Contains(replaceString + replaceString))
                {
                    newFileName = newFileName.Replace(replaceString + replaceString, replaceString);
                }
            }
            return newFileName;
        }
    }
}
