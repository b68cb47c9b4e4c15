using System.Collections.Generic;

namespace Jallero.HandySafe.WP7CommSvc
{
    /// <summary>
    /// Dictionary operations that lock the dictionary itself.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Sets the value of the key, replacing any value it had.
        /// </summary>
        public static void SafeAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            lock (dictionary)
            {
                dictionary[key] = value;
            }
        }

        /// <summary>
        /// Removes the key if it is there.
        /// </summary>
        public static void SafeRemove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            lock (dictionary)
            {
                dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Returns the value of the key, or the default value when the key is missing.
        /// </summary>
        public static TValue SafeGet<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            lock (dictionary)
            {
                TValue value;
                dictionary.TryGetValue(key, out value);
                return value;
            }
        }
    }
}
