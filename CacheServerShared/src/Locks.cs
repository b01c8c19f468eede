using System;
using System.Threading;

namespace CacheServerShared
{
    /// <summary>
    /// Holds a read lock for the length of a using block.
    /// </summary>
    public sealed class ReadLock : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;

        public ReadLock(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
            rwLock.EnterReadLock();
        }

        public void Dispose()
        {
            rwLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Holds a write lock for the length of a using block.
    /// </summary>
    public sealed class WriteLock : IDisposable
    {
        private readonly ReaderWriterLockSlim rwLock;

        public WriteLock(ReaderWriterLockSlim rwLock)
        {
            this.rwLock = rwLock;
            rwLock.EnterWriteLock();
        }

        public void Dispose()
        {
            rwLock.ExitWriteLock();
        }
    }
}
