/*
 * Keeps Pair items in an ObservableCollection, so adding or removing pairs notifies bound lists
 * while each Pair reports its own edits. The Add overload wraps a key and value in a new Pair.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DalnoLia.Helper_Dialogs
{
    public class ObservablePairCollection<TKey, TValue> : ObservableCollection<Pair<TKey, TValue>>
    {
        // basic ctor
        public ObservablePairCollection()
            : base()
        { }
        // convert an IEnumerable to an ObservablePairCollection
        public ObservablePairCollection(IEnumerable<Pair<TKey, TValue>> enumerable)
            : base(enumerable)
        { }
        public ObservablePairCollection(List<Pair<TKey, TValue>> list)
            : base(list)
        { }

        // convert an IDictionary to an ObservablePairCollection
        public ObservablePairCollection(IDictionary<TKey, TValue> dictionary)
            : base()
        {
            // Each entry becomes its own Pair, in the dictionary's enumeration order; entries
            // added to the dictionary later don't appear here.
            foreach (KeyValuePair<TKey, TValue> kv in dictionary)
            {
                Add(new Pair<TKey, TValue>(kv));
            }
        }
        // convenience method to add a key value pair
        public void Add(TKey key, TValue value)
        {
            Add(new Pair<TKey, TValue>(key, value));
        }
    }
}
