/*
 * Helpers for turning raw video frame packets into FrameData. They cover big-endian integer
 * conversion, a byte-pattern match at an offset, and a parser that checks a start marker, reads
 * the packet id, video-loss flag, status and length fields, checks an end marker and returns the
 * remaining bytes as the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace SafeGuardWebApp
{
    public class StreamToByteUtilities
    {
        public static byte[] ConvertToNetworkByteOrder(int value)
        {
            // Example: 1 becomes {0,0,0,1} on a little-endian machine, because the bytes are
            // reversed into most-significant-first order.
            byte[] ret = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(ret);
            }

            return ret;
        }

        public static int ConvertFromNetworkByteOrder(byte[] value)
        {
            if (BitConverter.IsLittleEndian)
            {
                // Reverses the caller's array in place, so the array passed in is left in the
                // opposite byte order after the call.
                Array.Reverse(value);
            }

            return BitConverter.ToInt32(value, 0);
        }

        public static bool ContainsBytes(byte[] tofind, byte[] tosearch, int tosearch_start_index)
        {
            // Returns true only when every byte of tofind matches from the start index. An empty
            // tofind returns false, and a pattern that runs past the end of tosearch counts as a
            // mismatch.
            bool ret = false;

            for (int i = 0; i < tofind.Length; i++)
            {
                if(tosearch_start_index + i < tosearch.Length)
                {
                    ret = tofind[i] == tosearch[tosearch_start_index + i];
                    if(!ret)
                    {
                        break;
                    }
                }
                else
                {
                    ret = false;
                    break;
                }
            }

            return ret;
        }

        public static BaseRemoteCalls.FrameData ConvertTo(byte[] image_data)
        {
            var ret = new BaseRemoteCalls.FrameData();
            // Starts as a single empty frame, returned as is when the input is too short or either
            // marker is missing.
            ret.Data = new List<byte[]> { Array.Empty<byte>() };

            byte[] start_image = new byte[] { 9, 8, 8, 9 };
            byte[] end_image = new byte[] { 9, 8, 8, 9 };

            // start, packet id (4), video loss (1), status (4), data length (4), end
            if (image_data.Length >= start_image.Length + 4 + 1 + 4 + 4 + end_image.Length)
            {
                if (ContainsBytes(start_image, image_data, 0))
                {
                    byte[] packid = new byte[4];
                    // Offsets: packet id at 4, video-loss byte at 8, status at 9, length at 13,
                    // end marker at 17, frame data from 21.
                    Buffer.BlockCopy(image_data, start_image.Length, packid, 0, 4);
                    ret.PacketID = ConvertFromNetworkByteOrder(packid);

                    byte[] videloss = new byte[1];
                    Buffer.BlockCopy(image_data, start_image.Length + packid.Length, videloss, 0, 1);
                    // Only the byte value 1 counts as video loss; any other value gives false.
                    ret.VideoLoss = videloss[0] == 1 ? true : false;

                    byte[] status = new byte[4];
                    Buffer.BlockCopy(image_data, start_image.Length + packid.Length + videloss.Length, status, 0, 4);
                    var data_status = ConvertFromNetworkByteOrder(status);

                    byte[] datalen = new byte[4];
                    Buffer.BlockCopy(image_data, start_image.Length + packid.Length + videloss.Length + status.Length, datalen, 0, 4);
                    var data_length = ConvertFromNetworkByteOrder(datalen);

                    var start_of_image_index = start_image.Length + packid.Length + videloss.Length + status.Length + datalen.Length;
                    if (ContainsBytes(end_image, image_data, start_of_image_index))
                    {
                        start_of_image_index += end_image.Length;
                        // The frame is everything after the end marker up to the end of the input;
                        // for a 100-byte packet that is 100 - 21 = 79 bytes.
                        byte[] video_data = new byte[image_data.Length - start_of_image_index];
                        Buffer.BlockCopy(image_data, start_of_image_index, video_data, 0, video_data.Length);

                        ret.Data[0] = video_data;
                    }
                }
            }

            return ret;
        }
    }
}
