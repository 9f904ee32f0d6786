/*
 * Turns image bytes into a `data:` URL holding the bytes as base64 and tagged as JPEG, so an `img`
 * element can show them with no server round trip.
 */
using Microsoft.JSInterop;

namespace SafeGuardWebApp
{
    public class ByteArrayToImageSourceUsingBase64 : IByteArrayToImageSource
    {
        public string GetURL(byte[] bytes, IJSObjectReference module = null)
        {
            var imageBase64Data = Convert.ToBase64String(bytes);
            // The MIME type is always `image/jpeg`, whatever format the bytes are in. Three bytes
            // become four base64 characters.
            return string.Format("data:image/jpeg;base64,{0}", imageBase64Data);
        }

        public async Task<string> GetURLAsync(byte[] bytes, IJSObjectReference module = null)
        {
            // This does the same work as `GetURL`, but on a thread-pool thread, so a large image
            // is encoded off the caller's thread.
            return await Task.Run(() =>
            {
                var imageBase64Data = Convert.ToBase64String(bytes);
                return string.Format("data:image/jpeg;base64,{0}", imageBase64Data);
            });

        }
    }
}
