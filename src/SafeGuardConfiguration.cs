/*
 * Central store for user identity, saved sites, per-site data and app settings. The user id and
 * name live in the cache's "global" section. Everything else goes through GetStorage, which picks
 * local storage when no user id is set and remote storage keyed by that id otherwise, with results
 * buffered in a "config_buffer" cache section for fifteen minutes. Site lists are read and written
 * whole: each add, update or delete loads the list, edits it and saves it back.
 */
using Microsoft.AspNetCore.Components;
using SafeGuard.Core.Utilities;
using SafeGuardWebApp.Pages;
using SGAzure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static SafeGuardWebApp.BaseRemoteCalls;

namespace SafeGuardWebApp
{
    public class SafeGuardConfiguration : ISafeGuardConfiguration
    {
        private IConfigurationStorageAsync _local_storage;
        private IConfigurationStorageAsync _remote_storage;
        private ISectionableCache _cache;
        private string _APP_SETTING_KEY = "global";
        private TimeSpan _CACHE_TIMEOUT = TimeSpan.FromMinutes(15);
        private string _CACHE_KEY = "config_buffer";

        public SafeGuardConfiguration(ILocalStorage local_storage, IRemoteStorage remote_storage, ISectionableCache cache)
        {
            _local_storage = local_storage;
            _remote_storage = remote_storage;
            _cache = cache;
        }

        public void SetUserID(string userid, string username = "")
        {
            // Changing the user clears the buffer so one user's cached sites and data are not
            // shown to the next. Setting the same id again keeps the buffered data.
            if (userid != GetUserID())
            {
                _cache.Clear(_CACHE_KEY);
            }
            // Kept for 100 days, far longer than the fifteen-minute buffer.
            _cache.Write(_APP_SETTING_KEY, SitedDataEnumeration.UserID.ToString(), userid, TimeSpan.FromDays(100));
            _cache.Write(_APP_SETTING_KEY, SitedDataEnumeration.Username.ToString(), username, TimeSpan.FromDays(100));
        }

        /// <summary>
        /// Stashed values go to local storage, so they outlive the cache. UnStashUserID reads them
        /// back, as empty strings if none were stashed, and applies them through SetUserID.
        /// </summary>
        public async Task StashUserID(string userid, string username = "")
        {
             await _local_storage.Write("stashed_userid", userid);
             await _local_storage.Write("stashed_username", username);
        }

        public async Task UnStashUserID()
        {
            var id = await _local_storage.Read("stashed_userid", string.Empty);
            var username = await _local_storage.Read("stashed_username", string.Empty);

            SetUserID(id, username);
        }

        public string GetUserID()
        {
            return _cache.Read(_APP_SETTING_KEY, SitedDataEnumeration.UserID.ToString(), string.Empty);
        }

        public string GetUserName()
        {
            return _cache.Read(_APP_SETTING_KEY, SitedDataEnumeration.Username.ToString(), string.Empty);
        }

        public async Task SaveSite(ConnectionInformation connection)
        {
            var sites = await LoadSites();
            var index = sites.FindIndex((s) => s.GetKey() == connection.GetKey());

            // Any site with the same key is removed first, so one key never has two entries. The
            // new version is appended, and LoadSites sorts by name later.
            if (index != -1)
            {
                sites.RemoveAt(index);
            }

            var key = connection.GetKey();

            sites.Add(connection);

            await SaveSites(sites);
        }

        public async Task<ConnectionInformation?> LoadSiteById(string id)
        {
            ConnectionInformation? connection = null;
            if (!string.IsNullOrEmpty(id))
            {
                var sites = await LoadSites();
                // Matches on ID, while the save, delete and name-check methods here match on
                // GetKey().
                var index = sites.FindIndex((s) => s.ID == id);

                if (index != -1)
                {
                    connection = sites[index];
                }
            }

            return connection;
        }

        public async Task DeleteSiteByID(string siteid)
        {
            var sites = await LoadSites();
            var index = sites.FindIndex((s) => s.GetKey() == siteid);

            if (index != -1)
            {
                sites.RemoveAt(index);
            }

            // The list is saved back even when no site matched.
            await SaveSites(sites);
        }

