using System;

namespace PriraTo
{
    /// <summary>
    /// Circular buffer interface.
    /// </summary>
    /// <typeparam name="T">Type of the elements in the circular buffer.</typeparam>
    interface ICircularBuffer<T>
    {
        /// <summary>
        /// Count, Head and Tail are read-only, so only the implementation moves them, through
        /// Enqueue, Dequeue, Clear, Insert and RemoveAt.
        /// </summary>
        int Count { get; }
        int Head { get; }
        int Tail { get; }

        /// <summary>
        /// Gets or sets capacity of the circular buffer.
        /// </summary>
        int Capacity { get; set; }
        /// <summary>
        /// Adds an object to the end of the buffer.
        /// </summary>
        /// <param name="item"> Object to be added.</param>
        T Enqueue(T item);

        /// <summary>
        /// Removes and returns the object at the beginning of the buffer. 
        /// </summary>
        /// <returns>Object at the beginning of the buffer.</returns>
        T Dequeue();

        /// <summary>
        /// Clears the buffer.
        /// </summary>
        void Clear();

        /// <summary>
        /// Returns the object at the specified index.
        /// </summary>
        /// <param name="index"> Index of the object.</param>
        T this[int index] { get; set; }
        /// <summary>
        /// These list-style members address elements by index, presumably relative to Head; callers
        /// should keep indexes below Count.
        /// </summary>
        int IndexOf(T item);
        void Insert(int index, T item);
        void RemoveAt(int index);
    }
}
