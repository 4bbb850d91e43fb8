/*
 * Keeps items in a fixed array used as a ring: _head is the slot of the oldest item, _count is how
 * many are held, and logical index i sits in slot (_head + i) % length. Every member takes the
 * same lock, so each call sees a matching head and count. Enqueue and Dequeue give FIFO order, and
 * the indexer, IndexOf, Insert and RemoveAt address items by position counted from the oldest.
 */
using System;

namespace PriraTo
{
    /// <summary>
    /// Fixed-capacity FIFO between one producer (the ASIO callback) and one consumer (a worker).
    /// The callback enqueues the same array on every call, so an array item is stored as a copy.
    /// When the buffer is full, the oldest item is overwritten.
    /// </summary>
    /// <typeparam name="T">Type of the elements in the circular buffer.</typeparam>
    class CircularBuffer<T> : ICircularBuffer<T>
    {
        private readonly object _lock = new object();
        private T[] _items;
        private int _head, _count;

        public CircularBuffer(int capacity)
        {
            _items = new T[capacity];
        }

        public int Count { get { lock (_lock) return _count; } }
        public int Head { get { lock (_lock) return _head; } }
        /// <summary>
        /// This is the slot the next Enqueue writes; for example, capacity 4, head 3 and count 2
        /// give (3 + 2) % 4 = 1.
        /// </summary>
        public int Tail { get { lock (_lock) return (_head + _count) % _items.Length; } }

        public int Capacity
        {
            get { lock (_lock) return _items.Length; }
            set
            {
                lock (_lock)
                {
                    T[] items = new T[value];
                    // Shrinking keeps the oldest items and drops the newest. Items are copied to
                    // start at slot 0, which is why _head resets.
                    _count = Math.Min(_count, value);
                    for (int i = 0; i < _count; i++) items[i] = _items[(_head + i) % _items.Length];
                    _items = items;
                    _head = 0;
                }
            }
        }

        public T Enqueue(T item)
        {
            // The clone is made outside the lock, and the stored copy is returned.
            if (item is ICloneable cloneable) item = (T)cloneable.Clone();
            lock (_lock)
            {
                _items[(_head + _count) % _items.Length] = item;
                // When full, the write slot equals _head, so the oldest item has just been
                // overwritten and head moves past it while count stays at capacity.
                if (_count == _items.Length) _head = (_head + 1) % _items.Length;
                else _count++;
            }
            return item;
        }

        public T Dequeue()
        {
            lock (_lock)
            {
                if (_count == 0) throw new InvalidOperationException("The buffer is empty.");
                T item = _items[_head];
                // Clearing the slot drops the buffer's reference to the dequeued item.
                _items[_head] = default(T);
                _head = (_head + 1) % _items.Length;
                _count--;
                return item;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                Array.Clear(_items, 0, _items.Length);
                _head = _count = 0;
            }
        }

        public T this[int index]
        {
            get { lock (_lock) return _items[Slot(index)]; }
            set { lock (_lock) _items[Slot(index)] = value; }
        }

        public int IndexOf(T item)
        {
            lock (_lock)
            {
                for (int i = 0; i < _count; i++)
                    if (Equals(_items[(_head + i) % _items.Length], item)) return i;
                return -1;
            }
        }

        public void Insert(int index, T item)
        {
            lock (_lock)
            {
                // Index equal to _count appends; a full buffer refuses rather than overwriting.
                if (index < 0 || index > _count || _count == _items.Length) throw new ArgumentOutOfRangeException(nameof(index));
                // Shifting runs from the end backward, so each item moves before its slot is
                // reused.
                for (int i = _count; i > index; i--) _items[(_head + i) % _items.Length] = _items[(_head + i - 1) % _items.Length];
                _items[(_head + index) % _items.Length] = item;
                _count++;
            }
        }

        public void RemoveAt(int index)
        {
            lock (_lock)
            {
                int slot = Slot(index);
                for (int i = index; i < _count - 1; i++) _items[(_head + i) % _items.Length] = _items[(_head + i + 1) % _items.Length];
                _items[(_head + _count - 1) % _items.Length] = default(T);
                _count--;
            }
        }

        private int Slot(int index)
        {
            // The index is checked against the item count, not the capacity.
            if (index < 0 || index >= _count) throw new ArgumentOutOfRangeException(nameof(index));
            return (_head + index) % _items.Length;
        }
    }
}
