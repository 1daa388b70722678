using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace InstallTools.Utility
{
    /// <summary>
    /// A class that enables databinding over a dictionary
    /// </summary>
    /// <typeparam name="TKey">The type of the keys</typeparam>
    /// <typeparam name="TValue">The type of the values</typeparam>
    public class ObservableDictionary<TKey, TValue> :
        IDictionary<TKey, TValue>,
        INotifyCollectionChanged,
        INotifyPropertyChanged
    {
        #region Data

        /// <summary>
        /// Every constructor builds a fresh Dictionary, so a dictionary passed in is copied and
        /// later changes to it are not seen here. Keys and Values hand out the inner dictionary's
        /// live collections. Changes made through Add, Remove, Clear and the indexer setter raise
        /// CollectionChanged first and PropertyChanged after.
        /// </summary>
        private IDictionary<TKey, TValue> _dictionary;

        #endregion

        #region Constructors
        /// <summary>
        /// Initializes an empty dictionary
        /// </summary>
        public ObservableDictionary() =>
            _dictionary = new Dictionary<TKey, TValue>();
        /// <summary>
        /// Initializes an empty dictionary with a given capacity
        /// </summary>
        /// <param name="capacity">The capacity of the dictionary</param>
        public ObservableDictionary(int capacity) =>
            _dictionary = new Dictionary<TKey, TValue>(capacity);
        /// <summary>
        /// Initializes an empty dictionary with a specified key comparer
        /// </summary>
        /// <param name="comparer">The key comparer</param>
        public ObservableDictionary(IEqualityComparer<TKey> comparer) =>
            _dictionary = new Dictionary<TKey, TValue>(comparer);
        /// <summary>
        /// Initializes a dictionary with the specified dictionary
        /// </summary>
        /// <param name="dictionary">The dictionary</param>
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary) =>
            _dictionary = new Dictionary<TKey, TValue>(dictionary);
        /// <summary>
        /// Initializes an empty dictionary with the specified capacity and key comparer.
        /// </summary>
        /// <param name="capacity">The capacity.</param>
        /// <param name="comparer">The comparer.</param>
        public ObservableDictionary(int capacity, IEqualityComparer<TKey> comparer) =>
            _dictionary = new Dictionary<TKey, TValue>(capacity, comparer);
        /// <summary>
        /// Initializes a dictionary with the specified dictionary and key comparer.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="comparer">The comparer.</param>
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) =>
            _dictionary = new Dictionary<TKey, TValue>(dictionary, comparer);

        #endregion

        #region IDictionary Members

        /// <summary>
        /// Adds an element with the provided key and value to the dictionary.
        /// </summary>
        /// <param name="key">The object to use as the key of the element to add.</param>
        /// <param name="value">The object to use as the value of the element to add.</param>
        public void Add(TKey key, TValue value)
        {
            // The entry is stored before notifying. A duplicate key therefore throws
            // ArgumentException with no event raised, and handlers always find the new entry
            // already present.
            _dictionary.Add(key, value);
            NotifyItemAdded(key, value);
        }

        /// <summary>
        /// Determines whether the dictionary contains an element with the specified key.
        /// </summary>
        /// <param name="key">The key to locate in the dictionary.</param>
        /// <returns>true if the dictionary contains an element with the key; otherwise, false.</returns>
        public bool ContainsKey(TKey key) =>
            _dictionary.ContainsKey(key);

        /// <summary>
        /// Gets an ICollection containing the keys of the dictionary.
        /// </summary>
        public ICollection<TKey> Keys => _dictionary.Keys;

        /// <summary>
        /// Removes the element with the specified key from the dictionary.
        /// </summary>
        /// <param name="key">The key to locate in the dictionary.</param>
        /// <returns>true if the element is successfully removed; otherwise, false. This method also returns false if key is not found in the dictionary.</returns>
        public bool Remove(TKey key)
        {
            TValue value;
            // The value is read before removal because the Remove event must carry the old pair. A
            // missing key returns false and raises nothing.
            if (!_dictionary.TryGetValue(key, out value))
            {
                return false;
            }
            var removed = _dictionary.Remove(key);
            if (removed)
            {
                NotifyItemRemoved(key, value);
            }
            return removed;
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="value">When this method returns, the value associated with the specified key, if the key is found; otherwise, the default value for the type of the value parameter. This parameter is passed uninitialized.</param>
        /// <returns>true if the dictionary contains an element with the specified key; otherwise, false.</returns>
        public bool TryGetValue(TKey key, out TValue value) =>
            _dictionary.TryGetValue(key, out value);

        /// <summary>
        /// Gets an ICollection containing the values in the dictionary.
        /// </summary>
        public ICollection<TValue> Values => _dictionary.Values;

        /// <summary>
        /// Gets or sets the value with the specified key.
        /// </summary>
        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
            set
            {
                // A new key goes through Add, so it raises an Add event rather than Replace.
                if (!ContainsKey(key))
                {
                    Add(key, value);
                }
                else
                {
                    // Cannot throw here, since the key was just checked.
                    var existing = this[key];
                    // Writing a value equal to the stored one under the default comparer for
                    // TValue raises no event, so repeated writes of the same value stay silent.
                    if (!EqualityComparer<TValue>.Default.Equals(existing, value))
                    {
                        _dictionary[key] = value;
                        // The new pair goes first and the old pair second, matching
                        // NotifyCollectionChangedEventArgs(action, newItem, oldItem).
                        NotifyItemChanged(key, value, existing);
                    }
                }
            }
        }

        #endregion

        #region ICollection<KeyValuePair>

        /// <summary>
        /// Adds the specified key to the dictionary.
        /// </summary>
        /// <param name="item">The key.</param>
        public void Add(KeyValuePair<TKey, TValue> item) =>
            Add(item.Key, item.Value);

        /// <summary>
        /// Removes all items from the dictionary.
        /// </summary>
        public void Clear()
        {
            _dictionary.Clear();
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Determines whether the dictionary contains the specified key and value.
        /// </summary>
        /// <param name="item">The key/value.</param>
        /// <returns>
        /// true if the pair is found; otherwise, false.
        /// </returns>
        public bool Contains(KeyValuePair<TKey, TValue> item) =>
            _dictionary.Contains(item);

        /// <summary>
        /// Copies the elements of the dictionary to an Array, starting at a particular Array index.
        /// </summary>
        /// <param name="array">The one-dimensional Array that is the destination of the elements copied from the dictionary. The Array must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in array at which copying begins.</param>
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) =>
            _dictionary.CopyTo(array, arrayIndex);

        /// <summary>
        /// Gets the number of key/values contained in the dictionary.
        /// </summary>
        /// <returns>The number of key/values contained in the dictionary.</returns>
        public int Count => _dictionary.Count;

        /// <summary>
        /// Gets a value indicating whether the dictionary is read-only.
        /// </summary>
        /// <returns>true if the dictionary is read-only; otherwise, false.</returns>
        public bool IsReadOnly => _dictionary.IsReadOnly;

        /// <summary>
        /// Removes the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>true if the item was removed; otherwise, false.</returns>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            // Removes only when both key and value match the stored pair. The event carries the
            // pair as given.
            var removed = _dictionary.Remove(item);
            if (removed)
            {
                NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, item);
            }
            return removed;
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.Generic.IEnumerator`1"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
            _dictionary.GetEnumerator();

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        IEnumerator IEnumerable.GetEnumerator() =>
            _dictionary.GetEnumerator();

        #endregion

        #region Event Notifiers

        /// <summary>
        /// Notifies that a property has changed
        /// </summary>
        /// <param name="propertyName">The name of the property</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Notifies observers that an item has been changed 
        /// </summary>
        /// <param name="key">The key to the item being changed</param>
        /// <param name="newValue">The new value</param>
        /// <param name="oldValue">The old value</param>
        protected void NotifyItemChanged(TKey key, TValue newValue, TValue oldValue) =>
            NotifyCollectionChanged(NotifyCollectionChangedAction.Replace,
                                    new KeyValuePair<TKey, TValue>(key, newValue), new KeyValuePair<TKey, TValue>(key, oldValue));
        /// <summary>
        /// Notifies observers that an item has been added
        /// </summary>
        /// <param name="key">The key of the added item</param>
        /// <param name="value">The value of the added item</param>
        protected void NotifyItemAdded(TKey key, TValue value) =>
            NotifyCollectionChanged(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
        /// <summary>
        /// Notifies observers that an item has been removed
        /// </summary>
        /// <param name="key">The key of the removed item</param>
        /// <param name="value">The value of the removed item</param>
        protected void NotifyItemRemoved(TKey key, TValue value) =>
            NotifyCollectionChanged(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, value));
        /// <summary>
        /// Notifies observers that the collection has changed
        /// </summary>
        /// <param name="action">The change action</param>
        /// <param name="newItem">The affected item</param>
        protected void NotifyCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> newItem) =>
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem));
        /// <summary>
        /// Notifies observers that the collection has changed
        /// </summary>
        /// <param name="action">The change action</param>
        /// <param name="newItem">The new item</param>
        /// <param name="oldItem">The old item</param>
        protected void NotifyCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> newItem, KeyValuePair<TKey, TValue> oldItem) =>
            NotifyCollectionChanged(new NotifyCollectionChangedEventArgs(action, newItem, oldItem));

        /// <summary>
        /// Notifies observers that the collection has changed
        /// </summary>
        /// <param name="eventArgs">The event arguments</param>
        protected void NotifyCollectionChanged(NotifyCollectionChangedEventArgs eventArgs)
        {
            //Raise CollectionChanged
            if (CollectionChanged != null)
            {
                // Handlers run synchronously on the thread that made the change.
                CollectionChanged(this, eventArgs);
            }

            //Raise PropertyChanged
            switch (eventArgs.Action)
            {
                // Keys changes only when an entry is added or removed. A Replace keeps the key
                // set, so only Values is announced for it. For example, adding ("a", 1) raises
                // CollectionChanged Add with that pair, then PropertyChanged "Keys", then
                // "Values". A Reset from Clear announces both.
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    NotifyPropertyChanged("Keys");
                    break;
            }
            switch (eventArgs.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Reset:
                    NotifyPropertyChanged("Values");
                    break;
            }
        }
        /// <summary>
        /// Occurs when a dictionary element is changed
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        /// <summary>
        /// Occurs when a dictionary property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
