using System;
using System.Threading;
using System.Threading.Tasks;
using H.Formatters;
using H.Pipes;
using H.Pipes.Args;
using Microsoft.Win32;
using Newtonsoft.Json;
using Galvitia.Core;
using Galvitia.Service.Data;
using static Galvitia.Core.ConstantData;
using static Galvitia.Service.Helper.Interop;
using System.Windows;

namespace Galvitia.Service
{
    /// <summary>
    /// Client for the local worker's "PmcWorker" pipe. The connection starts in the constructor
    /// without waiting and is re-established on demand before each send.
    /// </summary>
    public class PipeWorkerService : IDisposable
    {
        private static readonly Lazy<PipeWorkerService> defaultInstance = new Lazy<PipeWorkerService>(() => new PipeWorkerService());
        private readonly CancellationTokenSource liveCTS;
        private readonly CancellationToken liveToken;
        private readonly PipeClient<PipeKeyMessage> pipeClient;
        private readonly SynchronizationContext context;

        public static PipeWorkerService Default => defaultInstance.Value;
        public PipeWorkerService()
        {
            context = SynchronizationContext.Current;
            liveCTS = new CancellationTokenSource();
            liveToken = liveCTS.Token;

            pipeClient = new PipeClient<PipeKeyMessage>("PmcWorker", ".", TimeSpan.FromSeconds(5), new NewtonsoftJsonFormatter());
            pipeClient.ConnectAsync(liveToken);
        }

        /// <summary>
        /// Try to send pipe message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancel"></param>
        /// <returns>Receiver confirmed the message</returns>
        public async Task<bool> TrySendAsync(PipeKeyMessage message, CancellationToken cancel = default(CancellationToken))
        {
            var result = false;
            EventHandler<ConnectionMessageEventArgs<PipeKeyMessage>> messageReceived = null;

            try
            {
                // Continuations run asynchronously so completing from the pipe's receive handler
                // does not run the awaiting code inline on that thread.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(liveToken, cancel))
                {
                    // The three-second limit covers connecting, writing and waiting for the echo
                    // together.
                    linkedCts.CancelAfter(3000);

                    await WaitConnectionAsync(linkedCts.Token);

                    messageReceived = (s, e) =>
                    {
                        // A reply counts as confirmation only if it carries the same MessageId as
                        // the sent message.
                        if (e.Message.MessageId == message.MessageId)
                        {
                            tcs.TrySetResult(true);
                        }
                    };
                    // Timeout or cancellation resolves to false instead of throwing while awaiting
                    // the reply.
                    linkedCts.Token.Register(() => tcs.TrySetResult(false));

                    pipeClient.MessageReceived += messageReceived;

                    await pipeClient.WriteAsync(message, linkedCts.Token);
                    result = await tcs.Task;
                }
            }
            catch (Exception e)
            {
                // Connect or write failures, including cancellation during connection, are only
                // logged and give false.
                Logger.Debug($"PipeWorkerService - Key: {message.Key}, Error: {e.Message}");
            }
            finally
            {
                // The handler is always detached so earlier sends do not keep receiving replies.
                if (messageReceived != null)
                {
                    pipeClient.MessageReceived -= messageReceived;
                }
            }

            return result;
        }

        private async Task WaitConnectionAsync(CancellationToken cancel = default(CancellationToken))
        {
            // Waits in 10 ms steps while a connection attempt is running, otherwise starts a new
            // one, until connected or cancelled.
            while (!pipeClient.IsConnected)
            {
                if (pipeClient.IsConnecting)
                    await Task.Delay(10, cancel);
                else
                    await pipeClient.ConnectAsync(cancel);
            }
        }

        public void Dispose()
        {
            // Disposal is started but not awaited, and the live token is never cancelled here.
            pipeClient?.DisposeAsync();
        }


    }
}
