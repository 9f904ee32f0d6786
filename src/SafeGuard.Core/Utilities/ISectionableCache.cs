/*
 * An expiring cache grouped into named sections that can be listed, checked and cleared as a
 * whole.
 */
namespace SafeGuard.Core.Utilities
{
    public interface ISectionableCache
    {
        void Write(string section, string key, object value, TimeSpan expiry);
        T Read<T>(string section, string key, T defaultValue);
        bool Read<T>(string section, string key, out T value);
        bool Exists(string section);
        void Clear(string section);
        IEnumerable<string> GetSections();
    }
}
