/*
 * Holds the product edition and the feature flags and label keys derived from it, shared through a
 * lazily created instance. The constructor calls SetVersion with an empty string so the blank
 * default applies, and SetVersion recomputes both feature flags on every call, so they stay in
 * step with Version.
 */
using Galvitia.Service.Helper;
using Galvitia.State.Enum;

namespace Galvitia.Service
{
    public class VersionPropertiesDefinition
    {
        private static VersionPropertiesDefinition _instance;
        public static VersionPropertiesDefinition Instance
        {
            get
            {
                // Created on first read; later reads return the same object.
                if (_instance == null)
                {
                    _instance = new VersionPropertiesDefinition();
                }
                return _instance;
            }

        }

        public VersionPropertiesDefinition()
        {
            SetVersion("");
            SetVendor("");
        }

        public void SetVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank or null input maps to this default before parsing.
                value = "enterprise";
            }

            // This TryParse overload is case-sensitive and also accepts numeric strings, so "2"
            // yields that underlying value.
            if (System.Enum.TryParse(value, out ProductVersionType result))
            {
                Version = result;
            }
            else
            {
                // Any value that does not parse falls back to Galvitia, which turns on both
                // features below.
                Version = ProductVersionType.Galvitia;
            }

            // Only Galvitia and Teamworks turn these flags on.
            HasOnlineCalendar = Version == ProductVersionType.Galvitia || Version == ProductVersionType.Teamworks;
            HasDigitalSignage = Version == ProductVersionType.Galvitia || Version == ProductVersionType.Teamworks;
        }

        public void SetVendor(string value)
        {
            Vendor = "veldedor_teamworks";
        }

        public ProductVersionType Version { get; private set; }

        public string Vendor { get; private set; }

        public bool HasOnlineCalendar { get; private set; }

        public bool HasDigitalSignage { get; private set; }

        public string ReservationInstantString
        {
            get
            {
                // Evaluated on each read, so a later SetVersion changes the key; Koperator gets
                // the lesson wording.
                return LocalizationHelper.GetLocalization(Version == ProductVersionType.Koperator ? "ReservationInstantLesson" : "ReservationInstantBooking");
            }
        }
        public string InstantMeetingString
        {
            get
            {
                return LocalizationHelper.GetLocalization(Version == ProductVersionType.Koperator ? "InstantMeetingLesson" : "InstantMeeting");
            }
        }

    }
}
