/*
 * A sorted dictionary, enumerated in ascending key order, whose values can be deep-copied.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IpPbx.WebAccess.DataCollector
{
    [CollectionDataContract]
    public class PBXPhonebookStatesCollection<TKey, TValue> : SortedDictionary<TKey, TValue> where TValue : ICloneable
    {
        public PBXPhonebookStatesCollection<TKey, TValue> Clone()
        {
            PBXPhonebookStatesCollection<TKey, TValue> clone = new PBXPhonebookStatesCollection<TKey, TValue>();
            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                // The ICloneable constraint makes Clone callable, and its object result needs the
                // cast back to TValue. Keys are reused as they are.
                clone[pair.Key] = (TValue)pair.Value.Clone();
            }
            return clone;
        }
    }
}
