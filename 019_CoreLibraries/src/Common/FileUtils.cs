/*
 * Reads and writes files as bytes, UTF-8 text or JSON, tests and normalizes Windows-style paths,
 * and copies, moves or deletes files and folder trees. The readers chain downward: ReadFrom calls
 * ReadAllText, which calls ReadAllBytes, which builds an absolute Uri for ReadAllBytesFromUri. The
 * writers chain the same way through WriteTo, WriteAllText and WriteAllBytes, where a null payload
 * means delete. The path checks pass through GetAbsolutePath, which first expands placeholder
 * tokens via ReplaceCustomVariables. The Try* operations swallow every exception, report false,
 * and poll with 1 ms sleeps until the file system shows the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Cache;
using System.Windows;
using System.Windows.Resources;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Threading;
using Newtonsoft.Json;
using System.Security.Principal;

namespace CoreLibraries.Common
{
    /// <summary>
    /// Holds only static methods and keeps no fields, so calls share no state beyond the file
    /// system itself.
    /// </summary>
    public class FileUtils
    {
        /// <summary>
        /// Read a file from file path or Uri (http: or file://)
        /// </summary>
        /// <returns>The exact same content of the file</returns>
        public static byte[] ReadAllBytesFromUri(Uri uri, CancellationToken cancel = default)
        {
            // Three sources are handled: a local file is read in 4096-byte chunks, a pack URI is
            // read from the application's resources, and any other scheme is downloaded with
            // WebClient. A local file that does not exist yields null rather than an exception,
            // and ReadAllText turns that null into an empty string.
            if (uri == null) throw new Exception("Uri cannot be null");

            cancel.ThrowIfCancellationRequested();

            byte[] bytes = null;

            if (uri.IsFile)
            {
                // When the file is missing, bytes stays null and is returned as is.
                if (File.Exists(uri.LocalPath))
                {
                    byte[] buf = new byte[4096];
                    int readedBytes;

                    using (MemoryStream mem = new MemoryStream())
                    {
                        // FileShare.ReadWrite lets the read succeed while another process still
                        // has the file open for writing.
                        using (FileStream stream = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            while ((readedBytes = stream.Read(buf, 0, buf.Length)) > 0)
                            {
                                // Cancellation is checked once per 4096-byte chunk, so a cancelled
                                // read of a large file stops within one chunk and discards what
                                // was buffered so far.
                                cancel.ThrowIfCancellationRequested();

                                mem.Write(buf, 0, readedBytes);
                            }
                        }
                        bytes = mem.ToArray();
                    }
                }
            }
            else
            if (string.Equals(uri.Scheme, "pack", StringComparison.OrdinalIgnoreCase))
            {
                StreamResourceInfo info = Application.GetResourceStream(uri);

                using (MemoryStream mem = new MemoryStream())
                {
                    info.Stream.CopyTo(mem);
                    bytes = mem.ToArray();
                }
            }
            else
            {
                using (WebClient wc = new WebClient())
                {
                    // Revalidate lets a cached copy be used only after the server confirms it is
                    // still current; otherwise the resource is fetched again.
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Revalidate);
                    // The registration is made before the blocking DownloadData call, so a token
                    // that fires during the download invokes CancelAsync on this same client.
                    cancel.Register(() =>
                    {
                        wc.CancelAsync();
                    });
                    bytes = wc.DownloadData(uri);
                }
            }

            return bytes;
        }

        /// <summary>
        /// Read a file from file path in byte array
        /// </summary>
        public static byte[] ReadAllBytes(string filePath, CancellationToken cancel = default)
        {
            // UriKind.Absolute makes a relative path such as "data\\a.txt" throw
            // UriFormatException, so callers must pass a rooted path or a URL; GetAbsolutePath can
            // produce a rooted path.
            return ReadAllBytesFromUri(new Uri(filePath, UriKind.Absolute), cancel);
        }

        /// <summary>
        /// Read a file text from file path
        /// </summary>
        public static string ReadAllText(string filePath, CancellationToken cancel = default)
        {
            byte[] bytes = ReadAllBytes(filePath, cancel);

            // Null comes back for a missing local file, so a missing file reads as empty text.
            if (bytes == null) 
                return string.Empty;

            // Decoded as UTF-8, the same encoding WriteAllText uses when writing.
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Writes all bytes of file to filePath. Deletes the file if data is null
        /// </summary>
        public static void WriteAllBytes(string filePath, byte[] data, CancellationToken cancel = default)
        {
            // Null data deletes the file instead of writing, which is how WriteAllText and WriteTo
            // turn empty content into removal. An empty array is not null and leaves a zero-length
            // file.
            cancel.ThrowIfCancellationRequested();

            if (data == null)
            {
                if (File.Exists(filePath))
                {
                    // Resetting attributes to Normal first lets a read-only file be deleted, since
                    // File.Delete refuses read-only files.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
                return;
            }
            else
            {
                var dir = Path.GetDirectoryName(filePath);
                // Parent folders are created on demand; an empty dir means a bare file name, which
                // is resolved against the current directory.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                int offset = 0;
                int remain = data.Length;
                // Writes go out in blocks of 1048576 bytes (1 MiB) so cancellation can be checked
                // between blocks; for 2,500,000 bytes the loop writes 1,048,576, then 1,048,576,
                // then 402,848 bytes.
                const int writeBytes = 1048576;

                // FileMode.Create truncates an existing file at open, so a cancellation between
                // blocks leaves the file holding only the blocks written so far.
                using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (remain > 0)
                    {
                        cancel.ThrowIfCancellationRequested();

                        int len = Math.Min(remain, writeBytes);
                        stream.Write(data, offset, len);

                        remain -= len;
                        offset += len;
                    }
                }
            }
        }

        /// <summary>
        /// Writes text to file
        /// </summary>
        public static void WriteAllText(string filePath, string text, CancellationToken cancel = default)
        {
            // Null or empty text becomes null data, so writing "" deletes the file rather than
            // leaving an empty one.
            WriteAllBytes(filePath, !string.IsNullOrEmpty(text) ? Encoding.UTF8.GetBytes(text) : null, cancel);
        }

        /// <summary>
        /// Reads an object from file
        /// </summary>
        public static T ReadFrom<T>(string filePath, CancellationToken cancel = default)
        {
            // ReadAllText yields empty text for a missing file, so a missing file returns
            // default(T), such as null for a class or 0 for int.
            var text = ReadAllText(filePath, cancel);

            if (!string.IsNullOrEmpty(text))
                return JsonConvert.DeserializeObject<T>(text);

            return default;
        }

        /// <summary>
        /// Writes an object to file
        /// </summary>
        public static void WriteTo<T>(string filePath, T obj, CancellationToken cancel = default)
        {
            // A null object becomes empty text, which WriteAllText turns into a file deletion;
            // WriteTo(path, null) followed by ReadFrom(path) therefore returns default(T).
            string text = obj == null ? string.Empty : JsonConvert.SerializeObject(obj);

            WriteAllText(filePath, text, cancel);
        }

        /// <summary>
        /// Makes that users can change the file
        /// </summary>
        public static void AddAccessRule(string filePath, WellKnownSidType usersSid = WellKnownSidType.BuiltinUsersSid, FileSystemRights systemRights = FileSystemRights.FullControl)
        {
            // A missing file is skipped silently. The well-known SID, built-in Users by default,
            // is translated to an account name, and an Allow rule with the given rights, full
            // control by default, is added to the file's existing access list before the list is
            // written back.
            if (!File.Exists(filePath)) return;

            IdentityReference sid = new SecurityIdentifier(usersSid, null).Translate(typeof(NTAccount));

            FileSecurity fSecurity = File.GetAccessControl(filePath);
            fSecurity.AddAccessRule(new FileSystemAccessRule(sid, systemRights, AccessControlType.Allow));
            File.SetAccessControl(filePath, fSecurity);
        }

        /// <summary>
        /// Return if path is absolute or relative
        /// </summary>
        public static bool IsPathRelative(string path)
        {
            // Null or empty counts as relative; GetAbsolutePath already returns empty for blank
            // input before it gets here.
            if (string.IsNullOrEmpty(path))
                return true;

            // A path is absolute when it has a drive separator ":\\" or ":/" after at least one
            // character, or starts with a UNC "\\\\" prefix. "C:\\data" is absolute because ":\\"
            // sits at index 1, while "data\\x" and "/usr/x" are relative.
            return path.IndexOf(":/") <= 0 && path.IndexOf(":\\") <= 0 && !path.StartsWith("\\\\");
        }

        /// <summary>
        /// Gets full path for relative and absolute paths
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            // Blank input and any exception during expansion or normalization both return an empty
            // string, so callers cannot tell an unusable path from no path.
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string fullPath = string.Empty;

            try
            {
                path = path.Trim();

                // Placeholders are expanded before the relative test, so "{Temp}x" becomes a
                // rooted temp path and is not joined to the base directory.
                ReplaceCustomVariables(ref path);

                if (IsPathRelative(path))
                {
                    // Relative paths resolve against the application base directory, not the
                    // process's current directory, and GetFullPath collapses any ".." segments, so
                    // "..\\logs" ends up next to the base folder.
                    fullPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                }
                else
                {
                    fullPath = Path.GetFullPath(path);
                }

                // One trailing separator is removed so a folder compares equal with and without
                // it, but a drive root like "C:\\" keeps its separator because "C:" alone would
                // mean the drive's current directory.
                if (!string.IsNullOrEmpty(fullPath) && !fullPath.EndsWith(":\\") && !fullPath.EndsWith(":/"))
                {
                    if (fullPath.EndsWith("\\") || fullPath.EndsWith("/"))
                    {
                        fullPath = fullPath.Substring(0, fullPath.Length - 1);
                    }
                }
            }
            catch
            {
                // do nothing
            }

            return fullPath;
        }

        /// <summary>
        /// Cleans invalid chars for file name
        /// </summary>
        public static string CleanFileName(string uncleanFileName, string replaceString = "_", bool groupReplaced = false)
        {
            // Null or whitespace input is returned unchanged, neither trimmed nor replaced.
            if (string.IsNullOrWhiteSpace(uncleanFileName))
                return uncleanFileName;

            string str = uncleanFileName.Trim();

            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (var ic in invalidChars)
            {
                // Each invalid character is replaced wherever it occurs; with the default "_" the
                // name "a:b?c" becomes "a_b_c".
                str = str.Replace(ic.ToString(), replaceString);
            }

            // Names longer than 160 characters are cut to their first 159, while exactly 160 stays
            // as is. The cut runs before grouping, so a grouped result can end up shorter still.
            if (str.Length > 160)
            {
                str = str.Remove(159);
            }

            if (groupReplaced && !string.IsNullOrEmpty(replaceString))
            {
                // Runs of the replacement collapse to one, so "a??b" becomes "a__b" and then
                // "a_b". The empty check above keeps this loop from running forever, since every
                // string contains two empty strings.
                while (str.Contains(replaceString + replaceString))
                {
                    str = str.Replace(replaceString + replaceString, replaceString);
                }
            }

            return str;
        }

        /// <summary>
        /// Process strings to replace custom variables by the corresponding value
        /// </summary>
        /// <param name="value">String to process to replace custom variables</param>
        /// <returns>true if variables has been replaced</returns>
        public static bool ReplaceCustomVariables(ref string value)
        {
            // Value must not be null, since IndexOf runs on it directly. Strings without "{"
            // return false at once. Each known token is replaced at every occurrence, unknown
            // tokens such as "{Foo}" stay as text, and the result is true when at least one known
            // token was found.
            if (value.IndexOf("{") == -1)
                return false;

            bool hasChanged = false;

            if (value.IndexOf("{DataDirectory}") != -1)
            {
                value = value.Replace("{DataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                hasChanged = true;
            }
            if (value.IndexOf("{CommonDataDirectory}") != -1)
            {
                value = value.Replace("{CommonDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                hasChanged = true;
            }
            if (value.IndexOf("{LocalDataDirectory}") != -1)
            {
                value = value.Replace("{LocalDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                hasChanged = true;
            }
            if (value.IndexOf("{Documents}") != -1)
            {
                value = value.Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                hasChanged = true;
            }
            // "{Documents}" and "{MyDocuments}" both map to the same Personal folder.
            if (value.IndexOf("{MyDocuments}") != -1)
            {
                value = value.Replace("{MyDocuments}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                hasChanged = true;
            }
            if (value.IndexOf("{MyDownloads}") != -1)
            {
                // "{MyDownloads}" goes through KnownFolders because Environment.SpecialFolder has
                // no Downloads entry.
                string downs = KnownFolders.GetPath(KnownFolder.Downloads);
                value = value.Replace("{MyDownloads}", downs);
                hasChanged = true;
            }
            if (value.IndexOf("{Desktop}") != -1)
            {
                value = value.Replace("{Desktop}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                hasChanged = true;
            }
            if (value.IndexOf("{UserName}") != -1)
            {
                value = value.Replace("{UserName}", Environment.UserName);
                hasChanged = true;
            }
            if (value.IndexOf("{AppFolder}") != -1)
            {
                value = value.Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory);
                hasChanged = true;
            }
            if (value.IndexOf("{Date}") != -1)
            {
                // The current culture's short date is passed through CleanFileName with "." so
                // separators that cannot appear in a file name, such as "/", become dots.
                value = value.Replace("{Date}", FileUtils.CleanFileName(DateTime.Now.ToString("d"), ".", false));
                hasChanged = true;
            }
            if (value.IndexOf("{Temp}") != -1)
            {
                value = value.Replace("{Temp}", Path.GetTempPath());
                hasChanged = true;
            }

            return hasChanged;
        }

        /// <summary>
        /// Gets if two path are equals
        /// </summary>
        public static bool IsPathEquals(string path, string path2)
        {
            // Both sides are expanded and normalized first, so "logs\\" and the full base-folder
            // path to "logs" compare equal, ignoring case. Two blank or unresolvable inputs both
            // become empty and so compare equal.
            path = GetAbsolutePath(path);
            path2 = GetAbsolutePath(path2);

            return string.Equals(GetAbsolutePath(path), GetAbsolutePath(path2), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets if a path is child of rootPath
        /// </summary>
        public static bool IsPathChild(string path, string rootPath)
        {
            // The test starts from the parent of path, so a path never counts as its own child.
            // With root "C:\\a", "C:\\a\\b" is a child because its parent is "C:\\a", while
            // "C:\\a" is not, because only "C:\\" and then nothing get compared.
            path = GetAbsolutePath(path);
            rootPath = GetAbsolutePath(rootPath);

            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath))
                return false;

            return IsPathChildOrEqual(Path.GetDirectoryName(path), rootPath);
        }

        /// <summary>
        /// Gets if a path is child or equal of rootPath
        /// </summary>
        public static bool IsPathChildOrEqual(string path, string rootPath)
        {
            // Empty after normalization on either side returns false, unlike IsPathEquals.
            path = GetAbsolutePath(path);
            rootPath = GetAbsolutePath(rootPath);

            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath))
                return false;

            // Walks up one folder per pass and compares whole paths, so "C:\\ab" is never under
            // "C:\\a" although its text starts the same. At the root, GetDirectoryName returns
            // null, which GetAbsolutePath turns into empty, ending the loop.
            while (!string.IsNullOrEmpty(path))
            {
                if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase)) return true;

                path = GetAbsolutePath(Path.GetDirectoryName(path));
            }

            return false;
        }

        /// <summary>
        /// Gets if a path is an image
        /// </summary>
        public static bool IsImage(string path)
        {
            // Classification uses only the text after the last dot, lowered and compared with a
            // fixed list; the file is never opened. Names without a dot return false at once, and
            // "photo.JPG" matches like ".jpg".
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1) 
                return false;

            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) && new[] { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" }.Contains(extension.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets if a path is a video
        /// </summary>
        public static bool IsVideo(string path)
        {
            // Same extension test as IsImage, against a list of video extensions.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
                return false;

            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) && 
                new[] 
                {
                    ".avi",
                    ".mov",
                    ".asf",
                    ".wmv",
                    ".flv",
                    ".f4v",
                    ".mp4",
                    ".m4v",
                    ".mp4v",
                    ".3gp",
                    ".3g2",
                    ".mpg2",
                    ".mpg",
                    ".mpeg",
                }.Contains(extension.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets if a path is an audio file
        /// </summary>
        public static bool IsAudio(string path)
        {
            // Same extension test as IsImage, against a list of audio extensions.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
                return false;

            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) && new[] { ".mp3", ".wav", ".wma", ".m4a", ".aac" }.Contains(extension.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets if a path is a document
        /// </summary>
        public static bool IsDoc(string path)
        {
            // This list covers every extension IsOffice and IsPdf accept, so anything they match
            // also counts as a document here.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
                return false;

            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) && 
                new[] 
                {
                    ".pdf",
                    ".docx",
                    ".doc",
                    ".rtf",
                    ".txt",
                    ".htm",
                    ".html",
                    ".mht",
                    ".odt",
                    ".xml",
                    ".epub",
                    ".xls",
                    ".xlsx",
                    ".ppt",
                    ".pptx",
                }.Contains(extension.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets if a file is Microsoft office doc, xls, pptx
        /// </summary>
        public static bool IsOffice(string path)
        {
            // Besides the doc, xls and ppt families, ".rtf" is accepted as well.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
                return false;

            var extension = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(extension) &&
                new[]
                {
                    ".docx",
                    ".doc",
                    ".rtf",
                    ".xls",
                    ".xlsx",
                    ".ppt",
                    ".pptx",
                }.Contains(extension.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets if a path is a pdf
        /// </summary>
        public static bool IsPdf(string path)
        {
            // Only ".pdf" matches, in any letter case.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
                return false;

            var extension = Path.GetExtension(path);
            return !string.IsNullOrEmpty(extension) && string.Equals(extension.ToLower().Trim(), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Generates a unique file path if exists
        /// </summary>
        public static string GenerateUniqueFilePath(string fullPath, string formatName = "{0}_{1}")
        {
            // Returns fullPath unchanged when nothing exists there; otherwise it tries numbered
            // names built from formatName, with {0} as the name and {1} as the counter. With
            // "report.pdf" and "report_1.pdf" both taken, the default format yields
            // "report_2.pdf". The name is only checked, not reserved, so another writer can take
            // it before use.
            string path = Path.GetDirectoryName(fullPath);
            string extension = Path.GetExtension(fullPath);

            string name = Path.GetFileNameWithoutExtension(fullPath);
            string generatedPath = fullPath;

            int count = 1;
            while (File.Exists(generatedPath))
            {
                generatedPath = Path.Combine(path, string.Format(formatName, name, count) + extension);
                count++;
            }

            return generatedPath;
        }


        /// <summary>
        /// Copy file or folder to destPath
        /// </summary>
        public static bool TryCopy(string fullPath, string destPath, CancellationToken cancel = default)
        {
            // Files and folders both return true on success; any exception, including
            // cancellation, is caught and reported as false, as is a source that does not exist.
            try
            {
                cancel.ThrowIfCancellationRequested();

                if (File.Exists(fullPath))
                {
                    // An existing target is removed first because File.Copy without overwrite
                    // throws when the target exists; attributes are cleared so a read-only target
                    // can be deleted, and the loop waits until the deletion shows up.
                    if (File.Exists(destPath))
                    {
                        File.SetAttributes(destPath, FileAttributes.Normal);
                        File.Delete(destPath);

                        while (File.Exists(destPath))
                        {
                            cancel.ThrowIfCancellationRequested();
                            Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        // Parent folders are only needed when the target is new, since an existing
                        // target already has them.
                        var dir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                    }

                    File.Copy(fullPath, destPath);

                    // The copy keeps the source attributes. Read-only is lifted during the wait
                    // below and put back afterwards.
                    FileAttributes copiedAttributes = File.GetAttributes(destPath);
                    File.SetAttributes(destPath, copiedAttributes & ~FileAttributes.ReadOnly);

                    // FileCanRead needs exclusive read-write access, so this waits until nothing
                    // else holds the new copy open.
                    while (!FileCanRead(destPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    File.SetAttributes(destPath, copiedAttributes);

                    return true;
                }
                else if (Directory.Exists(fullPath))
                {
                    // Copying a folder onto itself returns false before the delete below could
                    // remove the source.
                    if (IsPathEquals(fullPath, destPath))
                        return false;

                    // An existing target folder is deleted with all its contents, so the result
                    // mirrors the source instead of merging into old files.
                    if (Directory.Exists(destPath))
                    {
                        Directory.Delete(destPath, true);

                        while (Directory.Exists(destPath))
                        {
                            cancel.ThrowIfCancellationRequested();
                            Thread.Sleep(1);
                        }
                    }

                    Directory.CreateDirectory(destPath);

                    // Subfolders are copied before files, each by a recursive call; the first
                    // failure returns false at once and leaves what was copied so far in place.
                    foreach (var dir in Directory.EnumerateDirectories(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        string newDir = Path.Combine(destPath, Path.GetFileName(dir));

                        bool ok = TryCopy(dir, newDir, cancel);
                        if (!ok) return ok;
                    }

                    foreach (var file in Directory.EnumerateFiles(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        string newFile = Path.Combine(destPath, Path.GetFileName(file));

                        bool ok = TryCopy(file, newFile, cancel);
                        if (!ok) return ok;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            return false;
        }



        /// <summary>
        /// Deletes folder or file
        /// </summary>
        public static bool TryDelete(string fullPath, CancellationToken cancel = default)
        {
            // Deletes a file or an entire folder tree. Returns false when neither exists or when
            // any step throws; a cancellation during the wait also returns false even though the
            // delete was already issued.
            try
            {
                if (File.Exists(fullPath))
                {
                    // Clearing attributes lets a read-only file be deleted.
                    File.SetAttributes(fullPath, FileAttributes.Normal);
                    File.Delete(fullPath);

                    // Polls every millisecond until the entry no longer shows up, so a true result
                    // means the path is gone.
                    while (File.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
                else if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, true);

                    while (Directory.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            return false;
        }

        /// <summary>
        /// Move folder or file to path
        /// </summary>
        public static bool TryMove(string fullPath, string destPath, CancellationToken cancel = default)
        {
            // Returns true once the source path is gone, and false when the source is neither a
            // file nor a folder or any step throws.
            try
            {
                if (File.Exists(fullPath))
                {
                    // File.Move throws when the target exists, so an existing target file is
                    // cleared of attributes and deleted first.
                    if (File.Exists(destPath))
                    {
                        File.SetAttributes(destPath, FileAttributes.Normal);

                        File.Delete(destPath);

                        while (File.Exists(destPath))
                        {
                            cancel.ThrowIfCancellationRequested();
                            Thread.Sleep(1);
                        }
                    }
                    else
                    {
                        var dir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                    }

                    File.Move(fullPath, destPath);

                    while (File.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
                else if (Directory.Exists(fullPath))
                {
                    // Only the target's parent folder is created; Directory.Move throws when the
                    // target folder itself already exists, which surfaces here as false.
                    var dir = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    Directory.Move(fullPath, destPath);

                    while (Directory.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // do nothing
            }

            return false;
        }

        /// <summary>
        /// Checks if file is in use
        /// </summary>
        public static bool FileCanRead(string filePath)
        {
            // Opening with ReadWrite and FileShare.None succeeds only when no other handle is open
            // and the file is writable, and the stream is closed at once. Any failure to open,
            // including a missing file, a read-only file or another process holding it, returns
            // false.
            try
            {
                using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    stream?.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
