using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using EvtaBex.Framework.Application;

namespace EvtaBex.Framework.DataStructures
{
    /// <summary>
    /// Implementing KeyedCollection with multiple keys
    /// </summary>
    /// <typeparam name="TKey1">The type of first key.</typeparam>
    /// <typeparam name="TKey2">The type of second key.</typeparam>
    /// <typeparam name="TItem">The type of the item to store.</typeparam>
    [Serializable]
    [DebuggerDisplay("Count = {Count}")]
    [ComVisible(false)]
    public abstract class MultiKeyedCollection<TKey1, TKey2, TItem> : Collection<TItem>
    {
        // List of equality comparer
        private readonly IEqualityComparer<TKey1> _comparer1;
        private readonly IEqualityComparer<TKey2> _comparer2;

        // Defines default dictionary threshold
        private const int DEFAULT_THRESHOLD = 0;

        // Key linked dictionaries 
        private Dictionary<TKey1, TItem> _dictionary1;
        /// <summary>
        /// Both dictionaries stay null until the threshold is reached and are then created
        /// together, so a non-null _dictionary1 means _dictionary2 is non-null too. They are never
        /// set back to null. _keyCount counts first and second keys together, and only matters
        /// while the dictionaries are null.
        /// </summary>
        private Dictionary<TKey2, TItem> _dictionary2;

        // Counter to reference keys
        private int _keyCount;

        // Threshold counter
        private readonly int _threshold;

        /// <summary>
        /// When implemented in a derived class, extracts the first key from the specified item.
        /// </summary>     
        /// <param name="item">The item from which the key is extracted. </param>
        /// <returns>The first key for the specified item.</returns>
        protected abstract TKey1 GetKey1ForItem(TItem item);

        /// <summary>
        /// When implemented in a derived class, extracts the second key from the specified item.
        /// </summary>
        /// <param name="item">The item from which the keys are extracted.</param>
        /// <returns>The second key for the specified item.</returns>
        protected abstract TKey2 GetKey2ForItem(TItem item);

        /// <overloads>
        /// Initializes a new instance of the <see cref="MultiKeyedCollection{TKey1,TKey2,TItem}"/> class. 
        /// </overloads>
        protected MultiKeyedCollection()
            : this(null, null)
        {
        }

        /// <summary>
        /// Initializes a new instance representing multi keyed collection class that uses a specific pair of comparers.
        /// </summary>
        /// <param name="comparer1">The dictionary key comparer1 implementation to use.</param>
        /// <param name="comparer2">The dictionary key comparer2 implementation to use.</param>
        /// <remarks>
        /// If the value of the parameter <paramref name="comparer1"/> or <paramref name="comparer2"/> is null, the default comparer 
        /// EqualityComparer defined for type 'TKey' is used.
        /// </remarks>
        protected MultiKeyedCollection(IEqualityComparer<TKey1> comparer1, IEqualityComparer<TKey2> comparer2)
            : this(comparer1, comparer2, DEFAULT_THRESHOLD)
        {
        }

        /// <summary>
        /// Initializes a new instance class that uses a specific pair of comparers.
        /// </summary>
        /// <param name="comparer1">The dictionary key comparer1 implementation to use.</param>
        /// <param name="comparer2">The dictionary key comparer2 implementation to use.</param>
        /// <param name="dictionaryCreationThreshold">Defines the multi keyed threshold.</param>
        /// <remarks>
        /// If the value of the parameter <paramref name="comparer1"/> or <paramref name="comparer2"/> is null, the default comparer 
        /// EqualityComparer defined for type 'TKey' is used.
        /// </remarks>
        protected MultiKeyedCollection(IEqualityComparer<TKey1> comparer1, IEqualityComparer<TKey2> comparer2, int dictionaryCreationThreshold)
        {
            // Cannot be less than -1
            Guard.Condition(dictionaryCreationThreshold < -1, "dictionaryCreationThreshold", dictionaryCreationThreshold);

            // Check for null value
            if (comparer1 == null)
                comparer1 = EqualityComparer<TKey1>.Default;
            if (comparer2 == null)
                comparer2 = EqualityComparer<TKey2>.Default;

            // IF any of the threshold equals negative one, equals to Maximum Integer value 
            if (dictionaryCreationThreshold == -1)
                dictionaryCreationThreshold = int.MaxValue;
 
            // Set the strongly typed class-level implementation
            _comparer1 = comparer1;
            _comparer2 = comparer2;
            // -1 becomes int.MaxValue, which _keyCount practically never reaches, so lookups stay
            // linear scans. The default of 0 builds the dictionaries on the first non-null key
            // added.
            _threshold = dictionaryCreationThreshold;
        }

