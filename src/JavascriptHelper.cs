/*
 * Forwards C# calls to browser functions through IJSRuntime, building each function path by
 * putting the shared JS_OBJECT prefix before the function name. Methods that return a value
 * substitute an empty ViewportSize or an empty string when the JS result comes back null, so
 * callers never get null. ShowDialog can pass JS a DotNetObjectReference to a
 * DialogClosedCallback, and JS can then call DialogClosed on it. DialogClosed runs the caller's
 * handler and then disposes that reference.
 */
#nullable enable
using Microsoft.JSInterop;

namespace SafeGuardWebApp
{
    /// <summary>
    /// Thin wrapper over the browser functions in wwwroot/js/sghelper.js (window.sgHelper).
    /// </summary>
    public class JavascriptHelper
    {
        /// <summary>
        /// Filled by JSON deserialization of the JS result and also reused for a video's source
        /// size; both values stay 0 when the fallback instance is returned.
        /// </summary>
        public record ViewportSize
        {
            public int Width { get; set; }
            public int Height { get; set; }
        }

        /// <summary>
        /// The trailing dot lets a bare function name be appended, e.g. "sgHelper." +
        /// "getViewportSize" gives "sgHelper.getViewportSize", which JS interop resolves from
        /// window.
        /// </summary>
        private const string JS_OBJECT = "sgHelper.";

        private readonly IJSRuntime _js;

        public JavascriptHelper(IJSRuntime js)
        {
            _js = js;
        }

        #region Viewport / elements
        public async Task<ViewportSize> GetViewportSize()
        {
            // When the JS result deserializes to null, the caller gets a 0 by 0 size instead of
            // null.
            return await _js.InvokeAsync<ViewportSize>(JS_OBJECT + "getViewportSize") ?? new ViewportSize();
        }

        public async Task<bool> IsElementVisible(string id)
        {
            return await _js.InvokeAsync<bool>(JS_OBJECT + "isElementVisible", id);
        }

        public async Task ScrollTo(string id)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "scrollToElement", id);
        }

        public async Task DragToScroll(string id)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "dragToScroll", id);
        }

        public async Task<double> GetElementHeight(string id)
        {
            return await _js.InvokeAsync<double>(JS_OBJECT + "getElementHeight", id);
        }

        public async Task<double> GetSliderValue(string id)
        {
            return await _js.InvokeAsync<double>(JS_OBJECT + "getSliderValue", id);
        }
        #endregion

        #region Dialogs / popovers / navigation bars
        /// <summary>
        /// Without onClose, null goes to JS in the callback slot, so no .NET object is exposed to
        /// the page.
        /// </summary>
        public async Task ShowDialog(string name, Func<string, Task>? onClose = null)
        {
            if (onClose == null)
            {
                await _js.InvokeVoidAsync(JS_OBJECT + "showDialog", name, null);
            }
            else
            {
                // Reference is assigned after construction because the callback needs its own
                // handle in order to dispose it in DialogClosed; the handle keeps the callback
                // reachable from JS until then.
                var callback = new DialogClosedCallback(onClose);
                callback.Reference = DotNetObjectReference.Create(callback);

                await _js.InvokeVoidAsync(JS_OBJECT + "showDialog", name, callback.Reference);
            }
        }

        public async Task CloseDialog(string name)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "closeDialog", name);
        }

        public async Task ShowRootDialog()
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "showRootDialog");
        }

        public async Task CloseRootDialog()
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "closeRootDialog");
        }

        public async Task EnablePopover()
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "enablePopovers");
        }

        public async Task ShowPopover(string id)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "showPopover", id);
        }

        public async Task HidePopover(string id)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "hidePopover", id);
        }

        /// <summary>
        /// Enums are sent as ints in declaration order, e.g. NavigationBarType.Top is 1 and
        /// FadeType.Fade is 1 (In shares 0 with UnFade).
        /// </summary>
        public async Task NavigationBarFade(NavigationUI.NavigationBarType bar, NavigationUI.FadeType fade)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "navigationBarFade", (int)bar, (int)fade);
        }
        #endregion

        #region Video player
        public async Task<ViewportSize> GetVideoPlayerSourceSize(string videoId)
        {
            // Same null fallback as GetViewportSize, giving 0 by 0 when JS returns null.
            return await _js.InvokeAsync<ViewportSize>(JS_OBJECT + "getVideoSourceSize", videoId) ?? new ViewportSize();
        }

        public async Task VideoPlayerPlaybackRate(string videoId, double rate)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "setVideoPlaybackRate", videoId, rate);
        }

        public async Task VideoPlayerPlay(string videoId)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "playVideo", videoId);
        }

        public async Task VideoPlayerPause(string videoId)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "pauseVideo", videoId);
        }

        public async Task<double> GetVideoPlayerCurrentTime(string videoId)
        {
            return await _js.InvokeAsync<double>(JS_OBJECT + "getVideoCurrentTime", videoId);
        }
        #endregion

        #region Misc
        /// <summary>
        /// AES-GCM, key = SHA-256("CALLENEX-Digital-vitals"), result = base64(iv[12] || ciphertext || tag[16]).
        /// </summary>
        public async Task<string> EncryptAsync(string plain)
        {
            // Returns an empty string rather than null when JS returns null.
            return await _js.InvokeAsync<string>(JS_OBJECT + "encrypt", plain) ?? string.Empty;
        }

        public async Task WebShare(string title, string text, string url)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "webShare", title, text, url);
        }

        public async Task OpenInNewWindow(string url)
        {
            await _js.InvokeVoidAsync(JS_OBJECT + "openInNewWindow", url);
        }

        public async Task<string> GetCurrentPWAVerion()
        {
            // An empty string stands for a null result from JS.
            return await _js.InvokeAsync<string>(JS_OBJECT + "getCurrentPwaVersion") ?? string.Empty;
        }
        #endregion

        /// <summary>
        /// Called once by JS when the dialog raised 'hidden.bs.modal'.
        /// </summary>
        private sealed class DialogClosedCallback
        {
            /// <summary>
            /// The caller's handler, given the closed dialog's name.
            /// </summary>
            private readonly Func<string, Task> _on_close;

            /// <summary>
            /// Nullable because ShowDialog sets it only after the constructor has run.
            /// </summary>
            public DotNetObjectReference<DialogClosedCallback>? Reference { get; set; }

            public DialogClosedCallback(Func<string, Task> on_close)
            {
                _on_close = on_close;
            }

            [JSInvokable]
            public async Task DialogClosed(string name)
            {
                // The finally block disposes the reference whether or not the handler throws;
                // after that, JS can no longer reach this instance.
                try
                {
                    await _on_close(name);
                }
                finally
                {
                    Reference?.Dispose();
                }
            }
        }
    }
}
