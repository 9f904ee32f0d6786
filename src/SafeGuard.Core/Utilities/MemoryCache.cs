/*
 * Keeps each value with an expiry time in a two-level concurrent map, section name then key, and
 * the flat overloads store everything under one fixed section. Expiry is checked only when an
 * entry is read: an expired entry is removed then, and nothing else removes it. A read that asks
 * for a type the stored value does not have returns false and leaves the entry in place.
 */
using System.Collections.Concurrent;

namespace SafeGuard.Core.Utilities
{
    /// <summary>
    /// In-memory cache for the app session. Values are kept as live objects and
    /// expire a fixed time after they were written.
    /// </summary>
    public class MemoryCache : ISectionableCache, ICacheStorage
    {
        private const string _FLAT_SECTION = "";
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, (object Value, DateTime Expires)>> _sections = new();

        public void Write(string section, string key, object value, TimeSpan expiry)
        {
            // Writing a key again replaces its value and restarts its expiry: a 5-minute expiry
            // written at time t lasts until t plus 5 minutes.
            _sections.GetOrAdd(section, _ => new())[key] = (value, DateTime.UtcNow + expiry);
        }

        public T Read<T>(string section, string key, T defaultValue)
        {
            return Read(section, key, out T value) ? value : defaultValue;
        }

        public bool Read<T>(string section, string key, out T value)
        {
            value = default;
            if (_sections.TryGetValue(section, out var entries) && entries.TryGetValue(key, out var entry))
            {
                if (entry.Expires <= DateTime.UtcNow)
                {
                    // This overload removes the key only if its entry still equals the expired
                    // one, so a fresh value another thread wrote meanwhile is kept.
                    entries.TryRemove(new KeyValuePair<string, (object, DateTime)>(key, entry));
                }
                else if (entry.Value is T typed)
                {
                    value = typed;
                    return true;
                }
            }
            return false;
        }

        public bool Exists(string section)
        {
            // Expired entries count as absent here but are not removed, so a section whose entries
            // have all expired gives false yet still appears in GetSections.
            return _sections.TryGetValue(section, out var entries) && entries.Values.Any(e => e.Expires > DateTime.UtcNow);
        }

        public void Clear(string section)
        {
            // Removing a section that does not exist does nothing.
            _sections.TryRemove(section, out _);
        }

        public IEnumerable<string> GetSections()
        {
            // Copies the names into a list, so later writes or clears do not change the result.
            return _sections.Keys.ToList();
        }

        public void Write(string key, object value, TimeSpan expiry)
        {
            Write(_FLAT_SECTION, key, value, expiry);
        }

        public T Read<T>(string key, T defaultValue)
        {
            return Read(_FLAT_SECTION, key, defaultValue);
        }

        public bool Read<T>(string key, out T value)
        {
            return Read(_FLAT_SECTION, key, out value);
        }
    }
}