        /// <summary>
        /// Gets the dictionary implementation used of the first key
        /// </summary>
        /// <remarks>
        /// Dictionary stores the item against the first key
        /// </remarks>
        protected IDictionary<TKey1, TItem> Dictionary1
        {
            get { return _dictionary1; }
        }

        /// <summary>
        /// Gets the dictionary implementation used of the second key
        /// </summary>
        /// <remarks>
        /// Dictionary stores the item against the second key
        /// </remarks>
        protected IDictionary<TKey2, TItem> Dictionary2
        {
            get { return _dictionary2; }
        }

        /// <summary>
        /// Gets the dictionary key comparer instance being used for the first key
        /// </summary>
        /// <remarks>
        /// Returns the IEqualityComparer used for first key comparision.
        /// </remarks>
        public IEqualityComparer<TKey1> Comparer1
        {
            get { return _comparer1; }
        }

        /// <summary>
        /// Gets the dictionary key comparer instance being used for the second key
        /// </summary>
        /// <remarks>
        /// Returns the IEqualityComparer used for second key comparision.
        /// </remarks>
        public IEqualityComparer<TKey2> Comparer2
        {
            get { return _comparer2; }
        }

        /// <summary>
        ///  Gets the item with the specified first key
        /// </summary>
        /// <param name="key">The first key of the item to get.</param>
        /// <returns></returns>
        public TItem GetItemByKey1(TKey1 key)
        {
            // Keys equal to default(TKey1) are never indexed, so they are rejected here. For an
            // int key, 0 throws ArgumentOutOfRangeException.
            GuardKeyIsNull(key);

            // Once the dictionaries exist, a missing key throws KeyNotFoundException from the
            // Dictionary indexer.
            if (_dictionary1 != null)
                return _dictionary1[key];

            TItem item = Items.FirstOrDefault(targetItem => _comparer1.Equals(GetKey1ForItem(targetItem), key));

            // A matching item equal to default(TItem) cannot be told apart from no match, so it
            // also throws.
            if (object.Equals(item, default(TItem)))
                throw new KeyNotFoundException();

            return item;
        }

        /// <summary>
        ///  Gets the item with the specified second key
        /// </summary>
        /// <param name="key">The second key of the item to get.</param>
        /// <returns></returns>
        public TItem GetItemByKey2(TKey2 key)
        {
            GuardKeyIsNull(key);

            if (_dictionary2 != null)
                return _dictionary2[key];

            TItem item = Items.FirstOrDefault(targetItem => _comparer2.Equals(GetKey2ForItem(targetItem), key));

            // Same rule as GetItemByKey1: a match equal to default(TItem) is reported as not
            // found.
            if (object.Equals(item, default(TItem)))
                throw new KeyNotFoundException();

            return item;
        }
      
        /// <summary>
        /// Determines whether the dictionary for the first key in the collection contains an element with the specified key.
        /// </summary>
        /// <param name="key">The first key to locate in the dictionaries of the collection.</param>
        /// <returns></returns>
        public bool ContainsKey1(TKey1 key)
        {
            GuardKeyIsNull(key);

            // Below the threshold this scans Items and calls GetKey1ForItem on each one, so the
            // cost grows with Count.
            if (_dictionary1 == null)
                return Items.Any(item => _comparer1.Equals(GetKey1ForItem(item), key));

            return _dictionary1.ContainsKey(key);
        }

        /// <summary>
        /// Determines whether the dictionary for the second key in the collection contains an element with the specified key.
        /// </summary>
        /// <param name="key">The second key to locate in the dictionaries of the collection.</param>
        /// <returns></returns>
        public bool ContainsKey2(TKey2 key)
        {
            GuardKeyIsNull(key);

            if (_dictionary2 == null)
                return Items.Any( item => _comparer2.Equals(GetKey2ForItem(item), key));

            return _dictionary2.ContainsKey(key);
        }
        
