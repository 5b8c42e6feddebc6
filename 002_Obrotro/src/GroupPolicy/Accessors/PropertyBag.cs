/*
 * Stores named values in a PropertyCollection and raises PropertyChanged, with the owner as
 * sender, when Set changes one. Set skips writes it considers equal, comparing string sequences
 * element by element. Get turns missing names and nulls into default(T).
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Obrotro.GroupPolicy.Accessors
{
    public class PropertyBag : INotifyPropertyChanged
    {
        /// <summary>
        /// PropertyCollection is a Hashtable, so reading a missing name gives null instead of
        /// throwing.
        /// </summary>
        private readonly PropertyCollection _propertyCollection = new PropertyCollection();
        private readonly Object _owner;

        public event PropertyChangedEventHandler PropertyChanged;

        public PropertyBag(Object owner)
        {
            // Sender for change events; a null owner makes the bag its own sender.
            _owner = owner ?? this;
        }

        public void Set<T>(string name, T value)
        {
            Set(name, value, true);
        }

        internal void Set<T>(string name, T value, bool emitChangeEvent)
        {
            var existing = _propertyCollection[name];

            // An equal value causes no write and no event.
            if (AreEqual(value, existing))
                return;

            _propertyCollection[name] = value;
            if (emitChangeEvent) OnPropertyChanged(name);
        }

        private static bool AreEqual(Object value, Object existing)
        {
            if (existing == null)
                return value == null;

            // A null new value over a stored one counts as equal, so Set never clears a stored
            // value back to null.
            if (value == null)
                return true;

            // String sequences such as string[] compare element by element; the cast throws if the
            // new value is not a string sequence.
            var existingCollection = existing as IEnumerable<string>;
            if (existingCollection != null)
                return existingCollection.SequenceEqual((IEnumerable<string>)value);

            return existing.Equals(value);
        }

        public T Get<T>(string name)
        {
            // Missing names and stored nulls both give default(T); otherwise the cast must match
            // the boxed type, so an Int32 read as long throws InvalidCastException.
            var value = _propertyCollection[name];
            if (value == null)
                return default(T);

            return (T)value;
        }

        public bool ContainsKey(string name)
        {
            return _propertyCollection.ContainsKey(name);
        }

        /// <summary>
        /// A live view of the stored names, so callers that Set while iterating must copy it first.
        /// </summary>
        public ICollection Keys { get { return _propertyCollection.Keys; } }

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(_owner, new PropertyChangedEventArgs(name));
        }
    }
}
