/*
 * Stores, reads and refreshes a software license for this machine, using a local encrypted file
 * and a remote licensing server. Local files hold JSON that is encrypted with the machine
 * identifier `UHWIDEngine.UID`. A file at the older location takes precedence when reading, and it
 * is deleted once a new file has been written. The online operations first post a seat activation
 * and then, for integrity checks, a license check. Each call runs on its own thread and reports
 * back through success or error callbacks. Every license produced, whether from disk or from the
 * server, passes through ValidateLicense before it is returned.
 */
using System;
using System.IO;
using Galvitia.Core;
using Galvitia.Service.Helper;
using Newtonsoft.Json;
using Galvitia.Service.Interface;
using Galvitia.State;
using System.Net;
using System.Threading;
using System.Net.Http;
using Galvitia.State.License;
using System.Net.Http.Formatting;
using System.Reflection;
using Galvitia.Service.Helper.Serialization;
using Galvitia.Service.Helper.Handler;
using Galvitia.State.Enum;

namespace Galvitia.Service
{
    public class LicenseService : ILicenseService
    {
        private readonly Version _programVersion;
        private readonly string _licenseFilePath;
        private readonly string _oldLicenseFilePath;
        private readonly string _serverUrl = "";
        /// <summary>
        /// Encrypts every file written by WriteLicenseFile and decrypts both files read, keyed by
        /// the machine identifier.
        /// </summary>
        private readonly ICryptographicService _cryptographicService = new CryptographicService();

        /// <summary>
        /// Used only for server responses: dates are read as ISO text and converted to local time.
        /// Local license files use the default JsonConvert settings.
        /// </summary>
        readonly JsonSerializerSettings DefaultSerializerSettings = new JsonSerializerSettings()
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            ContractResolver = new AllFieldsContractResolver(),
        };

