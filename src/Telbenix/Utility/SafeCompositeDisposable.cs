/*
 * Thread-safe collection of IDisposable items that disposes members as they are removed or
 * cleared, and disposes all of them when the collection itself is disposed. One lock guards both
 * the list and the disposed flag, but each member's Dispose runs after that lock is released, so
 * other threads are not held up while members clean up. After Dispose the list is dropped: adding
 * an item disposes it at once, Remove and Contains return false, Count is 0 and enumeration yields
 * nothing. Enumeration works on a snapshot array copied under the lock.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

#nullable enable
namespace Telbenix.Utility
{
    /// <summary>
    /// 穿홍애連넣渡緞景瘻竟돨覩헹깊왠齡휑퍅，션쩌苓冷珂돨 Dispose 渡용。
    /// <br/>
    /// 瀝잚륩蛟슥빳콘瞳뎡稜롸넨（多労방）櫓綾슥빳昑賈痰，꼇콘瞳뎡뚤蹶궁鱗。
    /// <para/>
    /// 관벵 DisposeAll 儺세역폅警黨誤渡轟랬，꼇콘珂뎡톨寧땍 try-catch。（畇登渡轟랬뗍혤 System.AggregateException）
    /// </summary>
    public class SafeCompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Null only after Dispose. Every member that dereferences it with ! first checks
        /// _isDisposed under the lock.
        /// </summary>
        private List<IDisposable>? _list;
        private bool _isDisposed;
        /// <summary>
        /// Uses a volatile read so callers can check the flag without taking the lock.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref _isDisposed);

        public SafeCompositeDisposable()
        {
            _list = new List<IDisposable>();
        }

        public SafeCompositeDisposable(params IDisposable[] disposables)
        {
            _list = new List<IDisposable>(disposables);
        }

        public SafeCompositeDisposable(IEnumerable<IDisposable> disposables)
        {
            _list = new List<IDisposable>(disposables);
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    // Returns 0 after Dispose because the list is then null.
                    return _list?.Count ?? 0;
                }
            }
        }

        public bool IsReadOnly => false;

        public bool Contains(IDisposable? item)
        {
            lock (_lock)
            {
                // Once disposed, it returns false for any item.
                return _isDisposed ? false : _list!.Contains(item!);
            }
        }

        public void Add(IDisposable item)
        {
            AddLast(item);
        }

        /// <summary>
        /// Inserts at the front, so this item is disposed before the existing ones when Dispose
        /// runs.
        /// </summary>
        public void AddFirst(IDisposable item)
        {
            lock (_lock)
            {
                if (!_isDisposed)
                {
                    _list!.Insert(0, item);
                    return;
                }
            }

            // Reached only when the collection is already disposed. The item is disposed
            // immediately rather than stored, and outside the lock.
            item.Dispose();
        }

        public void AddLast(IDisposable item)
        {
            lock (_lock)
            {
                if (!_isDisposed)
                {
                    _list!.Add(item);
                    return;
                }
            }

            item.Dispose();
        }

        /// <summary>
        /// Disposes the removed item and returns true. It returns false without disposing when the
        /// item is absent or the collection is disposed.
        /// </summary>
        public bool Remove(IDisposable? item)
        {
            lock (_lock)
            {
                if (_isDisposed)
                {
                    return false;
                }
                else
                {
                    if (!_list!.Remove(item!))
                    {
                        return false;
                    }
                }
            }

            // Disposal happens after the lock is released, like every member disposal in this
            // class.
            item!.Dispose();
            return true;
        }

        /// <summary>
        /// Empties the list but, unlike Dispose, leaves the collection usable for new items.
        /// </summary>
        public void Clear()
        {
            IDisposable[] clearBuffer;
            int clearCount;

            lock (_lock)
            {
                if (_isDisposed || _list!.Count == 0)
                {
                    return;
                }

                // Rent may return a larger array than requested, so clearCount bounds the work.
                // For example, 5 items may get a 16-slot array, and only the first 5 slots are
                // disposed.
                clearBuffer = ArrayPool<IDisposable>.Shared.Rent(_list!.Count);
                clearCount = _list!.Count;

                _list.CopyTo(clearBuffer);
                _list.Clear();
            }

            try
            {
                var span = clearBuffer.AsSpan(0, clearCount);
                for (int i = 0; i < span.Length; i++)
                {
                    span[i].Dispose();
                }
            }
            finally
            {
                // The finally block returns the buffer even if a member's Dispose throws, and
                // clearArray wipes its references so the pool keeps none of them.
                ArrayPool<IDisposable>.Shared.Return(clearBuffer, clearArray: true);
            }
        }

        /// <summary>
        /// 봤瓊榴檄鞫刻토零뒤鹿624倦角鉄契대돨녘똑縮밑숩
        /// </summary>
        public void CopyTo(IDisposable?[] array, int arrayIndex)
        {
            // arrayIndex must lie inside the array even when there is nothing to copy. A disposed
            // collection copies nothing.
            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new Exception("array index");
            }

            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }

                // Space is checked against the full count, but null entries are skipped and later
                // items move forward. For example, list [a, null, b] copied at index 2 writes a to
                // slot 2 and b to slot 3.
                if ((arrayIndex + _list!.Count) > array.Length)
                {
                    throw new Exception("array index");
                }

                int index = 0;
                for (int i = 0; i < _list!.Count; i++)
                {
                    var item = _list[i];
                    if (item != null)
                    {
                        array[arrayIndex + index++] = item;
                    }
                }
            }
        }

        /// <summary>
        /// Setting the flag and detaching the list under the lock ensures only the first call
        /// disposes members, and later calls return at once.
        /// </summary>
        public void Dispose()
        {
            List<IDisposable>? old = null;

            lock (_lock)
            {
                if (_isDisposed)
                {
                    return;
                }
                _isDisposed = true;
                old = _list;
                _list = null;
            }

            // Members are disposed in list order, so items added with AddFirst go before earlier
            // ones.
            foreach (var item in old!)
            {
                item.Dispose();
            }
            old.Clear();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            lock (_lock)
            {
                return EnumerateAndClear(_list?.ToArray() ?? Array.Empty<IDisposable>()).GetEnumerator();
            }
        }

        public IEnumerator<IDisposable> GetEnumerator()
        {
            lock (_lock)
            {
                // The list is copied while the lock is held, so later adds or removes do not
                // affect an enumeration in progress. Enumerating never disposes any member.
                return EnumerateAndClear(_list?.ToArray() ?? Array.Empty<IDisposable>()).GetEnumerator();
            }
        }

        /// <summary>
        /// Skips null entries. The finally block clears the snapshot array once iteration ends or
        /// the enumerator is disposed, dropping its references to the members.
        /// </summary>
        private static IEnumerable<IDisposable> EnumerateAndClear(IDisposable[] disposables)
        {
            try
            {
                for (int i = 0; i < disposables.Length; i++)
                {
                    var item = disposables[i];
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
            finally
            {
                disposables.AsSpan().Clear();
            }
        }
    }
}
