// Stand-in for WinRT Windows.Networking.Connectivity: the internet connection profile. It answers from the
// framework's network availability: a profile with internet access while a network is up, none otherwise.
namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3,
    }

    public sealed class ConnectionProfile
    {
        public NetworkConnectivityLevel GetNetworkConnectivityLevel() => NetworkConnectivityLevel.InternetAccess;
    }

    public static class NetworkInformation
    {
        public static ConnectionProfile GetInternetConnectionProfile() =>
            global::System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
    }
}