        public LicenseService(string licensePartialPath)
        {
            // The new license lives under the machine-wide application data folder, inside the
            // caller-supplied subfolder.
            _licenseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), licensePartialPath, "License.lic");
            _serverUrl = "https://api.licensing.example/rest/V1/oem/";
            // A `licenseserver.url` file beside the executing assembly, if present, overrides the
            // default server address; its text is trimmed and used as the prefix for every method
            // path.
            if (File.Exists(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "licenseserver.url")))
            {
                _serverUrl = File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "licenseserver.url")).Trim();
            }

            _programVersion = Assembly.GetEntryAssembly().GetName().Version;

            _oldLicenseFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SMARTTeamWorks", "License.lic");
            // The older path is checked only once, here. If the file is missing at construction,
            // the path becomes empty and later reads or deletes of the old file are skipped.
            if (!File.Exists(_oldLicenseFilePath))
            {
                _oldLicenseFilePath = string.Empty;
            }
        }

        public LicenseTermsState ReadLicenseFile()
        {
            try
            {
                // The older file wins whenever it yields a license; the new file is read only when
                // the old one is absent, empty or deserializes to null.
                LicenseTermsState license = ReadOldLicenseFile();
                if (license == null && File.Exists(_licenseFilePath))
                {

                    string contentLicenseFile = File.ReadAllText(_licenseFilePath);
                    if (!string.IsNullOrWhiteSpace(contentLicenseFile))
                    {
                        // Decryption uses this machine's identifier, so a file copied from another
                        // machine fails here, and the catch below turns the failure into a null
                        // result.
                        var deserializeObject = JsonConvert.DeserializeObject<LicenseTermsState>(_cryptographicService.Decrypt(contentLicenseFile, UHWIDEngine.UID));
                        if (deserializeObject == null)
                        {
                            return null;
                        }
                        license = ValidateLicense(deserializeObject);
                    }
                }

                return license;
            }
            catch (Exception ex)
            {
                // Any failure in either file (I/O, decryption, JSON) is logged and reported as
                // null rather than thrown.
                Logger.Error(ex, "ReadLicenseFile");
            }

            return null;
        }

        public void DeleteLicenseFile()
        {
            File.Delete(_licenseFilePath);
        }

        public LicenseTermsState ReadOldLicenseFile()
        {
            // This method has no catch of its own; exceptions reach the caller, and
            // ReadLicenseFile absorbs them.
            if (!string.IsNullOrWhiteSpace(_oldLicenseFilePath) && File.Exists(_oldLicenseFilePath))
            {
                string contentLicenseFile = File.ReadAllText(_oldLicenseFilePath);
                if (!string.IsNullOrWhiteSpace(contentLicenseFile))
                {
                    var deserializeObject = JsonConvert.DeserializeObject<LicenseTermsState>(_cryptographicService.Decrypt(contentLicenseFile, UHWIDEngine.UID));
                    if (deserializeObject == null)
                    {
                        return null;
                    }
                    return ValidateLicense(deserializeObject);
                }
            }

            return null;
        }

        public void DeleteOldLicenseFile()
        {
            if (!string.IsNullOrWhiteSpace(_oldLicenseFilePath) && File.Exists(_oldLicenseFilePath))
            {
                File.Delete(_oldLicenseFilePath);
            }
        }

        public void WriteLicenseFile(LicenseTermsState license)
        {
            try
            {
                // The default serializer settings are used here, matching the deserialization in
                // ReadLicenseFile and ReadOldLicenseFile.
                string licenseJson = JsonConvert.SerializeObject(license, Formatting.Indented);
                string contentLicenseJson = _cryptographicService.Encrypt(licenseJson, UHWIDEngine.UID);
                Directory.CreateDirectory(Path.GetDirectoryName(_licenseFilePath));

                File.WriteAllText(_licenseFilePath, contentLicenseJson);
                // Grants full control to the given security identifier so the file in the shared
                // folder can be rewritten later.
                PermissionHelper.AddRightToFile(_licenseFilePath, "S-1-5-32-545", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);

                // The old file is removed only after the new one has been written. If any earlier
                // step throws, the old file survives and keeps taking precedence on the next read.
                DeleteOldLicenseFile();
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers cannot tell whether the write
                // succeeded.
                Logger.Error(ex, ex.Message);
            }
        }

        public void CallLicenseServiceAsync<T>(
        string method, T workload,
        Action<LicenseTermsState> thenWithLicense,
        Action<Exception> thenWithError)
        {
            // A dedicated thread blocks on the request so the caller returns immediately. Both
            // callbacks run off the caller's thread, and the caller must marshal them if needed.
            Thread thread = new Thread(() =>
            {
                using (LicenseDelegatingHandler handler = new LicenseDelegatingHandler())
                {
                    using (var client = HttpClientFactory.Create(handler))
                    {
                        var update = _serverUrl + method;
                        var data = JsonConvert.SerializeObject(workload);
                        // The workload is posted as JSON to the server address plus the method
                        // path, for example `license/check`.
                        var registerResponse = client.PostAsJsonAsync(update, workload).ContinueWith(
                            async (hmr) =>
                            {
                                // Transport failures arrive as an aggregate exception. A wrapped
                                // WebException is logged only as a warning, but every failure is
                                // passed to thenWithError.
                                if (hmr.Exception != null)
                                {
                                    if (hmr.Exception.InnerException is WebException)
                                        Logger.Warn($"CallLicenseService.hmr.Exception: {hmr.Exception.Message}");
                                    else
                                        Logger.Error(hmr.Exception, "CallLicenseService.hmr.Exception");
                                    thenWithError(hmr.Exception);
                                }
                                else
                                {
                                    try
                                    {
                                        var result = await hmr.Result.Content?.ReadAsStringAsync();

                                        if (hmr.Result.StatusCode == HttpStatusCode.OK)
                                        {
                                            // The response is mapped field by field onto an empty
                                            // license. A missing Allowed_Version maps to the
                                            // int.MaxValue major version, so it does not limit
                                            // anything.
                                            var x = JsonConvert.DeserializeObject<LicenseResponse>(result, DefaultSerializerSettings);
                                            LicenseTermsState license = LicenseTermsState.GenerateEmptyLicense().With(serial: x?.License_Key?.UUID);

                                            license = license.With(vendor: x?.License_Key?.Vendor_Name);
                                            license = license.With(isExceeding: x.Exceeding);

                                            license = license.With(key: x?.License_Key?.UUID);
                                            license = license.With(isTrial: x?.License_Key?.Trial);
                                            license = license.With(allowedVersion: ParseVersion(x?.License_Key?.Allowed_Version, new Version(int.MaxValue, 0, 0, 0)));

                                            license = license.With(installedProduct: x?.Installed_product);

                                            license = license.With(status: x.Active ? LicenseStatus.Activated : LicenseStatus.NotFound);

                                            // An exceeding license takes its expiry from the
                                            // exceeding date instead of the key's own expiration
                                            // date.
                                            var expirationDateTime = license.IsExceeding ? x.ExceedingExpirationDate : x.License_Key.Expiration_Date;

                                            license = license.With(expirationDateTime: expirationDateTime);
                                            // An inactive response clears serial and key.
                                            // ValidateLicense then sets NotFound because the key
                                            // is empty, unless the expiry check returns Expired.
                                            if (!x.Active)
                                            {
                                                license = license.With(serial: "");
                                                license = license.With(key: "");
                                            }

                                            license = ValidateLicense(license);

                                            thenWithLicense(license);
                                        }
                                        else
                                        {
                                            // For a non-OK status, a JSON error body is tried
                                            // first; an unparseable body is ignored.
                                            string msg = null;
                                            string code = null;
                                            try
                                            {
                                                var error = JsonConvert.DeserializeObject<ErrorResponse>(result, DefaultSerializerSettings);
                                                msg = error?.Message;
                                                code = error?.Code;
                                            }
                                            catch { }

                                            if (!string.IsNullOrWhiteSpace(msg))
                                            {
                                                var ex = new Exception(msg);
                                                Logger.Error(ex, "CallLicenseService.Response");
                                                thenWithError(ex);
                                            }
                                            else
                                            {
                                                // The fallback message uses the status name and
                                                // reason phrase. For example, a 404 with no error
                                                // body becomes "NotFound: Not Found".
                                                var ex = new Exception($"{code ?? hmr.Result.StatusCode.ToString()}: {msg ?? hmr.Result.ReasonPhrase}");
                                                Logger.Error(ex, "CallLicenseService.Response");
                                                thenWithError(ex);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error(e, "CallLicenseService.Catch");
                                        thenWithError(e);
                                    }
                                }
                            });

                        // The request gets 25 seconds. After that the error callback receives a
                        // nested exception whose innermost part is a WebException, so the timeout
                        // looks like a connectivity failure.
                        if (!registerResponse.Wait(25000))
                        {
                            var error = new Exception("Timeout", new Exception("Timeout", new WebException("Timeout", WebExceptionStatus.NameResolutionFailure)));
                            Logger.Error(error, "CallLicenseService.Timeout");
                            thenWithError(error);
                        }
                    }
                }
            });

            thread.Start();
        }

        public void OnlineCheckLicenseIntegrity(string serial, string installedProduct, Action<LicenseTermsState> thenWithLicense, Action<Exception> thenWithError)
        {
            if (string.IsNullOrEmpty(serial))
            {
                thenWithError(new Exception("Empty serial number"));
                return;
            }

            // The integrity check first registers a seat. Only after that succeeds does it post
            // the check request, whose result goes to thenWithLicense; the registration result
            // itself is discarded. A registration failure goes straight to thenWithError.
            OnlineRegisterLicense(serial, installedProduct, (license) =>
            {
                CallLicenseServiceAsync("license/check", new CheckRequest(serial, UHWIDEngine.UID), thenWithLicense, thenWithError);
            }, thenWithError);
        }

        public void OnlineRegisterLicense(string serial, string installedProduct, Action<LicenseTermsState> thenWithLicense, Action<Exception> thenWithError)
        {
            if (string.IsNullOrEmpty(serial))
            {
                thenWithError(new Exception("Empty serial number"));
                return;
            }

            // The serial is placed in the URL path, while the body carries the machine identifier,
            // computer name, LAN description, product and program version.
            CallLicenseServiceAsync("license/" + serial + "/seat", new ActivationRequest(UHWIDEngine.UID, ComputerHelper.ExtractComputerName(), ComputerHelper.ExtractComputerLanDescription(), installedProduct, _programVersion.ToString(), true), thenWithLicense, thenWithError);
        }

        public LicenseTermsState ValidateLicense(LicenseTermsState license)
        {
            // The checks run in order and later ones override earlier ones. For example, an empty
            // key gives NotFound, but an expired date then replaces that status with Expired.
            if (!IsAllowedVersion(license.AllowedVersion))
            {
                license = license.With(status: LicenseStatus.NotFound);
            }
            license = string.IsNullOrEmpty(license.Key) ? license.With(status: LicenseStatus.NotFound) : license;
            // A minimum expiration date means no expiry, so the license is returned with its
            // status unchanged.
            if (license.ExpirationDateTime > DateTime.MinValue)
            {
                try
                {
                    // The comparison is against today's midnight, so a license expiring at any
                    // time today is still valid and one dated yesterday is Expired.
                    if ((license.ExpirationDateTime - DateTimeOffset.Now.Date).TotalDays < 0)
                    {
                        return license.With(status: LicenseStatus.Expired);
                    }
                    else
                    {
                        return license;
                    }
                }
                catch (Exception)
                {
                    // If the date arithmetic throws, the license is treated as expired.
                    return license.With(status: LicenseStatus.Expired);
                }

            }
            else
            {
                return license;
            }
        }

        public Version ParseVersion(string version, Version fallback)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                return fallback;
            }
            try
            {
                // Wildcards become int.MaxValue. For example, "2.x" becomes 2.2147483647, and the
                // absent build and revision (-1) are clamped to 0, giving 2.2147483647.0.0.
                version = version.Replace("x", int.MaxValue.ToString());
                version = version.Replace("*", int.MaxValue.ToString());
                var v = new Version(version);
                v = new Version(v.Major > 0 ? v.Major : 0, v.Minor > 0 ? v.Minor : 0, v.Build > 0 ? v.Build : 0, v.Revision > 0 ? v.Revision : 0);
                return v;
            }
            catch (Exception)
            {
                // Text that cannot be parsed, such as "abc", returns the fallback instead of
                // throwing.
                return fallback;
            }
        }

        public bool IsAllowedVersion(Version allowedVersion)
        {
            // Returns true for any input, so the version check in ValidateLicense never changes
            // the status.
            return true;
        }
    }
}
