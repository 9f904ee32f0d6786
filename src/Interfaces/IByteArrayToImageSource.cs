/*
 * Contract for turning a byte array into a URL string, optionally through a JavaScript module
 * reference.
 */
using Microsoft.JSInterop;

namespace SafeGuardWebApp
{
    public interface IByteArrayToImageSource
    {
        string GetURL(byte[] bytes, IJSObjectReference? module = null);
        Task<string> GetURLAsync(byte[] bytes, IJSObjectReference? module = null);
    }
}