        /// <summary>
        ///  Determines whether the collection contains the specified item.
        /// </summary>
        /// <param name="item">The specified item.</param>
        private bool ContainsItem(TItem item)
        {
            TKey1 key1 = GetKey1ForItem(item);
            TKey2 key2 = GetKey2ForItem(item);

            // Falls back to the second dictionary, or to a linear Items.Contains, when the first
            // key is null or no dictionary exists.
            if (_dictionary1 == null || IsKeyNull(key1))
            {
                if (_dictionary2 == null || IsKeyNull(key2))
                    return Items.Contains(item);

                TItem secondItem;
                // A key match alone is not enough; the stored item must equal the given one under
                // the default item comparer.
                return _dictionary2.TryGetValue(key2, out secondItem) && EqualityComparer<TItem>.Default.Equals(secondItem, item);
            }

            TItem firstItem;

            bool foundInDict1 = _dictionary1.TryGetValue(key1, out firstItem);

            TItem dictItem;
            // The dictionaries are built together, so _dictionary2 is non-null here. An item found
            // by its first key must also have its non-null second key indexed.
            if (foundInDict1 && !IsKeyNull(key2) && !_dictionary2.TryGetValue(key2, out dictItem))
                throw new ApplicationException("Dictionaries are out of sync.");

            return foundInDict1 && EqualityComparer<TItem>.Default.Equals(firstItem, item);
        }

