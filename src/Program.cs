/*
 * Builds the WebAssembly host, mounts App at #app and HeadOutlet after head, and registers
 * services through AddServices with CloudAddress from configuration before running. Most services
 * are singletons for the lifetime of the app.
 */
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using NavigationUI;
using SafeGuard.Core.Utilities;
using SafeGuardWebApp;
using SafeGuardWebApp.Shared;
using ILogger = SafeGuard.Core.Utilities.Logging.ILogger;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
builder.RootComponents.Add<App>("#app");
builder.RootComponents.Add<HeadOutlet>("head::after");

Program.AddServices(builder.Services, builder.HostEnvironment.BaseAddress, builder.Configuration["CloudAddress"]);

await builder.Build().RunAsync();

public partial class Program
{
    /// <summary>
    /// Registers every injected type. The app and the tests both call this.
    /// </summary>
    public static void AddServices(IServiceCollection services, string baseAddress, string cloudAddress)
    {
        // A static assignment made before any service is constructed.
        SGAzure.WebAPI.Common.CloudAddress = cloudAddress;

        services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(baseAddress) });
        services.AddSingleton<ILogger, RemoteLogging>();
        // A single MemoryCache instance backs both cache interfaces, so entries written through
        // one can be read through the other.
        services.AddSingleton<MemoryCache>();
        services.AddSingleton<ISectionableCache>(sp => sp.GetRequiredService<MemoryCache>());
        services.AddSingleton<ICacheStorage>(sp => sp.GetRequiredService<MemoryCache>());
        services.AddSingleton<ILocalStorage, BrowserLocalStorage>();
        services.AddSingleton<IRemoteStorage, RemoteStorage>();
        services.AddSingleton<SafeGuardConfiguration>();
        // Resolves to the same SafeGuardConfiguration singleton as the concrete registration.
        services.AddSingleton<ISafeGuardConfiguration>(sp => sp.GetRequiredService<SafeGuardConfiguration>());
        services.AddSingleton<BaseRemoteCalls>();
        services.AddSingleton<RemoteCalls>();
        services.AddSingleton<FixedNavigationUI>();
        services.AddSingleton<PageManager>();
        services.AddSingleton<JavascriptHelper>();
        services.AddSingleton<MouseActivityMonitor>();
        services.AddSingleton<SystemConfigurationManager>();
        services.AddSingleton<IMenuBuilder, RootMenu>();
        services.AddSingleton<IDialogHelper, DialogHelper>();
        services.AddSingleton<IByteArrayToImageSource, ByteArrayToImageSourceUsingBase64>();
        services.AddSingleton<CameraSourceManager>();
        services.AddSingleton<ConnectionManager>();
        // Transient, so each injection gets its own Player with its own timer and connection id.
        services.AddTransient<Player>();
    }
}
