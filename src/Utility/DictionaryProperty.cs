/*
 * Wraps a dictionary so that reading a missing key returns a value computed from that key instead
 * of throwing; entries are added through Source.
 */
using System;
using System.Collections.Generic;

namespace Utility
{
    public class DictionaryProperty<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _source;
        private readonly Func<TKey, TValue> _defaultValue;

        public Dictionary<TKey, TValue> Source => _source;

        public TValue this[TKey key]
        {
            // The fallback result is not stored, so the factory runs again on every read of a
            // missing key.
            get => _source.ContainsKey(key) ? _source[key] : _defaultValue.Invoke(key);
        }

        public DictionaryProperty(Func<TKey, TValue> defaultValue)
        {
            _source = new Dictionary<TKey, TValue>();
            _defaultValue = defaultValue;
        }
    }
}