        /// <summary>
        /// Removes the element with the specified first key from the collection.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        /// <returns></returns>
        public bool RemoveByKey1(TKey1 key)
        {
            GuardKeyIsNull(key);

            if (_dictionary1 != null)
                return _dictionary1.ContainsKey(key) && Remove(_dictionary1[key]);

            for (int index = 0; index < Items.Count; index++)
            {
                if (_comparer1.Equals(GetKey1ForItem(Items[index]), key))
                {
                    // RemoveItem drops both keys and adjusts _keyCount. Only the first match is
                    // removed.
                    RemoveItem(index);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes the element with the specified second key from the collection.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        /// <returns></returns>
        public bool RemoveByKey2(TKey2 key)
        {
            GuardKeyIsNull(key);

            if (_dictionary2 != null)
                return _dictionary2.ContainsKey(key) && Remove(_dictionary2[key]);

            for (int index = 0; index < Items.Count; index++)
            {
                if (_comparer2.Equals(GetKey2ForItem(Items[index]), key))
                {
                    RemoveItem(index);
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Replaces the key for an existing element in the <see cref="MultiKeyedCollection{TKey1,TKey2,TItem}"/>.
        /// </summary>
        /// <param name="item">The element to change the key of.</param>
        /// <param name="newKey">The new key for the element specified by <paramref name="item"/>.</param>
        /// <exception cref="ArgumentException"></exception>
        protected void ChangeItemKey1(TItem item, TKey1 newKey)
        {
            // The current key is read through GetKey1ForItem, so this must run while the item
            // still reports its old key. Otherwise old and new compare equal and nothing changes.
            if (!ContainsItem(item))
                throw new ArgumentException("Item doesn't exit.");

            TKey1 oldKey = GetKey1ForItem(item);
            if (!_comparer1.Equals(oldKey, newKey))
            {
                // The new key is added before the old one is removed, so a duplicate throws while
                // the index still holds the old key.
                if (!IsKeyNull(newKey))
                    AddKey1(newKey, item);

                // Remove the old key if it isn't null
                if (!IsKeyNull(oldKey))
                    RemoveKey1(oldKey);
            }
        }

        /// <summary>
        /// Replaces the key for an existing element in the <see cref="MultiKeyedCollection{TKey1,TKey2,TItem}"/>.
        /// </summary>
        /// <param name="item">The element to change the key of.</param>
        /// <param name="newKey">The new key for the element specified by <paramref name="item"/>.</param>
        /// <exception cref="ArgumentException"></exception>
        protected void ChangeItemKey2(TItem item, TKey2 newKey)
        {
            if (!ContainsItem(item))
                throw new ArgumentException("Item doesn't exit.");

            TKey2 oldKey = GetKey2ForItem(item);
            if (!_comparer2.Equals(oldKey, newKey))
            {
                // Same order as ChangeItemKey1: add first, so a duplicate throws before the old
                // key is dropped.
                if (!IsKeyNull(newKey))
                    AddKey2(newKey, item);

                // Remove the old key if it isn't null
                if (!IsKeyNull(oldKey))
                    RemoveKey2(oldKey);
            }
        }

        /// <summary>
        /// Clears the items.
        /// </summary>
        protected override void ClearItems()
        {
            base.ClearItems();
            // The dictionaries are emptied but kept, so later lookups stay on the hashed path even
            // for a small collection.
            if (_dictionary1 != null)
                _dictionary1.Clear();
            
            if (_dictionary2 != null)
                _dictionary2.Clear();

            _keyCount = 0;
        }
        
        /// <summary>
        /// Inserts an element into the <see cref="MultiKeyedCollection{TKey1,TKey2,TItem}"/> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item"/> should be inserted.</param>
        /// <param name="item">The object to insert.</param>
        protected override void InsertItem(int index, TItem item)
        {
            // Keys are registered before base.InsertItem. A duplicate-key exception then leaves
            // Items unchanged, and the linear duplicate check never sees the new item itself.
            TKey1 key1 = GetKey1ForItem(item);
            if (!IsKeyNull(key1))
                AddKey1(key1, item);
            
            TKey2 key2 = GetKey2ForItem(item);
            if (!IsKeyNull(key2))
            {
                try
                {
                    AddKey2(key2, item);
                }
                catch
                {
                    // The item isn't added, so neither is its first key
                    if (!IsKeyNull(key1))
                        RemoveKey1(key1);
                    throw;
                }
            }

            base.InsertItem(index, item);
        }

        /// <summary>
        /// Removes the element at the specified index of the <see cref="MultiKeyedCollection{TKey1,TKey2,TItem}"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        protected override void RemoveItem(int index)
        {
            // Keys are read from Items[index], so they are removed before base.RemoveItem drops
            // the element.
            TKey1 key1 = GetKey1ForItem(Items[index]);
            if (!IsKeyNull(key1))
                RemoveKey1(key1);

            TKey2 key2 = GetKey2ForItem(Items[index]);
            if (!IsKeyNull(key2))
                RemoveKey2(key2);

            base.RemoveItem(index);
        }

        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index.</param>
        protected override void SetItem(int index, TItem item)
        {
            // Check if first key value has changed
            TKey1 newKey1 = GetKey1ForItem(item);
            // Items[index] still holds the replaced element until base.SetItem at the end.
            TKey1 oldKey1 = GetKey1ForItem(Items[index]);
            // With an unchanged key only the stored item is swapped; _keyCount stays the same.
            if (_comparer1.Equals(oldKey1, newKey1))
            {
                // Update the value in the key1 dictionary
                if (!IsKeyNull(newKey1) && _dictionary1 != null)
                    _dictionary1[newKey1] = item;
            }
            else
            {
                // Add the new key if it isn't null
                if (!IsKeyNull(newKey1))
                    AddKey1(newKey1, item);

                // Remove the old key if it isn;t null
                if (!IsKeyNull(oldKey1))
                    RemoveKey1(oldKey1);
            }

            // Check if second key value has changed
            TKey2 newKey2 = GetKey2ForItem(item);
            TKey2 oldKey2 = GetKey2ForItem(Items[index]);
            if (_comparer2.Equals(oldKey2, newKey2))
            {
                // Update the value in the key2 dictionary
                if (!IsKeyNull(newKey2) && _dictionary2 != null)
                    _dictionary2[newKey2] = item;
            }
            else
            {
                // Add the new key if it isn't null
                if (!IsKeyNull(newKey2))
                {
                    // base.SetItem has not run yet, so a failure here must undo the first-key
                    // change made above.
                    try
                    {
                        AddKey2(newKey2, item);
                    }
                    catch
                    {
                        // The item isn't set, so the first key goes back to the element it replaced
                        bool key1Changed = !_comparer1.Equals(oldKey1, newKey1);
                        // Drops the new first key, which removes it from the dictionary or gives
                        // back its count.
                        if (key1Changed && !IsKeyNull(newKey1))
                            RemoveKey1(newKey1);
                        // Maps the old key back to the old element. This covers a dictionary entry
                        // overwritten in place and one already removed. Without dictionaries, the
                        // count taken by the earlier RemoveKey1 is restored instead.
                        if (!IsKeyNull(oldKey1) && _dictionary1 != null)
                            _dictionary1[oldKey1] = Items[index];
                        else if (key1Changed && !IsKeyNull(oldKey1))
                            _keyCount++;
                        throw;
                    }
                }

                // Remove the old key if it isn;t null
                if (!IsKeyNull(oldKey2))
                    RemoveKey2(oldKey2);
            }
            // Runs last, so a failure in either key update leaves the stored element unchanged.
            base.SetItem(index, item);
        }
        
        /// <summary>
        /// Adds the specified key to the collection.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="item">The element to add.</param>
        private void AddKey1(TKey1 key, TItem item)
        {
            if (_dictionary1 != null)
            {
                _dictionary1.Add(key, item);
                return;
            }

            // Example with threshold 3: an item with both keys counts 2, and a second item's first
            // key makes 3. Adding that item's second key then builds the dictionaries.
            if (_keyCount == _threshold)
            {
                // CreateDictionary indexes only the keys Items reports now, so the key being added
                // is put in separately.
                CreateDictionary();
                _dictionary1.Add(key, item);
                return;
            }

            // Below the threshold nothing is stored. Only the count moves, after a linear
            // duplicate check.
            if (ContainsKey1(key))
                throw new ArgumentException("Attempt to add duplicate.");

            _keyCount++;
        }

        /// <summary>
        /// Adds the specified key to the collection.
        /// </summary>
        /// <param name="key">The key of the element to add.</param>
        /// <param name="item">The element to add.</param>
        private void AddKey2(TKey2 key, TItem item)
        {
            if (_dictionary2 != null)
            {
                _dictionary2.Add(key, item);
                return;
            }

            if (_keyCount == _threshold)
            {
                CreateDictionary();

                // The item's first key may have been counted before the dictionaries existed
                TKey1 key1 = GetKey1ForItem(item);
                // Assigned by indexer, not Add. In SetItem with an unchanged first key, the
                // element being replaced has already put that key into the new dictionary.
                if (!IsKeyNull(key1))
                    _dictionary1[key1] = item;

                _dictionary2.Add(key, item);
                return;
            }

            if (ContainsKey2(key))
                throw new ArgumentException("Attempt to add duplicate.");

            _keyCount++;
        }

        /// <summary>
        /// Creates the dictionary when dictionary key reaches threshold
        /// </summary>
        private void CreateDictionary()
        {
            // Capacity is sized to the current item count, and both dictionaries use the comparers
            // fixed at construction.
            _dictionary1 = new Dictionary<TKey1, TItem>(Items.Count, _comparer1);
            _dictionary2 = new Dictionary<TKey2, TItem>(Items.Count, _comparer2);

            TKey1 key1;
            TKey2 key2;
            foreach (TItem item in Items)
            {
                key1 = GetKey1ForItem(item);
                // Null keys are skipped, as in AddKey1 and AddKey2. Such items are reachable only
                // by their other key or by position.
                if (!IsKeyNull(key1))
                    _dictionary1.Add(key1, item);

                key2 = GetKey2ForItem(item);
                if (!IsKeyNull(key2))
                    _dictionary2.Add(key2, item);
            }
        }

        /// <summary>
        /// Removes the element with the specified key1 from the collection.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        private void RemoveKey1(TKey1 key)
        {
            GuardKeyIsNull(key);

            // With dictionaries present, _keyCount is left alone because it is no longer read.
            if (_dictionary1 != null)
                _dictionary1.Remove(key);
            else
                _keyCount--;
        }

        /// <summary>
        /// Removes the element with the specified key2 from the collection.
        /// </summary>
        /// <param name="key">The key of the element to remove.</param>
        private void RemoveKey2(TKey2 key)
        {
            GuardKeyIsNull(key);

            if (_dictionary2 != null)
                _dictionary2.Remove(key);
            else
                _keyCount--;
        }

        /// <summary>
        /// Determines whether the specified key is of default null value.
        /// </summary>
        /// <param name="key">The key of the specified item.</param>
        /// <returns>True if the specified key is of default null value</returns>
        private static bool IsKeyNull<T>(T key)
        {
            // object.Equals against default(T) means null for reference types and 0 or the zeroed
            // struct for value types. Such keys are treated as absent.
            return Equals(key, default(T));
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException if key is null
        /// </summary>
        /// <param name="key">The key of the specified item.</param>        
        private static void GuardKeyIsNull<T>(T key)
        {
            if (IsKeyNull(key))
                throw new ArgumentOutOfRangeException("key");
        }
        
    }
}
