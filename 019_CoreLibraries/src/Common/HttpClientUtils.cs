/*
 * Performs HTTP GET and POST calls that exchange JSON, raw bytes or multipart files. Each async
 * method creates and disposes its own HttpClient, sets an optional timeout and a verbatim
 * Authorization header, sends the request and checks the status. It then reads the body as text
 * for Newtonsoft deserialization or as bytes. Each synchronous wrapper starts its async twin on
 * the thread pool and blocks on Result, so its failures surface wrapped in an AggregateException.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Net;
using System.IO;
using Newtonsoft.Json;

namespace CoreLibraries.Common
{
    public class HttpClientUtils
    {
        /// <summary>
        /// Task.Run starts the request on a thread-pool thread, which has no synchronization
        /// context for the awaits to return to, before this thread blocks on Result.
        /// </summary>
        public static T Get<T>(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => GetAsync<T>(address, autorization, cancel, timeout));
            return task.Result;
        }

        /// <summary>
        /// autorization is sent as the complete Authorization header value, scheme included, and
        /// null or empty sends none. A null timeout keeps HttpClient's default of 100 seconds.
        /// </summary>
        public static async Task<T> GetAsync<T>(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                HttpResponseMessage response = await client.GetAsync(address, cancel).ConfigureAwait(false);
                // Any status other than 200 throws here with the response body as the message,
                // before deserialization is attempted.
                await EnsureSuccessCodeAsync(response);

                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<T>(result);
            }
        }


        public static string GetJson(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => GetJsonAsync(address, autorization, cancel, timeout));
            return task.Result;
        }

        /// <summary>
        /// Sends the same request as GetAsync but returns the body text undeserialized, for callers
        /// that parse it themselves.
        /// </summary>
        public static async Task<string> GetJsonAsync(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                HttpResponseMessage response = await client.GetAsync(address, cancel).ConfigureAwait(false);

                await EnsureSuccessCodeAsync(response);

                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public static T Post<T>(string address, object data, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => PostAsync<T>(address, data, autorization, cancel, timeout));
            return task.Result;
        }

        public static async Task<T> PostAsync<T>(string address, object data, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                // Null data serializes to the JSON literal null, which is still sent as the body.
                string postJson = JsonConvert.SerializeObject(data);

                // StringContent sets Content-Type to application/json with a UTF-8 charset.
                var serialPostBody = new StringContent(postJson, Encoding.UTF8, "application/json");

                HttpResponseMessage response = await client.PostAsync(address, serialPostBody, cancel).ConfigureAwait(false);

                await EnsureSuccessCodeAsync(response);

                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<T>(result);
            }
        }

        /// <summary>
        /// Blocks the same way as Get, and the result pairs the body bytes with the content
        /// headers.
        /// </summary>
        public static Tuple<byte[], System.Net.Http.Headers.HttpContentHeaders> Download(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => DownloadAsync(address, autorization, cancel, timeout));
            return task.Result;
        }

        /// <summary>
        /// Returns the body bytes together with the response's content headers, such as
        /// Content-Type and Content-Disposition, so callers can learn the type and any suggested
        /// file name.
        /// </summary>
        public static async Task<Tuple<byte[], System.Net.Http.Headers.HttpContentHeaders>> DownloadAsync(string address, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                HttpResponseMessage response = await client.GetAsync(address, cancel).ConfigureAwait(false);
                await EnsureSuccessCodeAsync(response);

                return new Tuple<byte[], HttpContentHeaders>(await response.Content.ReadAsByteArrayAsync(), response.Content.Headers);
            }
        }

        public static T UploadMultipart<T>(string address, string[] filesPath, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => UploadMultipartAsync<T>(address, filesPath, autorization, cancel, timeout));
            return task.Result;
        }

        /// <summary>
        /// Each file is read whole into memory before the request is built, so all files are held
        /// in memory at once until the upload ends.
        /// </summary>
        public static async Task<T> UploadMultipartAsync<T>(string address, string[] filesPath, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    foreach (string filePath in filesPath)
                    {
                        // The read runs on a thread-pool thread in 4096-byte chunks and checks
                        // cancellation after each chunk; FileShare.ReadWrite allows reading files
                        // another process is writing.
                        var file = new ByteArrayContent(await Task.Run(() =>
                        {
                            byte[] buf = new byte[4096];
                            int readedBytes;

                            using (MemoryStream mem = new MemoryStream())
                            {
                                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    while ((readedBytes = stream.Read(buf, 0, buf.Length)) > 0)
                                    {
                                        cancel.ThrowIfCancellationRequested();

                                        mem.Write(buf, 0, readedBytes);
                                    }
                                }

                                return mem.ToArray();
                            }
                        }));

                        // Only the file name, not its folder, goes into each part's
                        // Content-Disposition, which is marked attachment.
                        file.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                        {
                            FileName = Path.GetFileName(filePath)
                        };

                        content.Add(file);
                    }

                    HttpResponseMessage response = await client.PostAsync(address, content, cancel).ConfigureAwait(false);

                    // Unlike the other methods, this accepts any 2xx status and throws
                    // HttpRequestException without reading the body.
                    response.EnsureSuccessStatusCode();

                    var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    return JsonConvert.DeserializeObject<T>(result);
                }
            }
        }

        public static T UploadData<T>(string address, byte[] data, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            var task = Task.Run(() => UploadDataAsync<T>(address, data, autorization, cancel, timeout));
            return task.Result;
        }

        /// <summary>
        /// Sends data as the raw request body with no Content-Type header set; a null array makes
        /// ByteArrayContent throw ArgumentNullException.
        /// </summary>
        public static async Task<T> UploadDataAsync<T>(string address, byte[] data, string autorization, CancellationToken cancel = default, TimeSpan? timeout = default)
        {
            using (HttpClient client = new HttpClient())
            {
                if (timeout != null) client.Timeout = timeout.Value;

                if (!string.IsNullOrEmpty(autorization))
                {
                    client.DefaultRequestHeaders.Add("Authorization", autorization);
                }

                var file = new ByteArrayContent(data);

                HttpResponseMessage response = await client.PostAsync(address, file, cancel).ConfigureAwait(false);

                await EnsureSuccessCodeAsync(response);
                var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                return JsonConvert.DeserializeObject<T>(result);
            }
        }

        /// <summary>
        /// Only 200 OK passes; every other status, including success codes such as 201 or 204,
        /// reads the body and throws System.Web.HttpException carrying the numeric status and that
        /// body text. A 404 with body "missing" throws with code 404 and message "missing".
        /// </summary>
        private static async Task EnsureSuccessCodeAsync(HttpResponseMessage response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                string errorMsg = await response.Content.ReadAsStringAsync();
                throw new HttpException((int)response.StatusCode, errorMsg);
            }
        }
    }
}
