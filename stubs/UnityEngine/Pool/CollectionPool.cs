// Stand-in for UnityEngine.Pool: CollectionPool<TCollection,TItem> handing out cleared
// collections, returned through the disposable PooledObject.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public partial struct PooledObject<T> : IDisposable where T : class
    {
        private readonly T _value;
        private readonly Action<T> _release;
        internal PooledObject(T value, Action<T> release) { _value = value; _release = release; }
        void IDisposable.Dispose() => _release?.Invoke(_value);
    }

    public partial class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        private static readonly Stack<TCollection> s_free = new Stack<TCollection>();

        public static TCollection Get()
        {
            lock (s_free) return s_free.Count > 0 ? s_free.Pop() : new TCollection();
        }
        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = Get();
            return new PooledObject<TCollection>(value, Release);
        }
        public static void Release(TCollection toRelease)
        {
            toRelease.Clear();
            // A second release of the same collection is ignored here; Unity's pool throws on it
            // in the Editor.
            lock (s_free) if (!s_free.Contains(toRelease)) s_free.Push(toRelease);
        }
    }
}
