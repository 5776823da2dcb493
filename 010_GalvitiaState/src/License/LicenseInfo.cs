/*
 * Request and response shapes for a license service: activation, trial activation and
 * license-check requests, an error response, and the license and seat records a response carries.
 * Both activation requests build their RegistrationSeat inside the constructor from the same six
 * device values, so callers never create a seat themselves. Most members are get-only and can be
 * set only through constructors; LicenseData keeps public setters on all but two of its
 * properties. The lowercase and underscored member names are kept as they stand.
 */
using Galvitia.State.Enum;

namespace Galvitia.State.License
{
    /// <summary>
    /// Adds a type and a sku, which stay settable, to the seat that an ordinary activation request
    /// carries.
    /// </summary>
    public class TrialActivationRequest
    {
        public string type { get; set; }
        public string sku { get; set; }
        public RegistrationSeat seat { get; }

        public TrialActivationRequest(string type, string sku, 
            string deviceUUID, string deviceName, string deviceDescription, string installedProduct, string installedVersion, bool isActive)
        {
            this.type = type;
            this.sku = sku;
            this.seat = new RegistrationSeat(deviceUUID, deviceName, deviceDescription, installedProduct, installedVersion, isActive);
        }
    }

    public class ActivationRequest
    {
        public RegistrationSeat seat { get; }

        public ActivationRequest(string deviceUUID, string deviceName, string deviceDescription, string installedProduct, string installedVersion, bool isActive)
        {
            this.seat = new RegistrationSeat(deviceUUID, deviceName, deviceDescription, installedProduct, installedVersion, isActive);
        }
    }

    public class CheckRequest
    {
        public string license_uuid { get; }
        public string device_uuid { get; }

        /// <summary>
        /// The serial argument becomes license_uuid; nothing here checks either value.
        /// </summary>
        public CheckRequest(string serial, string deviceUUID)
        {
            this.license_uuid = serial;
            this.device_uuid = deviceUUID;
        }
    }

    /// <summary>
    /// Holds a code and a message; the constructor fixes both.
    /// </summary>
    public class ErrorResponse
    {
        public string Code { get; }
        public string Message { get; }

        public ErrorResponse(string code, string message)
        {
            this.Code = code;
            this.Message = message;
        }
    }

    public class LicenseData
    {
        public int ID { get; set; }
        public string UUID { get; set; }
        public int RalvirixOrderId { get; set; }
        public string Type { get; set; }
        public bool Trial { get; set; }
        public int Seats_Total { get; set; }
        public int Seats_Max { get; set; }
        public int MaxConcurrentUsers { get; set; }
        public System.DateTime Expiration_Date { get; set; }
        public bool Expired { get; set; }
        public System.DateTime CreatedAt { get; set; }
        public System.DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Unlike the rest of LicenseData, Allowed_Version and Vendor_Name have no setter, so only
        /// the constructor can give them a value.
        /// </summary>
        public string Allowed_Version { get; }
        public string Vendor_Name { get; }

        /// <summary>
        /// Copies each of its fourteen arguments into the matching property.
        /// </summary>
        public LicenseData(int iD, string uUID, int ralvirixOrderId, string type, bool trial,
            int seats_Total, int seats_Max, int maxConcurrentUsers, System.DateTime expiration_Date, bool expired,
            System.DateTime createdAt, System.DateTime updatedAt, string allowed_Version, string vendor_name)
        {
            ID = iD;
            UUID = uUID;
            RalvirixOrderId = ralvirixOrderId;
            Type = type;
            Trial = trial;
            Seats_Total = seats_Total;
            Seats_Max = seats_Max;
            MaxConcurrentUsers = maxConcurrentUsers;
            Expiration_Date = expiration_Date;
            Expired = expired;
            CreatedAt = createdAt;
            UpdatedAt = updatedAt;
            Allowed_Version = allowed_Version;
            Vendor_Name = vendor_name;
        }
    }

    public class LicenseResponse
    {
        public int ID { get; }
        public int License_ID { get; }
        public string Device_UUID { get; }
        public string Device_Name { get; }
        public string Installed_product { get; }
        public string Installed_Version { get; }
        public bool Active { get; }
        public bool Exceeding { get; }
        public System.DateTime ExceedingExpirationDate { get; }
        public LicenseData License_Key { get; }

        /// <summary>
        /// The parameter order differs from the property order: installed_product and
        /// installed_version come before device_Name. A positional caller that follows the property
        /// order would put the device name into Installed_product.
        /// </summary>
        public LicenseResponse(int iD, int license_ID, string device_UUID, string installed_product, string installed_version, string device_Name, bool active, 
            bool exceeding, System.DateTime exceedingExpirationDate, LicenseData license_Key)
        {
            this.ID = iD;
            this.License_ID = license_ID;
            this.Device_UUID = device_UUID;
            this.Device_Name = device_Name;
            this.Active = active;
            this.Installed_product = installed_product;
            this.Installed_Version = installed_version;
            this.Exceeding = exceeding;
            this.ExceedingExpirationDate = exceedingExpirationDate;
            this.License_Key = license_Key;
        }

    }

    /// <summary>
    /// The six device values sent with an activation request; each camelCase constructor argument
    /// lands in the matching snake_case property, and none can change afterwards.
    /// </summary>
    public class RegistrationSeat
    {
        public string device_uuid { get; }
        public string device_name { get; }
        public string device_description { get; }
        public string installed_product { get; }
        public string installed_version { get; }
        public bool active { get; }

        public RegistrationSeat(string deviceUUID, string deviceName, string deviceDescription, string installedProduct, string installedVersion, bool isActive)
        {
            device_uuid = deviceUUID;
            device_name = deviceName;
            device_description = deviceDescription;
            installed_product = installedProduct;
            installed_version = installedVersion;
            active = isActive;
        }
    }
}