        public async Task<List<ConnectionInformation>> LoadSites()
        {
            var sites = new List<ConnectionInformation>();

            // A null default makes a cache miss read as null, which triggers the storage read
            // below.
            sites = _cache.Read<List<ConnectionInformation>?>(_CACHE_KEY, "sites", null);

            if (sites == null)
            {
                sites = await GetStorage().Read("sites", new List<ConnectionInformation>());
                if (sites != null)
                {
                    _cache.Write(_CACHE_KEY, "sites", sites, _CACHE_TIMEOUT);
                }
            }

            if (sites != null)
            {
                // Sorting builds a new list on each call; the cached list keeps its own order.
                sites = sites.OrderBy(s => s.SiteName).ToList();
            }
            else
            {
                sites = new List<ConnectionInformation>();
            }

            return sites;
        }

        public async Task SaveSites(List<ConnectionInformation> connections)
        {
            await GetStorage().Write("sites", connections);
            // Refreshes the buffer so the next LoadSites gets this list without a storage read.
            _cache.Write(_CACHE_KEY, "sites", connections, _CACHE_TIMEOUT);
        }

        public async Task<bool> SiteExists(string site_name, string ignore_this_siteid)
        {
            // Names are compared case-insensitively and trimmed, skipping the site whose key is
            // ignore_this_siteid. For example, " Home " matches "home" unless that site is the
            // ignored one.
            return (await LoadSites()).FindIndex(s => (s.SiteName.ToLower().Trim() == site_name.ToLower().Trim()) && s.GetKey() != ignore_this_siteid) > -1;
        }

        public async Task UpdateSite(ConnectionInformation connection)
        {
            // Nothing happens when no stored site has this ID. Otherwise the old entry is deleted
            // and the new one saved, which takes two full list saves.
            ConnectionInformation? site = await LoadSiteById(connection.GetKey());

            if (site != null)
            {
                await DeleteSiteByID(site.GetKey());
                await SaveSite(connection);
            }
        }

        public async Task SaveAppSettings(SystemConfigurationSettings settings)
        {
            await GetStorage().Write("settings", settings);
        }

        public async Task<SystemConfigurationSettings> LoadAppSettings()
        {
            return await GetStorage().Read("settings", new SystemConfigurationSettings());
        }

        public async Task<T?> GetSiteData<T>(string connection_id, SitedDataEnumeration name, T? default_value = default)
        {
            T? ret = default_value;

            // Keys join the connection id and the enum name; for id "42" and UserID the key is
            // "42.UserID".
            if (!_cache.Read<T?>(_CACHE_KEY, $"{connection_id}.{name}", out ret))
            {
                // A value type can't be null: read it with the caller's default
                ret = await GetStorage().Read<T?>($"{connection_id}.{name}", typeof(T).IsValueType ? default_value : default(T));
                if (ret != null)
                {
                    // Only non-null values are buffered, so a missing value is looked up in
                    // storage again on every call.
                    _cache.Write(_CACHE_KEY, $"{connection_id}.{name}", ret, _CACHE_TIMEOUT);
                }
                else
                {
                    ret = default_value;
                }
            }

            return ret;
        }

        /// <summary>
        /// Bypasses this class's buffer and asks the storage directly.
        /// </summary>
        public async Task<bool> SiteDataExists(string connection_id, SitedDataEnumeration name)
        {
            return await GetStorage().Exists($"{connection_id}.{name}");
        }

        public async Task SetSiteData<T>(string connection_id, SitedDataEnumeration name, T data)
        {
            await GetStorage().Write($"{connection_id}.{name}", data);
            _cache.Write(_CACHE_KEY, $"{connection_id}.{name}", data, _CACHE_TIMEOUT);
        }

        private IConfigurationStorageAsync GetStorage()
        {
            // With no user id the local storage is used. With one, Location is set to that id on
            // the single remote storage instance so its records are kept per user.
            IConfigurationStorageAsync storage = _local_storage;
            if (!string.IsNullOrEmpty(GetUserID()))
            {
                storage = _remote_storage;
                storage.Location = GetUserID();
            }

            return storage;
        }
    }
}
