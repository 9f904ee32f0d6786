// Stands in for the NVR cameras' pictures: a small PNG per camera and time (colour by camera, a bar moving with the seconds, the time written on it).
using System.IO.Compression;

namespace SafeGuardStandIn
{
    public static class StandInImage
    {
        private static readonly byte[][] _colours = { new byte[] { 40, 90, 160 }, new byte[] { 40, 130, 60 }, new byte[] { 150, 60, 40 }, new byte[] { 120, 60, 140 }, new byte[] { 150, 120, 30 }, new byte[] { 30, 120, 130 } };
        private const string _GLYPH_CHARS = "0123456789:- ";
        private static readonly string[] _glyphs =        // 3x5 pixels, rows top to bottom
        {
            "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001", "111100111001111", "111100111101111",
            "111001001001001", "111101111101111", "111101111001111", "000010000010000", "000000111000000", "000000000000000",
        };
        private static readonly uint[] _crc_table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c;
        }).ToArray();

        /// <summary>Live view size for the resolution index: 0 -> 160x120 ... 10 -> 640x480</summary>
        public static (int Width, int Height) SizeOf(int resolution)
        {
            int width = 160 + Math.Clamp(resolution, 0, 10) * 48;
            return (width, width * 3 / 4);
        }

        /// <summary>The picture of camera_id at time: camera colour, a bar at the second of the minute, "HH:mm:ss" and "yyyy-MM-dd"</summary>
        public static byte[] Png(int camera_id, DateTime time, int width, int height)
        {
            width = Math.Clamp(width, 16, 1920);
            height = Math.Clamp(height, 16, 1080);
            byte[] colour = _colours[Math.Abs(camera_id) % _colours.Length];
            var rgb = new byte[width * height * 3];
            int bar_x = (time.Second * 1000 + time.Millisecond) * width / 60000;
            int bar_width = Math.Max(2, width / 40);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int shade = 60 + 40 * y / height;                   // a little darker at the top
                    bool bar = x >= bar_x && x < bar_x + bar_width;
                    for (int c = 0; c < 3; c++)
                    {
                        rgb[(y * width + x) * 3 + c] = bar ? (byte)230 : (byte)(colour[c] * shade / 100);
                    }
                }
            }
            int scale = Math.Max(1, width / 64);
            _DrawText(rgb, width, height, time.ToString("HH:mm:ss"), scale, scale);
            _DrawText(rgb, width, height, time.ToString("yyyy-MM-dd"), scale, scale * 7);
            return _EncodePng(rgb, width, height);
        }

        private static void _DrawText(byte[] rgb, int width, int height, string text, int scale, int top)
        {
            for (int i = 0; i < text.Length; i++)
            {
                string glyph = _glyphs[Math.Max(0, _GLYPH_CHARS.IndexOf(text[i]))];
                for (int p = 0; p < 15; p++)
                {
                    if (glyph[p] != '1')
                    {
                        continue;
                    }
                    for (int dy = 0; dy < scale; dy++)
                    {
                        for (int dx = 0; dx < scale; dx++)
                        {
                            int x = scale + (i * 4 + p % 3) * scale + dx;
                            int y = top + (p / 3) * scale + dy;
                            if (x < width && y < height)
                            {
                                rgb[(y * width + x) * 3] = rgb[(y * width + x) * 3 + 1] = rgb[(y * width + x) * 3 + 2] = 255;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>8-bit RGB PNG: IHDR, one zlib IDAT (filter 0 on every row), IEND</summary>
        private static byte[] _EncodePng(byte[] rgb, int width, int height)
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            PutInt(header, 0, width);
            PutInt(header, 4, height);
            header[8] = 8;                                              // bit depth
            header[9] = 2;                                              // colour type RGB
            _WriteChunk(png, "IHDR", header);

            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                for (int y = 0; y < height; y++)
                {
                    zlib.WriteByte(0);
                    zlib.Write(rgb, y * width * 3, width * 3);
                }
            }
            _WriteChunk(png, "IDAT", pixels.ToArray());
            _WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void _WriteChunk(Stream stream, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            PutInt(chunk, 0, data.Length);
            for (int i = 0; i < 4; i++)
            {
                chunk[4 + i] = (byte)type[i];
            }
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < chunk.Length - 4; i++)
            {
                crc = _crc_table[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
            }
            PutInt(chunk, chunk.Length - 4, (int)(crc ^ 0xFFFFFFFF));
            stream.Write(chunk);
        }

        /// <summary>Big-endian (network order) int32</summary>
        public static void PutInt(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
