/*
 * Holds one key and one value that a UI can bind to, raising PropertyChanged with the property
 * name only when a setter receives a value that differs from the stored one. Both constructors go
 * through the setters, so the same test applies, though no handler can be attached yet while
 * constructing. The translation dialog binds its grid columns and language list to Key and Value,
 * so edits and renames appear without rebuilding the collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DalnoLia.Helper_Dialogs
{
    public class Pair<TKey, TValue> : INotifyPropertyChanged
    {
        // declare the property changed event, which UI componenets can bind to
        public event PropertyChangedEventHandler PropertyChanged;

        protected TKey _key;
        protected TValue _value;

        // parameterless constructor
        public Pair()
        { }

        // a simple convenience property for our Key
        public TKey Key
        {
            get { return _key; }
            set
            {
                // A change is a switch between null and non-null, or a non-null old key whose
                // Equals rejects the new one: "a" over "a" does nothing, "b" over "a" stores it
                // and raises "Key", and null over null is skipped.
                if ((_key == null && value != null) || (_key != null && value == null) || _key != null && !_key.Equals(value))
                {
                    _key = value;
                    NotifyPropertyChanged("Key");
                }
            }
        }

        // another simple convenience property for our Value
        public TValue Value
        {
            get { return _value; }
            set
            {
                if ((_value == null && value != null) || (_value != null && value == null) || this._value != null && !_value.Equals(value))
                {
                    _value = value;
                    NotifyPropertyChanged("Value");
                }
            }
        }

        // a constructor to make it simple to create an instance
        public Pair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        // a constructor to make it that much simpler to pass a KeyValuePair in and convert it
        public Pair(KeyValuePair<TKey, TValue> kv)
        {
            Key = kv.Key;
            Value = kv.Value;
        }

        // here we  have a convenience method so that we can simply call NotifyPropertyChanged rather
        // than assembling all the EventArgs ourselves
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
