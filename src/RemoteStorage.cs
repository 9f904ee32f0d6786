/*
 * Stores named values as JSON records in Azure table storage under the current Location, with a
 * sectionable cache in front. Reads check the cache first and fall back to the table; a missing
 * record, bad JSON or a null result gives the caller's default. Writes serialize and save, and
 * only on success cache the original object. The cache holds one dictionary per Location keyed by
 * name, written with a five-minute timeout. Without a Location, Read returns the default and Write
 * and Remove return false.
 */
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Text.Json;
using System.Threading.Tasks;
using SGAzure;

namespace SafeGuardWebApp
{
    public class RemoteStorage : IRemoteStorage
    {
        public string Location { get; set; }
        /// <summary>
        /// Cache section name; each Location's entries sit under it as one Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        private string _CACHE_SECTION = "remote_storage_cache_v1";
        private TimeSpan _CACHE_TIMEOUT = TimeSpan.FromMinutes(5);
        private JsonSerializerOptions _json_options = new JsonSerializerOptions { IncludeFields = true };

        private ILogger _logger;
        private ISectionableCache _cache;

        public RemoteStorage(ISectionableCache cache, ILogger logger)
        {
            _logger = logger;
            _cache = cache;
        }

        public async Task<T> Read<T>(string name, T defaultValue)
        {
            T ret = defaultValue;

            if (!string.IsNullOrEmpty(Location))
            {
                T data;
                // Values read from the table are not put into the cache here; only Write adds
                // cache entries.
                if (!_GetFromCache(name, out data))
                {
                    var storage = await SGAzure.TableStorage.GetRecordAsync(Location, name, _logger);
                    if (storage != null && !string.IsNullOrEmpty(storage.Data))
                    {
                        try
                        {
                            ret = JsonSerializer.Deserialize<T>(storage.Data, _json_options);
                            // Deserializing the JSON literal null yields null for reference types,
                            // so the default is restored.
                            if (ret == null)
                            {
                                ret = defaultValue;
                            }
                        }
                        catch (Exception e)
                        {
                            _logger?.Write(Loglevel.Info, "RemoteStorage", "Read", name + " : " + e.Message);
                            ret = defaultValue;
                        }
                    }
                }
                else
                {
                    ret = data;
                }

                return ret;
            }
            return ret;
        }

        public async Task<bool> Remove(string name)
        {
            bool success = false;

            if (!string.IsNullOrEmpty(Location))
            {
                success = await SGAzure.TableStorage.DeleteRecordAsync(Location, name);
                _RemoveFromCache(name);
            }

            return success;
        }

        public async Task<bool> Write(string name, object value)
        {
            bool success = false;

            if (!string.IsNullOrEmpty(Location))
            {
                var json = string.Empty;
                try
                {
                    // If the value can't be serialized, the error is logged and false is returned
                    // without touching the table or cache.
                    json = JsonSerializer.Serialize(value, _json_options);
                    success = true;
                }
                catch (Exception e)
                {
                    _logger?.Write(Loglevel.Info, "RemoteStorage", "Write", name + " : " + e.Message);
                }

                if (success)
                {
                    success = await SGAzure.TableStorage.SaveRecordAsync(Location, name, json);
                }

                if (success)
                {
                    // The cache keeps the object itself, not its JSON, so a later cached Read
                    // returns that same instance.
                    _WriteToCache(name, value);
                }
            }

            return success;
        }

        private bool _GetFromCache<T>(string name, out T result)
        {
            result = default(T);
            bool ret = false;
            var cached_data = new Dictionary<string, object>();
            ret = _cache.Read(_CACHE_SECTION, Location, out cached_data);

            if (ret)
            {
                ret = cached_data.ContainsKey(name);
            }
            if (ret)
            {
                // The cached object must be of type T, or this reports a miss and Read goes to the
                // table. For example, a List<int> cached under "ids" is a hit for Read<List<int>>
                // but a miss for Read<int[]>.
                ret = cached_data[name] is T;
                if(ret)
                {
                    result = (T)cached_data[name];
                }
            }

            return ret;
        }

        private void _WriteToCache<T>(string name, T data)
        {
            var cached_data = new Dictionary<string, object>();
            // Read-modify-write of the whole per-Location dictionary, written back with the
            // five-minute timeout.
            if (!_cache.Read(_CACHE_SECTION, Location, out cached_data))
            {
                cached_data = new Dictionary<string, object>();
            }

            cached_data[name] = data;

            _cache.Write(_CACHE_SECTION, Location, cached_data, _CACHE_TIMEOUT);
        }

        private void _RemoveFromCache(string name)
        {
            var cached_data = new Dictionary<string, object>();
            if (_cache.Read(_CACHE_SECTION, Location, out cached_data))
            {
                if (cached_data.ContainsKey(name))
                {
                    cached_data.Remove(name);
                    // Written back only when an entry was actually removed; a missing name leaves
                    // the cached dictionary as it was.
                    _cache.Write(_CACHE_SECTION, Location, cached_data, _CACHE_TIMEOUT);
                }
            }

        }

        public async Task<bool> Exists(string name)
        {
            // With T as object, any cached entry counts as a hit. Otherwise a record counts only
            // when its Data is non-empty.
            bool ret = _GetFromCache(name, out object _);

            if (!ret)
            {
                var storage = await SGAzure.TableStorage.GetRecordAsync(Location, name, _logger);
                ret = storage != null && !string.IsNullOrEmpty(storage.Data);
            }

            return ret;
        }
    }
}
