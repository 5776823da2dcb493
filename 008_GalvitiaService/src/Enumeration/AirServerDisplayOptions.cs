namespace Galvitia.Service.Enumeration
{
    /// <summary>
    /// AirServer's display "windowFlags" registry value. The numbers AirServer reads are not in the tree:
    /// these two are distinct placeholders to check against an AirServer installation.
    /// </summary>
    public enum AirServerDisplayOptions
    {
        FullScreen = 1,
        BorderLess = 2
    }
}
