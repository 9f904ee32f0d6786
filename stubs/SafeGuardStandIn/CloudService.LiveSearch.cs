// Stands in for the SafeGuard cloud's relay to NVRs ("SERIAL@gateway" hosts), its video clip storage and the clip share page.
using System.Collections.Concurrent;
using System.Net;

namespace SafeGuardStandIn
{
    /// <summary>A clip made by an NVR bookmark</summary>
    public record CloudClip(string Filename, string Serialnumber, int CameraNumber, string CameraName, DateTime StartTime, int Duration, DateTime Created);

    public partial class CloudService
    {
        public static readonly TimeSpan RELAY_TOKEN_LIFETIME = TimeSpan.FromHours(1);
        public static readonly TimeSpan CLIP_PROCESSING_TIME = TimeSpan.FromSeconds(20);
        private static readonly string[] _forwarded_response_headers = { "Content-Type", "Content-Length", "Content-Range", "Accept-Ranges", "Last-Modified", "ETag" };

        /// <summary>The NVRs connected to the relay: it reaches them even where their monitored address does not answer</summary>
        public List<NvrDevice> RelayedNvrs { get; } = new List<NvrDevice>();

        /// <summary>Relay tokens (ServiceBusAuthorization) -> serial number and expiry</summary>
        private readonly ConcurrentDictionary<string, (string Serial, DateTime Expires)> _relay_tokens = new ConcurrentDictionary<string, (string, DateTime)>();

        public ConcurrentDictionary<string, CloudClip> Clips { get; } = new ConcurrentDictionary<string, CloudClip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Store a new clip (in progress for CLIP_PROCESSING_TIME); returns its file name</summary>
        public string AddClip(string serial, int camera_number, string camera_name, DateTime start, int duration_minutes)
        {
            string filename = $"{serial}_cam{camera_number}_{start:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.mp4";
            Clips[filename] = new CloudClip(filename, serial, camera_number, camera_name, start, duration_minutes, DateTime.Now);
            return filename;
        }

