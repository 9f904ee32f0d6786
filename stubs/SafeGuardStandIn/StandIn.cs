// Stands in for the SafeGuard cloud and NVRs: starts each on its own loopback port (Kestrel, 127.0.0.1 only).
using System.Net;

namespace SafeGuardStandIn
{
    public sealed class StandIn : IAsyncDisposable
    {
        private readonly List<WebApplication> _apps = new List<WebApplication>();

        private StandIn()
        {
        }

        public CloudService Cloud { get; } = new CloudService();
        public List<NvrDevice> Nvrs { get; } = new List<NvrDevice>();
        public string CloudUrl => Cloud.Url;

        /// <summary>
        /// Start the cloud on cloudPort and one NVR per port (serial numbers SG1000, SG1001, ...). Port 0 picks a free port;
        /// the Port and Url properties report the real ones. The NVRs are registered in the cloud's device monitor.
        /// </summary>
        public static async Task<StandIn> StartAsync(int cloudPort, params int[] nvrPorts)
        {
            var stand_in = new StandIn();
            try
            {
                for (int i = 0; i < nvrPorts.Length; i++)
                {
                    var nvr = new NvrDevice("SG" + (1000 + i)) { Cloud = stand_in.Cloud };
                    nvr.Port = await stand_in._StartAppAsync(nvrPorts[i], nvr.MapRoutes);
                    nvr.Url = "http://127.0.0.1:" + nvr.Port;
                    stand_in.Nvrs.Add(nvr);
                    stand_in.Cloud.RelayedNvrs.Add(nvr);
                    stand_in.Cloud.Devices[nvr.SerialNumber] = new MonitoredDevice(i + 1, nvr.SerialNumber, "127.0.0.1", nvr.Port, nvr.Version);
                }
                stand_in.Cloud.Port = await stand_in._StartAppAsync(cloudPort, stand_in.Cloud.MapRoutes);
                stand_in.Cloud.Url = "http://127.0.0.1:" + stand_in.Cloud.Port;
            }
            catch
            {
                await stand_in.DisposeAsync();
                throw;
            }

            Console.WriteLine($"SafeGuard stand-in: cloud {stand_in.CloudUrl}");
            foreach (var nvr in stand_in.Nvrs)
            {
                Console.WriteLine($"SafeGuard stand-in: NVR {nvr.SerialNumber} on {nvr.Url} (host 127.0.0.1, port {nvr.Port}), version {nvr.Version}, users "
                    + string.Join(", ", nvr.Users.Select(u => $"{u.Username}/{u.Password}{(u.AuthorityLevel == 0 ? " (administrator)" : "")}")));
            }
            return stand_in;
        }

        /// <summary>Completes when the servers are asked to stop (Ctrl+C, SIGTERM)</summary>
        public Task WaitForShutdownAsync()
        {
            return Task.WhenAny(_apps.Select(app => app.WaitForShutdownAsync()));
        }

        public async ValueTask DisposeAsync()
        {
            foreach (var app in _apps)
            {
                await app.StopAsync();
                await app.DisposeAsync();
            }
            _apps.Clear();
        }

        private async Task<int> _StartAppAsync(int port, Action<WebApplication> map_routes)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddCors();
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);

            var app = builder.Build();
            app.UseCors(policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
            map_routes(app);
            _apps.Add(app);
            await app.StartAsync();
            return new Uri(app.Urls.First()).Port;
        }
    }
}
