/*
 * Stores values under names in the browser's localStorage through JS interop, serializing them
 * with System.Text.Json. Read and Write swallow every exception: Read then returns the default and
 * Write returns false. Exists does not catch, so interop failures reach its caller.
 */
using System.Text.Json;
using Microsoft.JSInterop;

namespace SafeGuard.Core.Utilities
{
    /// <summary>
    /// Keeps JSON documents in the browser's localStorage. Fields are included so that
    /// value tuples keep their items across a reload.
    /// </summary>
    public class BrowserLocalStorage : ILocalStorage
    {
        private static readonly JsonSerializerOptions _json_options = new JsonSerializerOptions { IncludeFields = true };
        private readonly IJSRuntime _js;

        public string Location { get; set; } = string.Empty;

        public BrowserLocalStorage(IJSRuntime js)
        {
            _js = js;
        }

        public async Task<T> Read<T>(string name, T defaultValue)
        {
            try
            {
                var json = await _js.InvokeAsync<string>("localStorage.getItem", name);
                if (!string.IsNullOrEmpty(json))
                {
                    // A missing or empty item returns defaultValue, and so does a stored JSON
                    // "null" for a reference type.
                    return JsonSerializer.Deserialize<T>(json, _json_options) ?? defaultValue;
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        public async Task<bool> Write(string name, object value)
        {
            try
            {
                await _js.InvokeVoidAsync("localStorage.setItem", name, JsonSerializer.Serialize(value, _json_options));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> Exists(string name)
        {
            // True only for a non-empty stored string.
            return !string.IsNullOrEmpty(await _js.InvokeAsync<string>("localStorage.getItem", name));
        }
    }
}
