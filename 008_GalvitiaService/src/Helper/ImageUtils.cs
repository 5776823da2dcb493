/*
 * Loads raw bytes for an image URI, reading local files directly and fetching everything else with
 * WebClient, and returns null on null input, cancellation, a missing file or a failed download.
 * The async variant just runs the same work on the thread pool. CaptureMetadata flattens nested
 * WPF bitmap metadata into query-path and value pairs.
 */
using CoreLibraries.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Galvitia.Service.Helper
{
    public class ImageUtils
    {
        /// <summary>
        /// Returns byte array from a given uri.
        /// </summary>
        /// <param name="uri"></param>
        public static byte[] GetByteFromUri(Uri uri, CancellationToken cancellationToken = default)
        {
            // A null URI or an already cancelled token returns null before any I/O.
            if (uri == null)
            {
                return null;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            byte[] bytes = null;

            if (uri.IsFile)
            {
                // A file URI whose file does not exist returns null.
                if (File.Exists(uri.LocalPath))
                {
                    byte[] buffer = new byte[4096];
                    int resultLength;
                    using (var ms = new MemoryStream())
                    {
                        using (var fs = new FileStream(uri.LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            while ((resultLength = fs.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // The token is checked after every 4 KiB read, and cancellation
                                // discards the partial data and returns null.
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    return null;
                                }

                                ms.Write(buffer, 0, resultLength);
                            }
                        }
                        bytes = ms.ToArray();
                    }
                }
            }
            else
            {
                using (var wc = new WebClient())
                {
                    // Revalidate lets a cached copy be used only after the server confirms it is
                    // current.
                    wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Revalidate);

                    // Register to cancel request
                    cancellationToken.Register(() => wc.CancelAsync());

                    // Any download failure, including a cancelled request, yields null instead of
                    // an exception.
                    try
                    {
                        bytes = wc.DownloadData(uri);
                    }
                    catch
                    {
                        bytes = null;
                    }
                }
            }
            return bytes;
        }


        /// <summary>
        /// Returns byte array from a given uri.
        /// </summary>
        /// <param name="uri"></param>
        public static Task<byte[]> GetByteFromUriAsync(Uri uri, CancellationToken cancellationToken = default)
        {
            // Runs the blocking download or file read on the thread pool.
            return Task.Run(() => GetByteFromUri(uri, cancellationToken));
        }

        /// <summary>
        /// Each entry's key is the parent query plus the item name; when a value is itself
        /// BitmapMetadata, its children follow directly after its own entry, with their keys built
        /// on the parent's.
        /// </summary>
        private static List<KeyValuePair<string, object>> CaptureMetadata(System.Windows.Media.ImageMetadata imageMetadata, string query)
        {
            List<KeyValuePair<string, object>> results = new List<KeyValuePair<string, object>>();
            BitmapMetadata bitmapMetadata = imageMetadata as BitmapMetadata;
            if (bitmapMetadata != null)
            {
                foreach (string item in bitmapMetadata)
                {
                    string newQuery = query + item;
                    object dataValue = bitmapMetadata.GetQuery(item);
                    var kvp = new KeyValuePair<string, object>(newQuery, dataValue);
                    results.Add(kvp);
                    BitmapMetadata bMetadata = dataValue as BitmapMetadata;
                    if (bMetadata != null)
                    {
                        var subNames = CaptureMetadata(bMetadata, newQuery);
                        if (subNames.Count > 0)
                        {
                            results.AddRange(subNames);
                        }
                    }
                }
            }
            return results;
        }
    }
}
