// Stand-in for ObservableCollections' ObservableList<T> and IReadOnlyObservableList<T>, as far as they are called.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObservableCollections
{
    public interface IReadOnlyObservableList<T> : IReadOnlyList<T>
    {
    }

    public partial class ObservableList<T> : IReadOnlyObservableList<T>
    {
        private readonly List<T> _list = new();
        private readonly object _syncRoot = new();

        public int Count
        {
            get { lock (_syncRoot) return _list.Count; }
        }

        public T this[int index]
        {
            get { lock (_syncRoot) return _list[index]; }
        }

        public void Add(T item)
        {
            lock (_syncRoot) _list.Add(item);
        }

        public bool Remove(T item)
        {
            lock (_syncRoot) return _list.Remove(item);
        }

        public void Clear()
        {
            lock (_syncRoot) _list.Clear();
        }

        public void Sort(IComparer<T> comparer)
        {
            lock (_syncRoot) _list.Sort(comparer);
        }

        public void ForEach(Action<T> action)
        {
            lock (_syncRoot)
            {
                foreach (var item in _list)
                {
                    action(item);
                }
            }
        }

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
