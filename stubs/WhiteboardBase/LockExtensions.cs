// Stand-in for the whiteboard host SDK: ReaderWriterLockSlim locks released at the end of a using block.
using System;
using System.Threading;

namespace WhiteboardBase
{
    public static class LockExtensions
    {
        public static IDisposable ObtainReadLock(this ReaderWriterLockSlim locker)
        {
            locker.EnterReadLock();
            return new Releaser(locker.ExitReadLock);
        }

        public static IDisposable ObtainUpgradeableReadLock(this ReaderWriterLockSlim locker)
        {
            locker.EnterUpgradeableReadLock();
            return new Releaser(locker.ExitUpgradeableReadLock);
        }

        public static IDisposable ObtainWriteLock(this ReaderWriterLockSlim locker)
        {
            locker.EnterWriteLock();
            return new Releaser(locker.ExitWriteLock);
        }

        private sealed class Releaser : IDisposable
        {
            private Action release;

            public Releaser(Action release)
            {
                this.release = release;
            }

            public void Dispose()
            {
                release?.Invoke();
                release = null;
            }
        }
    }
}
