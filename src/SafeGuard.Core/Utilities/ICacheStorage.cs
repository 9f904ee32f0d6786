/*
 * A key-value cache with per-entry expiry, read with a default or a bool try-read.
 */
namespace SafeGuard.Core.Utilities
{
    public interface ICacheStorage
    {
        void Write(string key, object value, TimeSpan expiry);
        T Read<T>(string key, T defaultValue);
        bool Read<T>(string key, out T value);
    }
}
