// Stand-in for the SafeGuard cloud SDK: video clips stored in the cloud per device.
using SGAzure.WebAPI;

namespace SGAzure.Video
{
    public class VideoClipStorage
    {
        public class ClipItem
        {
            public ClipItem()
            {
            }

            public ClipItem(string filename)
            {
                Filename = filename;
            }

            public string Filename { get; set; } = string.Empty;
            public bool InProgress { get; set; }
            public string ImageURL { get; set; } = string.Empty;
            public DateTime StartTime { get; set; }
            public string CameraName { get; set; } = string.Empty;
            public int CameraNumber { get; set; }
            public int Duration { get; set; }
            public string ClipSize { get; set; } = string.Empty;
            public string Serialnumber { get; set; } = string.Empty;
            public string URL { get; set; } = string.Empty;
            public string SubtitleFileURL { get; set; } = string.Empty;
        }

        /// <summary>GET /clips/{serial}: never null</summary>
        public static async Task<List<ClipItem>> GetClipIndexesAsync(string serial)
        {
            return await Common.CloudAsync<List<ClipItem>>(HttpMethod.Get, "/clips/" + Common.Segment(serial)) ?? new List<ClipItem>();
        }

        /// <summary>DELETE /clips?filename=...: true when deleted</summary>
        public static async Task<bool> DeleteClipAsync(string filename)
        {
            return await Common.CloudAsync<string>(HttpMethod.Delete, "/clips?filename=" + Uri.EscapeDataString(filename ?? string.Empty)) != null;
        }
    }
}
