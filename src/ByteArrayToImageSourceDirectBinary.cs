/*
 * Produces an image URL for a byte array by passing the bytes to the `displayImage` function of a
 * JavaScript module and returning the string that function gives back.
 */
using Microsoft.JSInterop;
using SafeGuard.Core.Utilities;

namespace SafeGuardWebApp
{
    public class ByteArrayToImageSourceDirectBinary : IByteArrayToImageSource
    {
        public async Task<string> GetURLAsync(byte[] bytes, IJSObjectReference module = null)
        {
            // The module argument is needed here despite its null default; the first argument is a
            // fixed string and the second is the raw byte array.
            return await module.InvokeAsync<string>("displayImage", new object[] { "testimg" , bytes});
        }

        /// <summary>
        /// This explicit interface member is reachable only through an `IByteArrayToImageSource`
        /// reference, and it always throws.
        /// </summary>
        string IByteArrayToImageSource.GetURL(byte[] bytes, IJSObjectReference module)
        {
            throw new NotSupportedException();
        }
    }
}
