// Stand-in for the SafeGuard cloud SDK: device-monitor records.
namespace SGAzure.AzureTable
{
    public class DeviceInformation
    {
        public int ID { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string InternalIP { get; set; } = string.Empty;
        public string ExternalIP { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string LastUpdateTime { get; set; } = string.Empty;
        public string MachineKey { get; set; } = string.Empty;
        public Dictionary<string, string>? Data { get; set; }

        public DateTime LastUpdateLocalTime()
        {
            DateTimeOffset time;
            return DateTimeOffset.TryParse(LastUpdateTime, out time) ? time.LocalDateTime : DateTime.MinValue;
        }
    }

    public class BasicDeviceInformation
    {
        public string IP { get; set; } = string.Empty;
        public string Port { get; set; } = string.Empty;
    }
}
