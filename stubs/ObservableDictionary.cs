// Stand-in for DrWPF.Windows.Data.ObservableDictionary, outside code that no package registry
// serves: an ordered dictionary that announces its changes, so that a combo box bound to it as
// ItemsSource shows its KeyValuePairs in the order they were added. Only what the program calls.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged
    {
        private readonly List<KeyValuePair<TKey, TValue>> pairs = new List<KeyValuePair<TKey, TValue>>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public TValue this[TKey key]
        {
            get
            {
                int index = IndexOf(key);
                if (index < 0)
                {
                    throw new KeyNotFoundException("The key '" + key + "' is not in the dictionary.");
                }
                return pairs[index].Value;
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (IndexOf(key) >= 0)
            {
                throw new System.ArgumentException("An item with the key '" + key + "' has already been added.");
            }
            KeyValuePair<TKey, TValue> pair = new KeyValuePair<TKey, TValue>(key, value);
            pairs.Add(pair);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, pair, pairs.Count - 1));
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int IndexOf(TKey key)
        {
            return pairs.FindIndex(pair => EqualityComparer<TKey>.Default.Equals(pair.Key, key));
        }
    }
}
