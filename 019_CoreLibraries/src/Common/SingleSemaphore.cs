/*
 * A semaphore that one holder can own at a time, with a release that tolerates being called while
 * free and a non-blocking acquire.
 */
using System;
using System.Threading;
using CoreLibraries.Extensions;

namespace CoreLibraries.Common
{
    public class SingleSemaphore : SemaphoreSlim
    {
        public SingleSemaphore() : base(1, 1)
        {
        }

        public void TryRelease()
        {
            try
            {
                // Releasing only when taken avoids SemaphoreFullException; other errors, such as
                // after Dispose, are swallowed.
                if (!IsAvailable)
                    Release();
            }
            catch
            {
            }
        }

        public bool WaitIfAvailable()
        {
            if (!IsAvailable)
                return false;
            return Wait(TimeSpan.Zero);
        }

        public bool IsAvailable
        {
            get
            {
                return CurrentCount > 0;
            }
        }
    }
}
