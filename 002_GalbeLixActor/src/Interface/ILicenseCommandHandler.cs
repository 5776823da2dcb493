/*
 * Declares commands to add a license number and to save license, product version and vendor to the
 * configuration file.
 */
using GalbeLix.State;
using GalbeLix.State.Enum;

namespace GalbeLix.Actor.Interface
{
    public interface ILicenseCommandHandler
    {
        void AddLicenseNumber(string licenseNuber);
        void SaveToConfigurationFile(string license, string productVersion, string productVendor);
    }
}
