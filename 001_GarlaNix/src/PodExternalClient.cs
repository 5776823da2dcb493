using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using WhiteboardBase;

namespace GarlaNix
{
    /// <summary>
    /// Client of the external Pod server: exchanges <see cref="HubRequest"/> and
    /// <see cref="HubResponse"/> messages with the devices connected there.
    /// </summary>
    public class PodExternalClient : IDisposable
    {
        private HubConnection connection;
        private IHubProxy proxy;

        public event ParamEventHandler<(HubRequest, PodDevice)> OnHubRequest;
        public event ParamEventHandler<(HubResponse, PodDevice)> OnHubResponse;

        public bool IsStarted => connection?.State == ConnectionState.Connected;

        public async Task<bool> TryStartAsync(string baseUrl)
        {
            try
            {
                // Any earlier connection is disposed first, so calling this again replaces the
                // connection and proxy rather than leaving the old ones open.
                Dispose();
                connection = new HubConnection(baseUrl);
                connection.Headers.Add("UserUniqueId", UHWIDEngine.UID);
                connection.Headers.Add("Subscription", SubscriptionType.Console.ToString());
                proxy = connection.CreateHubProxy(PodExternalServer.HubName);
                // The handler names come from nameof, so renaming either event changes the hub
                // method name this client listens for.
                proxy.On<HubRequest, PodDevice>(nameof(OnHubRequest), (request, device) =>
                    OnHubRequest?.Invoke(this, new ParamEventArgs<(HubRequest, PodDevice)>((request, device))));
                proxy.On<HubResponse, PodDevice>(nameof(OnHubResponse), (response, device) =>
                    OnHubResponse?.Invoke(this, new ParamEventArgs<(HubResponse, PodDevice)>((response, device))));
                await connection.Start();
                return true;
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// proxy is null before a successful start and after a stop, so calling this then throws.
        /// </summary>
        public Task SendRequestAsync(HubRequest request)
        {
            return proxy.Invoke(PodExternalServer.SendRequestMethod, request);
        }

        public Task TryStopAsync()
        {
            // Disposal is synchronous, so the returned task is always already completed.
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            connection?.Dispose();
            connection = null;
            proxy = null;
        }
    }
}
