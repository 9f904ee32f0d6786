extern alias standin;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NavigationUI;
using static SafeGuardWebApp.BaseRemoteCalls;
using SafeGuardWebApp.Shared;
using standin::SafeGuardStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafeGuardWebApp.Tests
{
    /// <summary>
    /// A bunit context holding the program's own registrations, with the browser's JS in loose mode,
    /// a localStorage that keeps what is written to it, and the browser's credential encryption.
    /// </summary>
    public abstract class AppTestContext : BunitContext
    {
        /// <param name="settings">What wwwroot/appsettings.json holds for the app.</param>
        protected AppTestContext(Dictionary<string, string> settings = null)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new() { ["CloudAddress"] = "http://127.0.0.1:9" }).Build();
            Services.AddSingleton<IConfiguration>(configuration);
            // Loose mode: JS calls with no setup return default values instead of failing the
            // test.
            JSInterop.Mode = JSRuntimeMode.Loose;
            JSInterop.AddInvocationHandler(new LocalStorageHandler(JSInterop));
            Program.AddServices(Services, "http://localhost/", configuration["CloudAddress"]);
            // This is registered after Program.AddServices, so it is the IJSRuntime the app
            // resolves. With Microsoft DI, the last registration wins.
            Services.AddSingleton<IJSRuntime>(new BrowserThreadJSRuntime(JSInterop.JSRuntime, _dispatcher));
            // Renders then use the same dispatcher as the JS calls. If bunit has no field by this
            // name, GetField gives null and the constructor throws.
            typeof(Bunit.Rendering.BunitRenderer).GetField("<Dispatcher>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Renderer, _dispatcher);
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so this is set before it is used
        /// above.
        /// </summary>
        private readonly BrowserThreadDispatcher _dispatcher = new BrowserThreadDispatcher();

        protected override void Dispose(bool disposing)
        {
            // bunit asks the dispatcher to dispose the components while it holds the lock each render takes: asked on the browser thread, no render there waits on it
            _dispatcher.InvokeAsync(() => Renderer.Dispose()).Wait();
            base.Dispose(disposing);
            // The dispatcher is disposed last, after the renderer and bunit's context.
            _dispatcher.Dispose();
            // Errors raised on the browser thread fail the test here, at dispose.
            Assert.Empty(_dispatcher.Errors);
        }

        protected NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

        /// <summary>What the browser's localStorage holds for a key.</summary>
        protected void StoreLocally(string key, string json)
        {
            // The write goes through the browser-thread runtime, so it is recorded where
            // LocalStorageHandler looks for it. It is not awaited.
            Services.GetRequiredService<IJSRuntime>().InvokeVoidAsync("localStorage.setItem", key, json);
        }

        /// <summary>Waits for the app to navigate to this address (relative to the app's base).</summary>
        protected void AssertNavigatedTo(string address, int seconds = 5)
        {
            // The result of SpinUntil is ignored. On timeout the assert below reports the actual
            // URI.
            SpinWait.SpinUntil(() => Navigation.Uri == "http://localhost/" + address, TimeSpan.FromSeconds(seconds));
            Assert.Equal("http://localhost/" + address, Navigation.Uri);
        }

        /// <summary>Waits for a state that shows in no render.</summary>
        protected static void AssertEventually(Func<bool> condition, int seconds = 5)
        {
            Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds)));
        }

        /// <summary>Renders a page inside the app's layout, as the router does.</summary>
        protected IRenderedComponent<MainLayout> RenderPage<TPage>(params (string Name, object Value)[] parameters) where TPage : IComponent
        {
            return Render<MainLayout>(p => p.Add(l => l.Body, b =>
            {
                b.OpenComponent<TPage>(0);
                foreach (var parameter in parameters)
                {
                    b.AddAttribute(1, parameter.Name, parameter.Value);
                }
                b.CloseComponent();
            }));
        }

        /// <summary>The button with this text inside the elements the selector finds.</summary>
        protected static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> cut, string scope, string text) where T : IComponent
        {
            // First throws when no button matches. That is why callers wrap it in WaitForAssertion
            // to retry.
            return cut.FindAll(scope + " button").First(b => b.TextContent.Trim() == text);
        }

        /// <summary>Clicks the button with this text, found and clicked in one go on the browser thread.</summary>
        protected static void Click<T>(IRenderedComponent<T> cut, string scope, string text) where T : IComponent
        {
            // Find and click run in one dispatcher call, so no render in between can replace the
            // element.
            cut.InvokeAsync(() => Button(cut, scope, text).Click()).Wait();
        }

        /// <summary>Finds and acts on elements in one go on the browser thread (pages that re-render all the time).</summary>
        protected static void Act<T>(IRenderedComponent<T> cut, Action action, int seconds = 5) where T : IComponent
        {
            // The action is retried until it throws nothing or the time runs out.
            cut.WaitForAssertion(() => cut.InvokeAsync(action).Wait(), TimeSpan.FromSeconds(seconds));
        }

        /// <summary>The browser hides the dialog: what JavascriptHelper.ShowDialog asked to hear of it is told.</summary>
        protected void DialogHidden(string name)
        {
            // Arguments[1] of the last showDialog call for this name is a DotNetObjectReference.
            // Its Value is the listener whose DialogClosed is invoked.
            var listener = JSInterop.Invocations["sgHelper.showDialog"].Last(i => (string)i.Arguments[0] == name).Arguments[1];
            var target = listener.GetType().GetProperty("Value").GetValue(listener);
            _dispatcher.InvokeAsync(() => (Task)target.GetType().GetMethod("DialogClosed").Invoke(target, new object[] { name })).Wait();
        }

        /// <summary>The input of the input group labelled with this text.</summary>
        protected static AngleSharp.Dom.IElement Field<T>(IRenderedComponent<T> cut, string label) where T : IComponent
        {
            // The label must match exactly after trimming. First throws if no group has it, and
            // the result is null if the group has no input or select.
            return cut.FindAll(".input-group").First(g => g.QuerySelector(".input-group-text")?.TextContent.Trim() == label).QuerySelector("input, select");
        }

        /// <summary>
        /// Makes the JS calls of the test's own thread on the browser thread, as the browser has only that one:
        /// bunit's JSInterop keeps its record of the calls without a lock.
        /// </summary>
        private class BrowserThreadJSRuntime : IJSRuntime
        {
            private readonly IJSRuntime _js;
            private readonly BrowserThreadDispatcher _dispatcher;

            public BrowserThreadJSRuntime(IJSRuntime js, BrowserThreadDispatcher dispatcher)
            {
                _js = js;
                _dispatcher = dispatcher;
            }

            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object[] args) => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object[] args)
            {
                // Calls already on the browser thread go straight through. Others are queued there
                // and their task is returned.
                return _dispatcher.CheckAccess() ? _js.InvokeAsync<TValue>(identifier, cancellationToken, args) : new ValueTask<TValue>(_dispatcher.InvokeAsync(() => _js.InvokeAsync<TValue>(identifier, cancellationToken, args).AsTask()));
            }
        }

        /// <summary>Answers localStorage.getItem with the last value setItem wrote for that key.</summary>
        private class LocalStorageHandler : JSRuntimeInvocationHandlerBase<string>
        {
            private readonly BunitJSInterop _interop;

            /// <summary>
            /// This matches only getItem and is not a catch-all handler.
            /// </summary>
            public LocalStorageHandler(BunitJSInterop interop) : base(i => i.Identifier == "localStorage.getItem", false)
            {
                _interop = interop;
            }

            protected override Task<string> HandleAsync(JSRuntimeInvocation invocation)
            {
                base.HandleAsync(invocation);
                // With no write for the key, the default invocation has null Arguments, so getItem
                // answers null, as a browser does for a missing key.
                var write = _interop.Invocations["localStorage.setItem"].LastOrDefault(i => Equals(i.Arguments[0], invocation.Arguments[0]));
                return Task.FromResult((string)write.Arguments?[1]);
            }
        }
    }

    /// <summary>
    /// A context whose cloud and NVRs are the stand-in server, started on free loopback ports.
    /// </summary>
    public abstract class StandInTestContext : AppTestContext, IClassFixture<StandInFixture>
    {
        protected StandInTestContext(StandInFixture fixture) : base(new()
        {
            ["CloudAddress"] = fixture.Server.CloudUrl,
            ["CounterNVR:Host"] = "127.0.0.1", ["CounterNVR:Port"] = fixture.Server.Nvrs[0].Port.ToString(), ["CounterNVR:Username"] = "admin", ["CounterNVR:Password"] = "admin"
        })
        {
            Server = fixture.Server;
            JSInterop.Setup<string>("sgHelper.encrypt", _ => true).SetResult(null);
            foreach (var text in new[] { "admin", "user", "wrong" })
            {
                JSInterop.Setup<string>("sgHelper.encrypt", text).SetResult(Encrypt(text));
            }
        }

        protected StandIn Server { get; }

        /// <summary>Saves a site on a stand-in NVR (or another host and port) as the site list would.</summary>
        protected ConnectionInformation SaveSite(string host = "127.0.0.1", int nvr = 0, string user = "admin", string password = "admin", int port = 0)
        {
            var site = new ConnectionInformation { SiteName = "Site " + Guid.NewGuid().ToString("N").Substring(0, 6), Host = host, Port = port == 0 ? Server.Nvrs[nvr].Port : port, Username = user, Password = password, CamerasPerRow = 2, ImageQuality = 3 };
            Services.GetRequiredService<ISafeGuardConfiguration>().SaveSite(site).Wait();
            return site;
        }

        /// <summary>The browser's EncryptAsync: AES-GCM with the SHA-256 of the shared key text, base64(iv, cipher, tag).</summary>
        private static string Encrypt(string text)
        {
            // "admin" gives 12 IV bytes, 5 cipher bytes and a 16-byte tag, which is 33 bytes or 44
            // base64 characters.
            byte[] iv = RandomNumberGenerator.GetBytes(12);
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] cipher = new byte[plain.Length];
            byte[] tag = new byte[16];
            using var aes = new AesGcm(SHA256.HashData(Encoding.UTF8.GetBytes(CloudService.ENCRYPT_KEY_TEXT)), 16);
            aes.Encrypt(iv, plain, cipher, tag);
            return Convert.ToBase64String(iv.Concat(cipher).Concat(tag).ToArray());
        }
    }

    public class StandInFixture : IAsyncLifetime
    {
        public StandIn Server { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 everywhere starts the cloud and two NVRs on free ports, read back as Nvrs[0]
            // and Nvrs[1].
            Server = await StandIn.StartAsync(0, 0, 0);
        }

        public async Task DisposeAsync()
        {
            await Server.DisposeAsync();
        }
    }
}
