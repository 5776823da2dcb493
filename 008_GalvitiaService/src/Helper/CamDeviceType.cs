using System;

namespace Galvitia.Service.Helper
{
    /// <summary>
    /// Camera Device Type
    /// </summary>
    public enum CamDeviceType
    {
        /// <summary>
        /// Default is 0, so an unset field reads as Default rather than a vendor.
        /// </summary>
        Default,
        /// <summary>
        /// Poly Camera Device
        /// </summary>
        Poly,
        /// <summary>
        /// Logitech Camera Device
        /// </summary>
        Logitech,
        /// <summary>
        /// Lenovo Camera Device
        /// </summary>
        Lenovo
    }
}
