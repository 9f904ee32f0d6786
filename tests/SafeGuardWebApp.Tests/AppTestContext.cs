using Microsoft.Extensions.DependencyInjection;

namespace SafeGuardWebApp.Tests
{
    /// <summary>
    /// A bunit context holding the program's own registrations, with the browser's JS in loose mode.
    /// </summary>
    public abstract class AppTestContext : BunitContext
    {
        protected AppTestContext(string cloudAddress = "http://127.0.0.1:9")
        {
            JSInterop.Mode = JSRuntimeMode.Loose;
            Program.AddServices(Services, "http://localhost/", cloudAddress);
        }

        protected NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

        /// <summary>What the browser's localStorage holds for a key.</summary>
        protected void StoreLocally(string key, string json)
        {
            JSInterop.Setup<string>("localStorage.getItem", key).SetResult(json);
        }
    }
}
