/*
 * Splits a message into 8-byte CAN frames and rebuilds one from received frames, using the high
 * nibble of byte 0 as the frame type: 0 is a single frame, 1 a first frame, 2 a consecutive frame,
 * 3 flow control. Segment and Reassembler.Feed mirror each other's layouts. FlowControlCts is the
 * clear-to-send frame a receiver returns after a first frame. A Reassembler keeps a partial
 * message across Feed calls until its consecutive frames complete it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RemoteEnet.Core
{
    /// <summary>
    /// ISO-TP (ISO 15765-2) minimal segmentation/reassembly for KWP2000-on-CAN (BMW ENET).
    /// OK for short BMW diagnostic exchanges.
    /// </summary>
    public static class IsoTp
    {
        public static byte[][] Segment(byte[] data)
        {
            // Up to 7 bytes fit one frame: length in the low nibble, data from byte 1, unused
            // bytes left zero.
            if (data.Length <= 7)
            {
                var f = new byte[8];
                f[0] = (byte)(0x00 | (data.Length & 0x0F));
                Array.Copy(data, 0, f, 1, data.Length);
                return new[] { f };
            }
            var frames = new List<byte[]>();
            var first = new byte[8];
            // Length is 12 bits over two bytes; for 20 bytes, first[0] = 0x10 and first[1] = 0x14,
            // and 6 bytes go here, leaving 14 for two consecutive frames.
            first[0] = (byte)(0x10 | ((data.Length >> 8) & 0x0F));
            first[1] = (byte)(data.Length & 0xFF);
            Array.Copy(data, 0, first, 2, 6);
            frames.Add(first);
            int offset = 6, sn = 1;
            while (offset < data.Length)
            {
                var cf = new byte[8];
                cf[0] = (byte)(0x20 | (sn & 0x0F));
                int chunk = Math.Min(7, data.Length - offset);
                Array.Copy(data, offset, cf, 1, chunk);
                frames.Add(cf);
                offset += chunk;
                // Sequence numbers start at 1 and wrap from 15 to 0.
                sn = (sn + 1) & 0x0F;
            }
            return frames.ToArray();
        }

        /// <summary>
        /// 0x30 signals continue-to-send, and zero block size and separation time let the sender
        /// stream every consecutive frame without pausing.
        /// </summary>
        public static byte[] FlowControlCts() => new byte[] { 0x30, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>Feed 8-byte CAN frames; returns the reassembled message when complete.</summary>
        public sealed class Reassembler
        {
            private readonly List<byte> _buf = new();
            /// <summary>
            /// -1 means no multi-frame message is in progress, so stray consecutive frames are
            /// ignored.
            /// </summary>
            private int _expected = -1;

            public byte[] Feed(byte[] can)
            {
                if (can.Length < 1) return null;
                int pci = (can[0] >> 4) & 0x0F;
                switch (pci)
                {
                    case 0x0:
                        // A single frame returns immediately and leaves any buffered partial
                        // message untouched.
                        int len = can[0] & 0x0F;
                        return can.Skip(1).Take(len).ToArray();
                    case 0x1:
                        // A new first frame discards whatever partial message was buffered.
                        _expected = ((can[0] & 0x0F) << 8) | can[1];
                        _buf.Clear();
                        _buf.AddRange(can.Skip(2).Take(Math.Min(6, _expected)));
                        return null;
                    case 0x2:
                        if (_expected < 0) return null;
                        int need = _expected - _buf.Count;
                        // Capping at the bytes still needed drops the last frame's padding; for 20
                        // bytes, 6 + 7 + 7 completes on the second consecutive frame.
                        _buf.AddRange(can.Skip(1).Take(Math.Min(7, need)));
                        if (_buf.Count >= _expected)
                        {
                            var msg = _buf.Take(_expected).ToArray();
                            _expected = -1;
                            return msg;
                        }
                        return null;
                    default:
                        return null;
                }
            }
        }
    }
}
