// Stand-in for the Jabra SDK (JabraSDK): the service factory contract AlviTec's JabraWrapper calls.
namespace JabraSDK
{
    public interface IServiceFactory
    {
        bool DetectNonJabraDevice { get; set; }

        void SetClientId(string clientId);

        IDeviceService CreateDeviceService();
    }
}
