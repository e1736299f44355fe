// Stand-in for the phone platform: the app's settings, kept in memory for the life of the process.
using System.Collections.Generic;

namespace System.IO.IsolatedStorage
{
    public class IsolatedStorageSettings
    {
        public static readonly IsolatedStorageSettings ApplicationSettings = new IsolatedStorageSettings();

        private Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key]
        {
            get { return this.values[key]; }
            set { this.values[key] = value; }
        }

        public bool Contains(string key)
        {
            return this.values.ContainsKey(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            if (this.values.TryGetValue(key, out stored) && stored is T)
            {
                value = (T)stored;
                return true;
            }
            value = default(T);
            return false;
        }

        public void Add(string key, object value)
        {
            this.values.Add(key, value);
        }

        public bool Remove(string key)
        {
            return this.values.Remove(key);
        }

        /// <summary>
        /// Empty here, so values last only for the process; the phone's Save writes them to
        /// isolated storage.
        /// </summary>
        public void Save()
        {
        }
    }
}
