/*
 * Wraps a ReaderWriterLockSlim read or write lock in a disposable token. Read or Write enters the
 * lock while the token is built, and disposing the token exits it, so a using block pairs each
 * enter with one exit.
 */
using System;
using System.Threading;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Allows read and write locks of a reader writer lock to be taken in a using block
    /// and released when the returned token is disposed.
    /// </summary>
    public static class ReaderWriterLockSlimExtensions
    {
        private sealed class ReadLockToken : IDisposable
        {
            private ReaderWriterLockSlim _sync;
            public ReadLockToken(ReaderWriterLockSlim sync)
            {
                _sync = sync;
                // Blocks until the read lock is held; ReaderWriterLockSlim requires the token to
                // be disposed on the same thread.
                sync.EnterReadLock();
            }

            /// <summary>
            /// Clearing _sync makes a second Dispose do nothing instead of exiting the lock again.
            /// </summary>
            public void Dispose()
            {
                if (_sync != null)
                {
                    _sync.ExitReadLock();
                    _sync = null;
                }
            }
        }

        private sealed class WriteLockToken : IDisposable
        {
            private ReaderWriterLockSlim _sync;
            public WriteLockToken(ReaderWriterLockSlim sync)
            {
                _sync = sync;
                sync.EnterWriteLock();
            }

            public void Dispose()
            {
                if (_sync != null)
                {
                    _sync.ExitWriteLock();
                    _sync = null;
                }
            }
        }

        public static IDisposable Read(this ReaderWriterLockSlim sync)
        {
            return new ReadLockToken(sync);
        }

        public static IDisposable Write(this ReaderWriterLockSlim sync)
        {
            return new WriteLockToken(sync);
        }
    }

}