        partial void _MapLiveSearchRoutes(WebApplication app)
        {
            // SGAzure.ServiceBus.Relay.GetHttpRelayInfo: the proxy address of the NVR method and a fresh token
            app.MapGet("/relay/{serial}", (string serial, string? method) =>
            {
                var device = Devices.GetValueOrDefault(serial);
                if (device == null)
                {
                    return Results.Json(new Dictionary<string, string> { ["resourceuri_proxy"] = "", ["ServiceBusAuthorization"] = "" });
                }
                foreach (var expired in _relay_tokens.Where(t => t.Value.Expires < DateTime.Now).ToList())
                {
                    _relay_tokens.TryRemove(expired.Key, out _);
                }
                string token = "SharedAccessSignature sr=" + device.SerialNumber + ";sig=" + Guid.NewGuid().ToString("N");
                _relay_tokens[token] = (device.SerialNumber, DateTime.Now + RELAY_TOKEN_LIFETIME);
                return Results.Json(new Dictionary<string, string>
                {
                    ["resourceuri_proxy"] = $"{Url}/relay/{device.SerialNumber}/framegrab/{(method ?? string.Empty).TrimEnd('~').TrimStart('/')}",
                    ["ServiceBusAuthorization"] = token,
                });
            });

            app.MapMethods("/relay/{serial}/framegrab/{**path}", new[] { "GET", "POST" }, _ForwardRelayAsync);

            // SGAzure.Video.VideoClipStorage
            app.MapGet("/clips/{serial}", (string serial) => Results.Json(Clips.Values.Where(c => string.Equals(c.Serialnumber, serial, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Created).Select(c => new
            {
                c.Filename, InProgress = DateTime.Now - c.Created < CLIP_PROCESSING_TIME, ImageURL = $"{Url}/clips/image/{Uri.EscapeDataString(c.Filename)}",
                c.StartTime, c.CameraName, c.CameraNumber, c.Duration, ClipSize = $"{new FileInfo(NvrDevice.RecordingPath).Length / 1024} KB", c.Serialnumber,
                URL = $"{Url}/clips/video/{Uri.EscapeDataString(c.Filename)}", SubtitleFileURL = $"{Url}/clips/vtt/{Uri.EscapeDataString(c.Filename)}",
            })));

            app.MapDelete("/clips", (string? filename) => Clips.TryRemove(filename ?? string.Empty, out _) ? Results.Text("true") : Results.NotFound());

            app.MapGet("/clips/video/{filename}", (string filename) => Clips.ContainsKey(filename) ? Results.File(NvrDevice.RecordingPath, "video/mp4", enableRangeProcessing: true) : Results.NotFound());

            app.MapGet("/clips/image/{filename}", (string filename) =>
            {
                var clip = Clips.GetValueOrDefault(filename);
                return clip == null ? Results.NotFound() : Results.Bytes(StandInImage.Png(clip.CameraNumber, clip.StartTime, 320, 240), "image/png");
            });

            // One cue per second of the recording: the recorded time
            app.MapGet("/clips/vtt/{filename}", (string filename) =>
            {
                var clip = Clips.GetValueOrDefault(filename);
                if (clip == null)
                {
                    return Results.NotFound();
                }
                var vtt = new System.Text.StringBuilder("WEBVTT\n\n");
                for (int s = 0; s < NvrDevice.FILE_SECONDS; s++)
                {
                    vtt.Append($"00:00:{s:00}.000 --> 00:{(s + 1) / 60:00}:{(s + 1) % 60:00}.000\n{clip.StartTime.AddSeconds(s).ToString(NvrDevice.NVR_TIME_FORMAT)}\n\n");
                }
                return Results.Text(vtt.ToString(), "text/vtt");
            });

            // NVR_VIDEOCLIP_SHARE_URL: ?extlink=1&serialnumber&url&vtt&start&name&number&duration (ClipViewer._BuildClipUrl)
            app.MapGet("/clipshare", (HttpRequest request) =>
            {
                string Query(string name) => WebUtility.HtmlEncode(request.Query[name].ToString());
                string html = $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>SafeGuard video clip</title></head>\n<body style=\"font-family:sans-serif\">\n"
                    + $"<h3>{Query("name")} (camera {Query("number")}, {Query("serialnumber")})</h3>\n<p>{Query("start")}, {Query("duration")}</p>\n"
                    + $"<video controls autoplay muted style=\"max-width:100%\" src=\"{Query("url")}\" crossorigin=\"anonymous\"><track default kind=\"subtitles\" label=\"Time\" src=\"{Query("vtt")}\"></video>\n</body></html>";
                return Results.Content(html, "text/html");
            });
        }

        /// <summary>
        /// /relay/{serial}/framegrab/... with a valid ServiceBusAuthorization (header, or query for the MP4 URL of AddHeadersToUrlForServiceWorker):
        /// forwarded to the NVR's /framegrab/... with the session_id; the NVR's answer is passed back.
        /// </summary>
        private async Task _ForwardRelayAsync(HttpContext context, string serial)
        {
            string token = context.Request.Headers["ServiceBusAuthorization"].ToString();
            if (token.Length == 0)
            {
                token = context.Request.Query["ServiceBusAuthorization"].ToString().Replace("[sb_and]", "&").Replace("[sb_eq]", "=").Replace("[sb_sp]", " ").Replace("[sb_pe]", "%");
            }
            var device = Devices.GetValueOrDefault(serial);
            if (device == null || !_relay_tokens.TryGetValue(token, out var granted) || granted.Expires < DateTime.Now || !string.Equals(granted.Serial, device.SerialNumber, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 401;
                await context.Response.WriteAsync("Invalid ServiceBusAuthorization");
                return;
            }

            string path = context.Request.Path.Value!;
            path = path.Substring(path.IndexOf("/framegrab/", StringComparison.OrdinalIgnoreCase));
            string nvr_url = RelayedNvrs.FirstOrDefault(n => n.SerialNumber == device.SerialNumber)?.Url ?? $"http://{device.IP}:{device.Port}";
            using var forward = new HttpRequestMessage(new HttpMethod(context.Request.Method), nvr_url + path + context.Request.QueryString);
            if (HttpMethods.IsPost(context.Request.Method))
            {
                forward.Content = new StreamContent(context.Request.Body);
                forward.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType ?? "application/json");
            }
            string session_id = context.Request.Headers["session_id"].ToString();
            session_id = session_id.Length > 0 ? session_id : context.Request.Query["session_id"].ToString();
            if (session_id.Length > 0)
            {
                forward.Headers.TryAddWithoutValidation("session_id", session_id);
            }
            if (context.Request.Headers.Range.Count > 0)
            {
                forward.Headers.TryAddWithoutValidation("Range", context.Request.Headers.Range.ToString());
            }

            HttpResponseMessage response;
            try
            {
                response = await _nvr_client.SendAsync(forward, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                context.Response.StatusCode = 502;
                await context.Response.WriteAsync($"NVR {device.SerialNumber} not reachable");
                return;
            }
            using (response)
            {
                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content.Headers).Where(h => _forwarded_response_headers.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                {
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }
                await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
            }
        }
    }
}
