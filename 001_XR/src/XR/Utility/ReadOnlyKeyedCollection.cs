using System.Collections.ObjectModel;

namespace XR.Utility
{
    /// <summary>
    /// A read only collection that has custom logic for returning items by a key object.
    /// </summary>
    public class ReadOnlyKeyedCollection<TKey, TValue> : ReadOnlyCollection<TValue>
    {
        /// <summary>
        /// The collection passed in is wrapped, not copied, so later changes to it show up both by
        /// index and by key.
        /// </summary>
        private readonly KeyedCollection<TKey, TValue> _innerCollection;

        public ReadOnlyKeyedCollection(KeyedCollection<TKey, TValue> innerCollection) : base(innerCollection)
        {
            _innerCollection = innerCollection;
        }

        /// <summary>
        /// A missing key throws KeyNotFoundException, as KeyedCollection's indexer does.
        /// </summary>
        public TValue this[TKey key] => _innerCollection[key];
    }
}
