// Stand-in for the Jabra SDK (JabraSDK) service factory; the client id goes to no licence service here, and the device service has no hardware.
namespace JabraSDK
{
    public class ServiceFactory : IServiceFactory
    {
        public bool DetectNonJabraDevice { get; set; }

        public void SetClientId(string clientId)
        {
        }

        public IDeviceService CreateDeviceService()
        {
            return new DeviceService();
        }
    }
}
