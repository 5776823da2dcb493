using System;
using System.Threading;

namespace CoreLibraries.Extensions
{
    public static class CancellationTokenSourceExtensions
    {
        /// <summary>
        /// Also returns true when the source was already cancelled or disposed. Returns false only
        /// when something throws, e.g. a registered callback throws or the source is null.
        /// </summary>
        public static bool TryCancel(this CancellationTokenSource cts)
        {
            try
            {
                if (!cts.IsCancellationRequested)
                {
                    cts.Cancel();
                }
                return true;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
