// Stand-in for Unity.Collections' NativeArray<T>: a managed array with the members src and the stand-ins use.
using System;

namespace Unity.Collections
{
    public partial struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Array;

        public NativeArray(T[] array) { m_Array = array; }

        public int Length => m_Array?.Length ?? 0;

        public T this[int index]
        {
            get => m_Array[index];
            set => m_Array[index] = value;
        }

        public T[] ToArray() => (T[])(m_Array?.Clone() ?? Array.Empty<T>());
        internal Span<T> AsSpan() => m_Array;
        public void Dispose() => m_Array = null;
    }
}
