/*
 * License check sources; Configuration is another name for CurrentVersion (value 0).
 */
namespace GalbeLix.State.Enum
{
    public enum LicenseCheckSourceEnum
    {
        CurrentVersion, NewVersion, ConfigurationFile,
        Configuration = CurrentVersion
    }
}
