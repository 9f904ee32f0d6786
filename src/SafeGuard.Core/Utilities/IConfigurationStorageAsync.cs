/*
 * Async named-value storage; ILocalStorage and IRemoteStorage add no members, so each can be
 * registered with its own implementation.
 */
namespace SafeGuard.Core.Utilities
{
    public interface IConfigurationStorageAsync
    {
        string Location { get; set; }
        Task<T> Read<T>(string name, T defaultValue);
        Task<bool> Write(string name, object value);
        Task<bool> Exists(string name);
    }

    public interface ILocalStorage : IConfigurationStorageAsync
    {
    }

    public interface IRemoteStorage : IConfigurationStorageAsync
    {
    }
}
