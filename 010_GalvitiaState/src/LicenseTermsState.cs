/*
 * Holds license terms. Serial, key, the trial and exceeding flags and the expiration can be
 * changed in place, while product, allowed version, status and vendor are fixed at construction.
 * With returns a copy with chosen fields replaced, and GenerateEmptyLicense supplies a placeholder
 * with no serial or key and an Invalid status.
 */
using System;
using Galvitia.State.Enum;

namespace Galvitia.State
{
    public class LicenseTermsState
    {
        public string Serial { get; set; }
        public string Key { get; set; }
        public bool IsTrial { get; set; }
        public bool IsExceeding { get; set; }
        public DateTime ExpirationDateTime { get; set; }

        public string InstalledProduct { get; }
        public Version AllowedVersion { get; }
        public LicenseStatus Status { get; }
        public string Vendor { get; }

        public LicenseTermsState(
            string serial,
            string key,
            bool isTrial,
            bool isExceeding,
            DateTime expirationDateTime,
            string installedProduct,
            Version allowedVersion,
            LicenseStatus status,
            string vendor)
        {
            Serial = serial;
            Key = key;
            IsTrial = isTrial;
            IsExceeding = isExceeding;
            ExpirationDateTime = expirationDateTime;
            InstalledProduct = installedProduct;
            AllowedVersion = allowedVersion;
            Status = status;
            Vendor = vendor;
        }

        public LicenseTermsState With(
            string serial = null,
            string key = null,
            bool? isTrial = null,
            bool? isExceeding = null,
            DateTime? expirationDateTime = null,
            string installedProduct = null,
            Version allowedVersion = null,
            LicenseStatus? status = null,
            string vendor = null)
        {
            // Null arguments keep the current values. The non-nullable fields take nullable
            // parameters so that false, DateTime.MinValue or any status can still be passed
            // explicitly.
            return new LicenseTermsState(
                serial ?? Serial,
                key ?? Key,
                isTrial ?? IsTrial,
                isExceeding ?? IsExceeding,
                expirationDateTime ?? ExpirationDateTime,
                installedProduct ?? InstalledProduct,
                allowedVersion ?? AllowedVersion,
                status ?? Status,
                vendor ?? Vendor);
        }

        public static LicenseTermsState GenerateEmptyLicense()
        {
            // Placeholder terms: empty strings, a DateTime.MinValue expiry and Invalid status. The
            // allowed version has int.MaxValue as its major part, so any Version with a lower
            // major part compares below it. The vendor is a fixed string.
            return new LicenseTermsState(
                "",
                "",
                false,
                false,
                DateTime.MinValue,
                "",
                new Version(int.MaxValue, 0, 0, 0),
                LicenseStatus.Invalid,
                "velvevo");
        }
    }
}
