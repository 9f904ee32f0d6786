// Stand-in for the SafeGuard cloud SDK: the device monitor (serial number -> NVR address).
using SGAzure.AzureTable;
using SGAzure.WebAPI;

namespace SGAzure.DeviceUtilities
{
    public static class Monitor
    {
        public const string NOT_FOUND = "Serial Number Not Found";

        /// <summary>GET /monitor/basic/{serial}: never null; IP holds "Serial Number Not Found" when unknown or unreachable</summary>
        public static async Task<BasicDeviceInformation?> GetBasicDeviceAsync(string serial)
        {
            var device = await Common.CloudAsync<BasicDeviceInformation>(HttpMethod.Get, "/monitor/basic/" + Common.Segment(serial));
            return device ?? GetBasicDevice(serial);
        }

        /// <summary>A blocking network call is impossible in browser WASM: always not found</summary>
        public static BasicDeviceInformation GetBasicDevice(string serial)
        {
            return new BasicDeviceInformation { IP = NOT_FOUND, Port = string.Empty };
        }

        /// <summary>GET /monitor/verbose/{serial}: never null; Success=false with ErrorMessage when unknown or unreachable</summary>
        public static async Task<DeviceInformation?> GetVerboseDeviceAsync(string serial)
        {
            var device = await Common.CloudAsync<DeviceInformation>(HttpMethod.Get, "/monitor/verbose/" + Common.Segment(serial));
            return device ?? new DeviceInformation { Success = false, SerialNumber = serial, ErrorMessage = "Device monitor not reachable" };
        }
    }
}
