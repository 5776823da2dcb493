using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using WhiteboardBase;

namespace GarlaNix
{
    /// <summary>
    /// SignalR client of the internal Pod server (<see cref="PodHub"/>), connected as a console.
    /// </summary>
    public class PodInternalClient : IDisposable
    {
        private HubConnection connection;
        private IHubProxy proxy;

        public bool IsStarted => connection?.State == ConnectionState.Connected;

        /// <summary>
        /// Connects to the hub at the given base url; returns false when the connection fails.
        /// </summary>
        public async Task<bool> TryStartAsync(string baseUrl)
        {
            try
            {
                Dispose();
                connection = new HubConnection(baseUrl);
                connection.Headers.Add("UserUniqueId", UHWIDEngine.UID);
                connection.Headers.Add("Subscription", SubscriptionType.Console.ToString());
                proxy = connection.CreateHubProxy(nameof(PodHub));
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
        /// Invokes a hub method; returns the default value when the call fails.
        /// </summary>
        public async Task<T> TryInvokeAsync<T>(string method, params object[] args)
        {
            try
            {
                return await proxy.Invoke<T>(method, args);
            }
            catch (Exception ex)
            {
                ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                return default;
            }
        }

        public Task TryStopAsync()
        {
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
