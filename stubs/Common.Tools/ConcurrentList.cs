// Stand-in for the maker's Common.Tools helper library (no registry serves it): a thread-safe list.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Common.Tools
{
    /// <summary>
    /// A list whose members lock one object; enumeration walks a copy, so other threads may change it meanwhile.
    /// </summary>
    public class ConcurrentList<T> : IList<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly object _lock = new object();

        public T this[int index]
        {
            get { lock (_lock) { return _items[index]; } }
            set { lock (_lock) { _items[index] = value; } }
        }

        public int Count
        {
            get { lock (_lock) { return _items.Count; } }
        }

        public bool IsReadOnly => false;

        public void Add(T item)
        {
            lock (_lock) { _items.Add(item); }
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (_lock) { _items.AddRange(items); }
        }

        public int RemoveAll(Predicate<T> match)
        {
            lock (_lock) { return _items.RemoveAll(match); }
        }

        public void Clear()
        {
            lock (_lock) { _items.Clear(); }
        }

        public bool Contains(T item)
        {
            lock (_lock) { return _items.Contains(item); }
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_lock) { _items.CopyTo(array, arrayIndex); }
        }

        public int IndexOf(T item)
        {
            lock (_lock) { return _items.IndexOf(item); }
        }

        public void Insert(int index, T item)
        {
            lock (_lock) { _items.Insert(index, item); }
        }

        public bool Remove(T item)
        {
            lock (_lock) { return _items.Remove(item); }
        }

        public void RemoveAt(int index)
        {
            lock (_lock) { _items.RemoveAt(index); }
        }

        public IEnumerator<T> GetEnumerator()
        {
            List<T> copy;
            lock (_lock) { copy = new List<T>(_items); }
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
