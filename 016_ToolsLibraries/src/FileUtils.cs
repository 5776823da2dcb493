/*
 * Provides file, path and file-system helpers. Reads run from ReadFrom through ReadAllText and
 * ReadAllBytes down to ReadAllBytesFromUri, and writes run from WriteTo through WriteAllText down
 * to WriteAllBytes; at each level null or empty content means "delete the file". Path helpers
 * route through GetAbsolutePath, which expands {Name} placeholders and resolves relative paths
 * against the application base directory, so comparisons work on one normalized form. The Try*
 * copy, delete and move methods swallow every exception, including cancellation, and report
 * success as a bool. After changing the file system they poll in 1 ms sleeps until the change is
 * visible, checking the token on each pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace ToolsLibraries
{
    public class FileUtils
    {
        #region Protected Methods

        /// <summary>
        /// 从Uri中读取所有的字节
        /// </summary>
        /// <param name="uri">路径</param>
        /// <param name="cancel">取消线程</param>
        /// <returns></returns>
        public static byte[] ReadAllBytesFromUri(Uri uri, CancellationToken cancel = new CancellationToken())
        {
            // Callers get a plain Exception here, not ArgumentNullException, so catch blocks keyed
            // to argument exceptions will not see it.
            if (uri == null)
                throw new Exception("Uri cannot be null");

            // Checked once before any I/O, so an already-cancelled token never touches the disk or
            // network.
            cancel.ThrowIfCancellationRequested();

            byte[] data = null;

            // File URIs are read from local disk. A missing file leaves data null, which
            // ReadAllText turns into an empty string. Every other scheme is downloaded with
            // WebClient.
            if (uri.IsFile)
            {
                if (File.Exists(uri.LocalPath))
                {
                    byte[] buffer = new byte[4096];

                    int readLength;

                    using (var stream = new MemoryStream())
                    {
                        // FileShare.ReadWrite lets the read succeed while another process still
                        // has the file open for writing.
                        using (var fs = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            while ((readLength = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Checked after each 4096-byte chunk. Cancelling mid-read throws
                                // OperationCanceledException and discards the bytes gathered so
                                // far.
                                cancel.ThrowIfCancellationRequested();
                                stream.Write(buffer, 0, readLength);
                            }
                        }

                        data = stream.ToArray();
                    }
                }
            }
            else
            {
                using (WebClient wc = new WebClient())
                {
                    // With Revalidate, a cached copy is only used if the server confirms it is
                    // current; otherwise the resource is fetched again.
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Revalidate);
                    cancel.Register(() => wc.CancelAsync());
                    data = wc.DownloadData(uri);
                }
            }

            return data;
        }

        /// <summary>
        /// 读取所有字节数据
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="cancel">线程取消成员</param>
        /// <returns></returns>
        public static byte[] ReadAllBytes(string filePath, CancellationToken cancel = new CancellationToken())
        {
            // UriKind.Absolute makes a relative path throw UriFormatException. Callers such as
            // AppUtils pass paths through GetAbsolutePath first, so an absolute Windows path
            // becomes a file URI whose LocalPath is the same path.
            var uri = new Uri(filePath, UriKind.Absolute);
            return ReadAllBytesFromUri(uri, cancel);
        }

        /// <summary>
        /// 读取文本文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="cancel">线程取消成员</param>
        /// <returns></returns>
        public static string ReadAllText(string filePath, CancellationToken cancel = new CancellationToken())
        {
            var bytes = ReadAllBytes(filePath, cancel);
            // Null only comes from a file URI whose file does not exist, so a missing file reads
            // as empty text rather than an error.
            if (bytes == null)
                return string.Empty;
            
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// 写入所以字节数据到文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="data">需要写入的数据</param>
        /// <param name="cancel">线程取消成员</param>
        public static void WriteAllBytes(string filePath, byte[] data, CancellationToken cancel = new CancellationToken())
        {
            cancel.ThrowIfCancellationRequested();

            // Null data deletes the target. Attributes are reset first so a read-only file can
            // still be removed. A missing file is simply left missing.
            if (data == null)
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
            }
            else
            {
                // GetDirectoryName gives null or empty for a bare file name or a root, so
                // directory creation is skipped in those cases.
                var path = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Writing happens in slices of at most 1 MB with a cancellation check before each
                // one. For a 2.5 MB array the writes are 1 MB, 1 MB and 0.5 MB. FileMode.Create
                // truncates any existing file first, so cancelling midway leaves a shorter file on
                // disk.
                int start = 0;
                int remaining = data.Length;

                //MAX WRITE: 1MB 
                const int maxWriteSize = 1024 * 1024 * 1;

                using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                {
                    while (remaining > 0)
                    {
                        cancel.ThrowIfCancellationRequested();

                        int writeSize = Math.Min(remaining, maxWriteSize);
                        fs.Write(data, start, writeSize);
                        remaining -= writeSize;
                        start += writeSize;
                    }
                }
            }
        }

        /// <summary>
        /// 写入文本文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="text">需要写入的文本</param>
        /// <param name="cancel">线程取消成员</param>
        public static void WriteAllText(string filePath, string text, CancellationToken cancel = new CancellationToken())
        {
            // Empty text becomes null, so WriteAllText(path, "") deletes the file instead of
            // leaving a zero-length one.
            var data = string.IsNullOrEmpty(text) ? null : Encoding.UTF8.GetBytes(text);
            WriteAllBytes(filePath, data, cancel);
        }

        /// <summary>
        /// 从指定路径读取任意类型的对象
        /// </summary>
        /// <typeparam name="T">输出类型</typeparam>
        /// <param name="filePath">文件路径</param>
        /// <param name="cancel">线程取消成员</param>
        public static T ReadFrom<T>(string filePath, CancellationToken cancel = new CancellationToken())
        {
            var data = ReadAllText(filePath, cancel);
            // Empty or missing files give default(T), for example null for a dictionary; AppUtils
            // relies on that null check.
            if (!string.IsNullOrEmpty(data))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(data);
            }
            return default;
        }

        /// <summary>
        /// 将任意类型的对象写入文件
        /// </summary>
        /// <typeparam name="T">对象类型</typeparam>
        /// <param name="filePath">文件路径</param>
        /// <param name="obj">要写入的对象</param>
        /// <param name="cancel">线程取消成员</param>
        public static void WriteTo<T>(string filePath, T obj, CancellationToken cancel = new CancellationToken())
        {
            // A null object becomes an empty string, which WriteAllText turns into a delete of the
            // target file.
            var data = obj == null ? string.Empty : Newtonsoft.Json.JsonConvert.SerializeObject(obj);
            WriteAllText(filePath, data, cancel);
        }

        /// <summary>
        /// 授权文件的访问权限
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="usersSid">用户sid</param>
        /// <param name="systemRights">要授权的权限</param>
        public static void AddAccessRule(string filePath, WellKnownSidType usersSid = WellKnownSidType.BuiltinUsersSid, FileSystemRights systemRights = FileSystemRights.FullControl)
        {
            // A missing file is a silent no-op; only existing files get the rule.
            if (!File.Exists(filePath))
            {
                return;
            }

            // The well-known SID is resolved to its local account name. By default this is the
            // built-in Users group, given FullControl.
            var userId = new SecurityIdentifier(usersSid, null).Translate(typeof(NTAccount));

            FileSecurity filesecutity = File.GetAccessControl(filePath);
            // The Allow rule is added to the file's current ACL and written back, so existing
            // entries stay in place.
            filesecutity.AddAccessRule(new FileSystemAccessRule(userId, systemRights, AccessControlType.Allow));
            File.SetAccessControl(filePath, filesecutity);
        }

        #endregion

        #region Method extensions

        /// <summary>
        /// 检查是路径是否是相对路径（这是一个简单的检查，只检查路径中是否包含驱动器名称）
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsPathRelative(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return true;
            }

            return path.IndexOf(":/") <= 0 && path.IndexOf(":\\") <= 0 && !path.StartsWith("\\\\");
        }

        /// <summary>
        /// 将路径转为绝对路径
        /// </summary>
        /// <param name="path">路径</param>
        public static string GetAbsolutePath(string path)
        {
            // Null, empty and whitespace-only input all give an empty string. The same result
            // comes back when the try block below throws, for example on illegal path characters,
            // and callers treat it as "no path".
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            string result = string.Empty;
            try
            {
                // The order matters: placeholders are expanded before the relative check.
                // Otherwise "{CommonDataDirectory}/..." would look relative and be glued onto the
                // base directory.
                path = path.Trim();
                ReplaceCustomVariables(ref path);

                if (IsPathRelative(path))
                {
                    // Relative paths resolve against AppDomain.CurrentDomain.BaseDirectory, not
                    // the process working directory.
                    result = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
                }
                else
                {
                    result = Path.GetFullPath(path);
                }

                // One trailing separator is removed unless the result is a drive root. "C:\Data\"
                // becomes "C:\Data", but "C:\" stays as it is. This keeps string comparisons in
                // IsPathEquals and IsPathChildOrEqual consistent.
                if (!string.IsNullOrEmpty(result) && !result.EndsWith(":\\") && !result.EndsWith(":/"))
                {
                    if (result.EndsWith("\\") || result.EndsWith("/"))
                    {
                        result = result.Substring(0, result.Length - 1);
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Cleans the name of the Unclean File
        /// </summary>
        /// <param name="uncleanFileName">Name of the Unclean File</param>
        /// <param name="replaceString">Name of the Replace String</param>
        /// <param name="groupReplaced">If true Group Replaced with only one Replace String</param>
        public static string CleanFileName(string uncleanFileName, string replaceString = "_", bool groupReplaced = false)
        {
            // Null or whitespace input comes back unchanged, not trimmed.
            if (string.IsNullOrWhiteSpace(uncleanFileName))
                return uncleanFileName;

            string fileName = uncleanFileName.Trim();

            // Each character that Path.GetInvalidFileNameChars reports is replaced by
            // replaceString, including path separators.
            foreach (var ch in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(ch.ToString(), replaceString);
            }

            // Remove(159) keeps the first 159 characters, so a 200-character name ends up 159
            // long. This happens before grouping, so grouping can shorten it further.
            if (fileName.Length > 160)
                fileName = fileName.Remove(159);

            // Repeated replacements collapse to one: "a??b" becomes "a__b" and then "a_b". An
            // empty replaceString is excluded because Contains("") is always true and the loop
            // would never end.
            if (groupReplaced && !string.IsNullOrEmpty(replaceString))
            {
                while (fileName.Contains(replaceString + replaceString))
                    fileName = fileName.Replace(replaceString + replaceString, replaceString);
            }

            return fileName;
        }

        /// <summary>
        /// 替换自定义的变量
        /// {DataDirectory} - ApplicationData
        /// {CommonDataDirectory} - CommonApplicationData
        /// {LocalDataDirectory} - LocalApplicationData
        /// {Documents} - MyDocuments
        /// {MyDocuments} - MyDocuments
        /// {Desktop} - DesktopDirectory(Desktop)
        /// {UserName} - UserName
        /// {AppFolder} - 安装目录
        /// {Date} - 当前时间
        /// {Temp} - 临时目录
        /// </summary>
        /// <param name="value">数据</param>
        /// <returns>是否替换成功</returns>
        public static bool ReplaceCustomVariables(ref string value)
        {
            // Returns false at once when there is no "{". Unknown tokens such as "{Foo}" are left
            // as they are and do not set the result.
            if (-1 == value.IndexOf("{"))
                return false;
            
            bool result = false;
            // Each known token is replaced everywhere it occurs, and the result is true if any
            // token matched. {Documents} and {MyDocuments} both map to the Personal folder.
            if (-1 != value.IndexOf("{DataDirectory}"))
            {
                value = value.Replace("{DataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                result = true;
            }

            if (-1 != value.IndexOf("{CommonDataDirectory}"))
            {
                value = value.Replace("{CommonDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                result = true;
            }

            if (-1 != value.IndexOf("{LocalDataDirectory}"))
            {
                value = value.Replace("{LocalDataDirectory}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                result = true;
            }

            if (-1 != value.IndexOf("{Documents}"))
            {
                value = value.Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                result = true;
            }

            if (-1 != value.IndexOf("{MyDocuments}"))
            {
                value = value.Replace("{MyDocuments}", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                result = true;
            }

            if (-1 != value.IndexOf("{Desktop}"))
            {
                value = value.Replace("{Desktop}", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                result = true;
            }

            if (-1 != value.IndexOf("{UserName}"))
            {
                value = value.Replace("{UserName}", Environment.UserName);
                result = true;
            }

            if (-1 != value.IndexOf("{AppFolder}"))
            {
                value = value.Replace("{AppFolder}", AppDomain.CurrentDomain.BaseDirectory);
                result = true;
            }

            if (-1 != value.IndexOf("{Date}"))
            {
                // The short date format follows the current culture. CleanFileName turns
                // characters that are illegal in file names, such as "/", into ".", so the date
                // can be used as a path segment.
                value = value.Replace("{Date}", FileUtils.CleanFileName(DateTime.Now.ToString("d"), ".", false));
                result = true;
            }

            if (-1 != value.IndexOf("{Temp}"))
            {
                value = value.Replace("{Temp}", Path.GetTempPath());
                result = true;
            }

            return result;
        }

        /// <summary>
        /// 比较两个路径是否相等
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="path2">要比较的路径</param>
        public static bool IsPathEquals(string path, string path2)
        {
            // Both sides are normalized and then compared case-insensitively. On Windows,
            // GetFullPath also unifies separators, so "C:/Data/" and "c:\data" compare equal.
            path = GetAbsolutePath(path);
            path2 = GetAbsolutePath(path2);

            var comparison = StringComparison.OrdinalIgnoreCase;
            return string.Equals(GetAbsolutePath(path), GetAbsolutePath(path2), comparison);
        }

        /// <summary>
        /// 检查path是否是rootPath的下属
        /// </summary>
        /// <param name="path">文件夹（如果是文件路径会自动取目录信息）</param>
        /// <param name="rootPath">根目录</param>
        public static bool IsPathChild(string path, string rootPath)
        {
            // The parent directory of path is what gets tested, so a file directly under rootPath
            // counts as a child. For path "C:\A\B\f.txt" and root "C:\A", the parent "C:\A\B"
            // walks up to "C:\A" and the result is true. The root itself is not its own child: for
            // path "C:\A" and the same root, the check starts at "C:\" and returns false.
            path = GetAbsolutePath(path);
            rootPath = GetAbsolutePath(rootPath);
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath))
                return false;


            return IsPathChildOrEqual(Path.GetDirectoryName(path), rootPath);
        }

        /// <summary>
        /// 检查path是否是在rootPath的下级或就是rootPath
        /// </summary>
        /// <param name="path">文件夹</param>
        /// <param name="rootPath">根目录</param>
        public static bool IsPathChildOrEqual(string path, string rootPath)
        {
            path = GetAbsolutePath(path);
            rootPath = GetAbsolutePath(rootPath);

            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(rootPath))
                return false;

            // Walks up one ancestor at a time, comparing whole normalized paths, so "C:\AB" is
            // never treated as inside "C:\A". At a root, GetDirectoryName returns null,
            // GetAbsolutePath turns that into an empty string, and the loop ends with false.
            do
            {
                if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                path = GetAbsolutePath(Path.GetDirectoryName(path));
            }
            while (!string.IsNullOrEmpty(path));

            return false;
        }

        /// <summary>
        /// 检查是否是jpg，png,gif等图片文件
        /// </summary>
        /// <param name="path">路径, 不能为地址</param>
        public static bool IsImage(string path)
        {
            // These type checks look only at the extension and never open the file. The extension
            // is lowercased and matched against a fixed list, so "photo.JPG" counts as an image.
            // "v1.2/readme" has a dot but no extension, so it returns false.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            string[] exts = { ".jpg", ".jpeg", ".gif", ".png", ".bmp", ".tif", ".tiff" };
            if (!string.IsNullOrEmpty(ext) && exts.Contains(ext.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检查是否是视频文件
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsVideo(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            string[] exts = { ".avi", ".mov", ".asf", ".wmv", ".flv", ".f4v", ".mp4", ".m4v", ".mp4v", ".3gp", ".3g2", ".mpg2", ".mpg", ".mpeg" };
            if (!string.IsNullOrEmpty(ext) && exts.Contains(ext.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检查是否是音频文件
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsAudio(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            string[] exts = { ".mp3", ".wav", ".wma", ".m4a", ".aac" };
            if (!string.IsNullOrEmpty(ext) && exts.Contains(ext.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 是否是Doc文档
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsDoc(string path)
        {
            // The list overlaps with IsOffice and IsPdf, so one path can satisfy several of these
            // checks.
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            string[] exts = { ".pdf", ".docx", ".doc", ".rtf", ".txt", ".htm", ".html", ".mht", ".odt", ".xml", ".epub", ".xls", ".xlsx", ".ppt", ".pptx" };
            if (!string.IsNullOrEmpty(ext) && exts.Contains(ext.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 检查是否是Office文件
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsOffice(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            string[] exts = { ".docx", ".doc", ".rtf", ".xls", ".xlsx", ".ppt", ".pptx" };
            if (!string.IsNullOrEmpty(ext) && exts.Contains(ext.ToLower().Trim()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 是否是pdf文件
        /// </summary>
        /// <param name="path">路径</param>
        public static bool IsPdf(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf(".") == -1)
            {
                return false;
            }

            var ext = Path.GetExtension(path);
            return !string.IsNullOrEmpty(ext) && string.Compare(ext.ToLower().Trim(), ".pdf", StringComparison.OrdinalIgnoreCase) == 0;
        }

        #endregion

        /// <summary>
        /// 生成唯一的文件路径名
        /// </summary>
        /// <param name="fullPath">文件路径</param>
        /// <param name="formatName">格式化方式，默认是路径名+编号，如必要可以按照yyyymmdd_hhmmss_编号的形式</param>
        public static string GenerateUniqueFilePath(string fullPath, string formatName = "{0}_{1}")
        {
            // If fullPath is free it is returned unchanged. Otherwise numbered names are tried in
            // turn: with the default format, an existing "C:\out\report.txt" leads to
            // "report_1.txt", then "report_2.txt", and so on. In formatName, {0} is the name
            // without extension and {1} is the counter.
            string path = Path.GetDirectoryName(fullPath);
            string ext = Path.GetExtension(fullPath);
            string name = Path.GetFileNameWithoutExtension(fullPath);

            string destPath = fullPath;
            int index = 1;
            while (File.Exists(destPath))
            {
                destPath = Path.Combine(path, string.Format(formatName, name, index) + ext);
                index++;
            }

            return destPath;
        }

        /// <summary>
        /// 尝试拷贝文件
        /// </summary>
        /// <param name="fullPath">文件/文件夹路径</param>
        /// <param name="destPath">被拷贝路径</param>
        /// <param name="cancel">取消事件</param>
        public static bool TryCopy(string fullPath, string destPath, CancellationToken cancel = new CancellationToken())
        {
            // Any exception, including cancellation, gives false. A source that is neither a file
            // nor a folder also gives false.
            try
            {
                cancel.ThrowIfCancellationRequested();

                if (File.Exists(fullPath))
                {
                    // An existing target is removed first because File.Copy here does not
                    // overwrite. The loop then waits until the deletion becomes visible.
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
                        var path = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    }

                    // ReadOnly is cleared on the copy so FileCanRead, which opens for read-write,
                    // can succeed. Without this, a read-only source would keep the wait loop
                    // spinning until cancelled. The original attributes are restored afterwards.
                    File.Copy(fullPath, destPath);
                    var attributes = File.GetAttributes(destPath);
                    File.SetAttributes(destPath, attributes & ~FileAttributes.ReadOnly);
                    while (!FileUtils.FileCanRead(destPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    File.SetAttributes(destPath, attributes);
                    return true;
                }
                //文件夹
                else if (Directory.Exists(fullPath))
                {
                    // Copying a folder onto itself is refused, because the next step would delete
                    // the destination, which is the source.
                    if (IsPathEquals(fullPath, destPath))
                        return false;

                    // An existing destination folder is deleted recursively, so the copy replaces
                    // it rather than merging into it.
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

                    // Subfolders are copied first, then files, each by recursion. The first
                    // failure stops the copy and leaves a partially copied tree.
                    foreach (var item in Directory.EnumerateDirectories(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        var newItemPath = Path.Combine(destPath, Path.GetFileName(item));
                        var result = TryCopy(item, newItemPath, cancel);
                        if (!result)
                            return result;
                    }

                    foreach (var item in Directory.EnumerateFiles(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        var newItemPath = Path.Combine(destPath, Path.GetFileName(item));
                        var result = TryCopy(item, newItemPath, cancel);
                        if (!result)
                            return result;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// 尝试删除文件/文件夹
        /// </summary>
        /// <param name="fullPath">文件路径/文件夹</param>
        /// <param name="cancel"></param>
        public static bool TryDelete(string fullPath, CancellationToken cancel = new CancellationToken())
        {
            // Returns false when the path does not exist, on any exception, and on cancellation
            // during the wait. Directories are deleted with all their contents.
            try
            {
                if (File.Exists(fullPath))
                {
                    File.SetAttributes(fullPath, FileAttributes.Normal);
                    File.Delete(fullPath);
                    //测试表明File.Delete执行完当前文件不会立刻从文件夹中移除
                    //只有等循环返回之后才会有所变化
                    //延时一下
                    while (File.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
                //文件夹
                else if (Directory.Exists(fullPath))
                {
                    Directory.Delete(fullPath, true);
                    //测试表明File.Delete执行完当前文件不会立刻从文件夹中移除
                    //只有等循环返回之后才会有所变化
                    //延时一下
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
            }

            return false;
        }

        /// <summary>
        /// 尝试移动文件/文件夹
        /// </summary>
        /// <param name="fullPath">文件/文件夹路径</param>
        /// <param name="destPath">目标路径</param>
        /// <param name="cancel">取消</param>
        public static bool TryMove(string fullPath, string destPath, CancellationToken cancel = new CancellationToken())
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    // File.Move here does not overwrite, so an existing target file is deleted
                    // first and the code waits until it is gone.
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
                        var path = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                    }

                    File.Move(fullPath, destPath);
                    // Waits until the source path disappears, so callers can reuse the old name as
                    // soon as this returns.
                    while (File.Exists(fullPath))
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(1);
                    }

                    return true;
                }
                //文件夹
                else if (Directory.Exists(fullPath))
                {
                    // Only the parent of the destination is created. Directory.Move throws if the
                    // destination already exists or lies on another volume, and that exception
                    // becomes false.
                    var parentPath = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(parentPath) && !Directory.Exists(parentPath))
                    {
                        Directory.CreateDirectory(parentPath);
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
            }

            return false;
        }

        /// <summary>
        /// 检查文件能否可读可写
        /// </summary>
        /// <param name="filePath">文件全路径</param>
        public static bool FileCanRead(string filePath)
        {
            try
            {
                // The file is opened for read-write with FileShare.None. This succeeds only when
                // no other handle is open and the file is writable, so a read-only or locked file
                // returns false. TryCopy uses this to wait until the new copy is released.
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
