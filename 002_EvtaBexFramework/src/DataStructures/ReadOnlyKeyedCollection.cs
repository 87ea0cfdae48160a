using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using EvtaBex.Framework.Application;
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvtaBex.Framework.DataStructures
{
    /// <summary>
    /// Read-only wrapper around a <see cref="KeyedCollection{TKey,TItem}"/>.
    /// 
    /// Provides indexed access to the items of the wrapped collection; any attempt to modify it 
    /// throws a <see cref="NotSupportedException"/>.
    /// </summary>
    /// <typeparam name="TKey">The type of the keys in the collection.</typeparam>
    /// <typeparam name="TItem">The type of the items in the collection.</typeparam>
    [Serializable]
    [DebuggerDisplay("Count = {Count}")]
    [ComVisible(false)]
    public class ReadOnlyKeyedCollection<TKey, TItem> : ICollection<TItem>, ICollection
    {
        /// <summary>
        /// Holds a reference, not a copy, so changes made through the wrapped collection show
        /// through this wrapper.
        /// </summary>
        private readonly KeyedCollection<TKey, TItem> _keyedCollection;
        [NonSerialized]
        private object _syncRoot;

        /// <summary>
        /// Gets the number of items contained in the <see cref="ReadOnlyKeyedCollection{TKey,TItem}"/>.
        /// </summary>
        public int Count
        {
            [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
            get
            {
                return _keyedCollection.Count;
            }
        }

        /// <summary>
        /// Gets the list of items at the specified index contained in the <see cref="ReadOnlyKeyedCollection{TKey,TItem}"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the element to get.</param>
        /// <returns>The element at the specified index.</returns>
        public TItem this[int index]
        {
            [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
            get
            {
                return _keyedCollection[index];
            }
        }

        bool ICollection<TItem>.IsReadOnly
        {
            get
            {
                // Reported read-only even though the wrapped collection itself may be writable.
                return true;
            }
        }

        bool ICollection.IsSynchronized
        {
            get
            {
                // False because reads go straight to the wrapped collection without taking any
                // lock.
                return false;
            }
        }

        object ICollection.SyncRoot
        {
            get
            {
                if (_syncRoot == null)
                {
                    // Shares the wrapped collection's SyncRoot, so a lock taken through either
                    // object guards the same data.
                    ICollection keyedCol = _keyedCollection;
                    if (keyedCol != null)
                    {
                        _syncRoot = keyedCol.SyncRoot;
                    }
                    else
                    {
                        // CompareExchange keeps whichever object was stored first if several
                        // threads get here at once.
                        Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                    }
                }
                return _syncRoot;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReadOnlyKeyedCollection{TKey,TItem}"/> class 
        /// that wraps the specified keyed collection.
        /// </summary>
        /// <param name="keyedCollection">The generic keyed collection to wrap.</param>
        /// <exception cref="ArgumentNullException">The keyedCollection parameter is a null reference.</exception>
        public ReadOnlyKeyedCollection(KeyedCollection<TKey, TItem> keyedCollection)
        {
            Guard.Null(keyedCollection, "keyedCollection");
            _keyedCollection = keyedCollection;
        }
      
        /// <summary>
        /// Determines whether an element is in the ReadOnlyKeyedCollection{TKey,TItem}.
        /// </summary>
        /// <param name="value">The item to locate in the ReadOnlyKeyedCollection{TKey,TItem}.</param>
        /// <returns>True if item is found in the ReadOnlyKeyedCollection{TKey,TItem}; otherwise, false.</returns>
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public bool Contains(TItem value)
        {
            return _keyedCollection.Contains(value);
        }

        /// <summary>
        /// Copies the entire ReadOnlyKeyedCollection to a compatible one-dimensional array, starting at the specified index 
        /// of the target array.
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from 
        /// ReadOnlyKeyedCollection. The Array must have zero-based indexing.</param>
        /// <param name="index">The zero-based index in array at which copying begins.</param>
        /// <exception cref="ArgumentException">The number of elements in the source ReadOnlyKeyedCollection is 
        /// greater than the available space from arrayIndex to the end of the destination array.</exception>
        /// <exception cref="ArgumentNullException">The array parameter is a null reference.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The index parameter is less than 0.</exception>
        public void CopyTo(TItem[] array, int index)
        {
            _keyedCollection.CopyTo(array, index);
        }

        /// <summary>
        /// Returns an enumerator that iterates through the ReadOnlyKeyedCollection.
        /// </summary>
        /// <returns>An enumerator for the ReadOnlyKeyedCollection.</returns>
        [TargetedPatchingOptOut("Performance critical to inline across NGen image boundaries")]
        public IEnumerator<TItem> GetEnumerator()
        {
            return _keyedCollection.GetEnumerator();
        }

        /// <summary>
        /// Mutators are implemented explicitly, so they are hidden on the public type and reachable
        /// only through ICollection&lt;TItem&gt;, where they throw.
        /// </summary>
        void ICollection<TItem>.Add(TItem value)
        {
            throw new NotSupportedException("Method not supported for ReadOnlyKeyedCollection");
        }

        void ICollection<TItem>.Clear()
        {
            throw new NotSupportedException("Method not supported for ReadOnlyKeyedCollection");
        }

        bool ICollection<TItem>.Remove(TItem value)
        {
            throw new NotSupportedException("Method not supported for ReadOnlyKeyedCollection");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _keyedCollection.GetEnumerator();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            Guard.Null(array, "array");
            Guard.Condition(array.Rank != 1, "array", array.Rank, "array.Rank must equal to 1.");
            Guard.Condition(array.GetLowerBound(0) != 0, "array", array.GetLowerBound(0), "array.GetLowerBound( 0 ) must equal 0.");
            Guard.Condition(index < 0, "index", index, "index must be greater than or equal to 0.");
            // Size is checked up front, so an array that is too small fails before any element is
            // written.
            if (array.Length - index < _keyedCollection.Count)
            {
                throw new ArgumentException("Array + Offset is too small.");
            }

            // A TItem[] target is copied directly by the wrapped collection.
            TItem[] items = array as TItem[];
            if (items != null)
            {
                _keyedCollection.CopyTo(items, index);
                return;
            }

            Type targetType = array.GetType().GetElementType();
            Type sourceType = typeof(TItem);

            // Element types related in either direction are accepted, such as object[] or an array
            // of a type derived from TItem. The runtime then checks each store.
            if (!targetType.IsAssignableFrom(sourceType) && !sourceType.IsAssignableFrom(targetType))
            {
                throw new ArgumentException("Invalid Array type.", "array");
            }

            // Only arrays of reference elements get past here; a value-type array that isn't
            // TItem[] is rejected.
            object[] objects = array as object[];
            if (objects == null)
            {
                throw new ArgumentException("Invalid Array type.", "array");
            }

            int count = _keyedCollection.Count;
            // An item the target element type cannot hold raises ArrayTypeMismatchException.
            // Elements copied before it stay in the array.
            try
            {
                for (int i = 0; i < count; i++)
                {
                    objects[index++] = _keyedCollection[i];
                }
            }
            catch (ArrayTypeMismatchException)
            {
                throw new ArgumentException("Invalid Array type.", "array");
            }
        }
    }
}
