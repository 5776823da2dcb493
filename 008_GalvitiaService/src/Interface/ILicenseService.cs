/*
 * License handling. It reads, writes and deletes a local license file, checks a serial and
 * installed product online with separate success and error callbacks, validates license terms and
 * tests whether a version is allowed.
 */
using Galvitia.State;
using System;

namespace Galvitia.Service.Interface
{
    public interface ILicenseService
    {
        LicenseTermsState ReadLicenseFile();
        void WriteLicenseFile(LicenseTermsState license);
        void DeleteLicenseFile();
        void OnlineCheckLicenseIntegrity(string serial, string installedProduct, Action<LicenseTermsState> thenWithLicense, Action<Exception> thenWithError);
        LicenseTermsState ValidateLicense(LicenseTermsState license);
        bool IsAllowedVersion(Version allowedVersion);
    }
}
