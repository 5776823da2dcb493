namespace Galvitia.Service.Enumeration
{
    /// <summary>
    /// AirServer's AirPlay "authMode" registry value: no check, or a random code shown on screen. None is 0;
    /// the code's number is a placeholder to check against an AirServer installation.
    /// </summary>
    public enum AirServerAuthModeEnum
    {
        None = 0,
        RandomNumer = 1
    }
}
