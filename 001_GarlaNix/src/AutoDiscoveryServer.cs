/*
 * Runs a UDP responder on port 8035 that answers a datagram equal to the ASCII bytes of
 * "GetServiceUrl" with "UID,local IP", sent back to the sender. TryStartAsync cancels any earlier
 * responder and runs the receive loop on a background task. It returns true once the socket is
 * bound, and false if binding fails or the start is canceled. Stop and Dispose cancel the shared
 * token source, whose registration disposes the socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GarlaNix;
using WhiteboardBase;

namespace GarlaNix
{
	public class AutoDiscoveryServer : IDisposable
	{
		public const int AutoDiscoveryPort = 8035;
		bool isDisposed;
		CancellationTokenSource? startCTS;

		public async Task<bool> TryStartAsync(CancellationToken cancel = default)
		{
			if (isDisposed) return false;
			CancellationTokenRegistration stopStart = default;
			try
			{
				startCTS?.TryCancel();
				startCTS?.Dispose();
				startCTS = new();
				CancellationToken stoppingToken = startCTS.Token;
				// The caller's token can only abort the start, because this registration is
				// disposed before TryStartAsync returns. Canceling it later leaves the responder
				// running.
				stopStart = cancel.Register(() => startCTS?.TryCancel());

				TaskCompletionSource<bool> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
				_ = Task.Run(() =>
				{
					UdpClient udpServer = null!;
					try
					{
						IPEndPoint localEndPoint = new(IPAddress.Any, AutoDiscoveryPort);
						IPEndPoint remoteEndPoint = new(IPAddress.Any, 0);
						byte[] GetServiceUrl = Encoding.ASCII.GetBytes("GetServiceUrl");
						udpServer = new UdpClient(localEndPoint);

						// Disposing the socket is what unblocks the blocking Receive call.
						// Checking the token in the loop alone would never wake it.
						stoppingToken.Register(() =>
						{
							tcs.TrySetResult(false);
							udpServer?.Dispose();
							udpServer = null!;
						});

						tcs.TrySetResult(true);
						while (!stoppingToken.IsCancellationRequested)
						{
							try
							{
								byte[] recvBytes = udpServer.Receive(ref remoteEndPoint);
								if (recvBytes.SequenceEqual(GetServiceUrl))
								{
									string response = UHWIDEngine.UID + "," + NetworkUtils.GetLocalIp();
									byte[] sendBytes = Encoding.ASCII.GetBytes(response);
									udpServer.Send(sendBytes, sendBytes.Length, remoteEndPoint);
								}
							}
							catch (SocketException exc) when (!stoppingToken.IsCancellationRequested)
							{
								// A single failed exchange must not end the responder.
								ServiceLocator.Default.Resolve<ILogger>()?.Error(exc);
							}
						}
					}
					catch
					{
						tcs.TrySetResult(false);
						udpServer?.Dispose();
						udpServer = null!;
					}
				});

				// This awaits only the bind outcome, not the loop, which keeps running in the
				// background.
				return await tcs.Task.ConfigureAwait(false);
			}
			catch (Exception exc)
			{
				ServiceLocator.Default.Resolve<ILogger>()?.Error(exc);
			}
			finally
			{
                stopStart.Dispose();
			}

			return false;
		}
		public void Stop()
		{
			startCTS?.TryCancel();
			startCTS?.Dispose();
			startCTS = null;
		}
		public void Dispose()
		{
			// The flag is set before stopping so that any later TryStartAsync call returns false.
			isDisposed = true;
			Stop();
		}
	}
}
