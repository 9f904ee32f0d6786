using static SafeGuardWebApp.BaseRemoteCalls;
using Safeguard.NVR.Core.LegacyInteractions;

namespace SafeGuardWebApp
{
    /// <summary>
    /// Per-user identity, stored sites, per-site data and application settings.
    /// </summary>
    public interface ISafeGuardConfiguration
    {
        void SetUserID(string userID, string username);

        Task StashUserID( string userID, string username);

        Task UnStashUserID();

        string GetUserID();

        string GetUserName();
        Task SaveSite(ConnectionInformation connection);
        Task<ConnectionInformation?> LoadSiteById(string id);
        Task DeleteSiteByID(string siteid);
        Task<List<ConnectionInformation>?> LoadSites();
        Task SaveSites(List<ConnectionInformation> connections);
        /// <summary>
        /// AddEditSite passes the edited site's own key as ignore_this_siteid, and an empty string
        /// for a new or copied site.
        /// </summary>
        Task<bool> SiteExists(string site_name, string ignore_this_siteid);
        /// <summary>
        /// Retrieves data that belongs to a specific site only.
        /// Calls RunOnUI under the covers, since this needs to use JS communication
        /// if some specific data needs to be fetched for each useror site
        /// it is a good idea to take a look at the enumeration SitedDataEnumeration to see if it is there first.
        /// If it is not there, add it there.
        /// 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="connection_id">guid of the connection</param>
        /// <param name="name">name of the enumeration as stored in SitedDataEnumeration</param>
        /// <param name="default_value">to be returned if the value is not found or incorrect type</param>
        /// <returns></returns>
        Task<T?> GetSiteData<T>(string connection_id, SitedDataEnumeration name, T? default_value = default);

        /// <summary>
        /// Sets the value of the requested field in the currently selected site
        /// If no site is selected the function fails silently.
        /// </summary>
        /// <typeparam name="T">Any type that has a ToString and can then be used through Convert.ChangeType</typeparam>
        /// <param name="name">name of the enumeration as stored in SitedDataEnumeration</param>
        /// <param name="data">Variable to store in dictionary</param>
        /// <returns></returns>
        Task SetSiteData<T>(string connection_id, SitedDataEnumeration name, T data);
        /// <summary>
        /// Returns true if stored data exists
        /// </summary>
        /// <param name="name">name of the enumeration as stored in SitedDataEnumeration</param>
        /// <returns></returns>
        Task<bool> SiteDataExists(string connection_id, SitedDataEnumeration name);
        Task UpdateSite(ConnectionInformation connection);

        Task<SystemConfigurationSettings?> LoadAppSettings();
        Task SaveAppSettings(SystemConfigurationSettings settings);
    }

    // The data saved per-site on the client.
    // Use it sparingly, if some data is needed BEFORE the site is chosen definitely refrain, use setting instead
    // But if some data is used in many site specific instances, this is the way to save it site specifically,
    // without having to pollute the ConnectionInformation / Site structure
    // ALWAYS check that GetSiteData does not contain the information you need before using this
    public enum SitedDataEnumeration
    {
        /// <summary>
        /// Members serve as keys for stored data. AddEditSite stores ConnectionGroupID under the
        /// user ID and SiteGroups under a fixed key, not under a connection ID.
        /// </summary>
        DisplayCameras = 0,
        CameraPositions = 1,
        UserID = 2,
        Username = 3,
        SplitModeParams = 4,
        LegacySearch = 5,
        SearchResolution = 6,
        SiteGroups = 7,
        ConnectionGroupID = 8
    }
}
