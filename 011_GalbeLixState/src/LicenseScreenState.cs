/*
 * Holds the license terms, license number and the loading, ask-license and key-validity flags;
 * only LicenseData also has a public setter, the rest are fixed at construction.
 */
using Galvitia.State;

namespace GalbeLix.State
{
    public class LicenseScreenState
    {
        public LicenseTermsState LicenseData { get; set; }

        public string LicenseNumber { get; }

        public bool IsLoading { get; }

        public bool AskLicense { get; }

        public bool KeyIsValid { get; }

        public LicenseScreenState(LicenseTermsState licenseData, string licenseNumber, bool isLoading, bool askLicense, bool keyIsValid)
        {
            LicenseData = licenseData;
            LicenseNumber = licenseNumber;
            IsLoading = isLoading;
            AskLicense = askLicense;
            KeyIsValid = keyIsValid;
        }

        /// <summary>
        /// A null argument keeps the current value, so With cannot clear LicenseData or
        /// LicenseNumber to null; With(isLoading: false) copies everything else and changes only
        /// IsLoading.
        /// </summary>
        public LicenseScreenState With(LicenseTermsState licenseData = null, string licenseNumber = null, bool? isLoading = null, bool? askLicense = null, bool? keyIsValid = null)
        {
            return new LicenseScreenState(
                licenseData ?? LicenseData,
                licenseNumber ?? LicenseNumber,
                isLoading ?? IsLoading,
                askLicense ?? AskLicense,
                keyIsValid ?? KeyIsValid);
        }
    }
}
