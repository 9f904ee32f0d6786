// Stands in for the SafeGuard cloud and NVRs. Usage: dotnet run --project stubs/SafeGuardStandIn [-- cloudPort nvrPort...]
using SafeGuardStandIn;

int cloud_port = args.Length > 0 ? int.Parse(args[0]) : 5080;
int[] nvr_ports = args.Length > 1 ? args.Skip(1).Select(int.Parse).ToArray() : new[] { 1000, 1001 };

await using var stand_in = await StandIn.StartAsync(cloud_port, nvr_ports);
Console.WriteLine("Press Ctrl+C to stop.");
await stand_in.WaitForShutdownAsync();
