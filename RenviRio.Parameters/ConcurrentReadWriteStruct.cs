/*
 * Holds one struct value behind a reader-writer lock: readers get a copy of the value taken inside
 * the read-lock scope, and writers replace the whole value inside the write-lock scope.
 */
using System.Threading;

namespace RenviRio.Parameters
{
    public class ConcurrentReadWriteStruct<T>
        where T : struct
    {
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();
        private T _value;

        public ConcurrentReadWriteStruct() { }

        public ConcurrentReadWriteStruct(T value)
        {
            Set(value);
        }

        public T GetCopy()
        {
            using (_lock.Read())
            {
                return _value;
            }
        }

        public void Set(T value)
        {
            using (_lock.Write())
            {
                _value = value;
            }
        }
    }
}
