using System;
using System.Collections.Generic;

namespace Husk.Net.Voice
{
    /// <summary>
    /// A Mimic's recorded phrase as one packet: the frames it says and the pause held before
    /// each.
    ///
    /// Layout, little-endian: a version byte (1), the frame count (2 bytes), then for each frame
    /// its pause in frames (1 byte), its length (2 bytes) and its bytes; last a CRC-32 of
    /// everything before it (4 bytes). Unpack refuses a packet whose lengths do not add up
    /// exactly or whose checksum does not match, so a damaged phrase is never half played.
    /// </summary>
    public static class VoicePhrase
    {
        private const byte Version = 1;
        private const int HeaderBytes = 3;
        private const int FrameHeaderBytes = 3;
        private const int ChecksumBytes = 4;

        private static readonly uint[] crcTable = MakeTable();

        /// <summary>
        /// Packs the frames and, in step with them, the pauses (missing pauses are 0). Null or
        /// empty frames are left out with their pauses.
        /// </summary>
        public static byte[] Pack(IList<byte[]> frames, IList<byte> pauses)
        {
            int count = 0, size = HeaderBytes + ChecksumBytes;
            if (frames != null)
            {
                foreach (byte[] frame in frames)
                {
                    if (frame == null || frame.Length == 0) continue;
                    if (frame.Length > ushort.MaxValue) throw new ArgumentException("A voice frame is too long to pack.");
                    count++;
                    size += FrameHeaderBytes + frame.Length;
                }
            }
            if (count > ushort.MaxValue) throw new ArgumentException("Too many frames to pack.");
            byte[] packed = new byte[size];
            packed[0] = Version;
            packed[1] = (byte)count;
            packed[2] = (byte)(count >> 8);
            int at = HeaderBytes;
            for (int i = 0; frames != null && i < frames.Count; i++)
            {
                byte[] frame = frames[i];
                if (frame == null || frame.Length == 0) continue;
                packed[at] = pauses != null && i < pauses.Count ? pauses[i] : (byte)0;
                packed[at + 1] = (byte)frame.Length;
                packed[at + 2] = (byte)(frame.Length >> 8);
                Array.Copy(frame, 0, packed, at + FrameHeaderBytes, frame.Length);
                at += FrameHeaderBytes + frame.Length;
            }
            uint crc = Crc(packed, at);
            for (int b = 0; b < ChecksumBytes; b++) packed[at + b] = (byte)(crc >> (8 * b));
            return packed;
        }

        /// <summary>
        /// The frames and pauses of a packed phrase. False (and empty lists) for anything damaged:
        /// a wrong version, a bad checksum, a frame that is empty or longer than
        /// <paramref name="maxFrameBytes"/>, lengths that overrun or leave bytes over, or no frames.
        /// </summary>
        public static bool Unpack(byte[] packed, int maxFrameBytes, out List<byte[]> frames, out List<byte> pauses)
        {
            frames = new List<byte[]>();
            pauses = new List<byte>();
            if (packed == null || packed.Length < HeaderBytes + ChecksumBytes || packed[0] != Version) return false;
            int end = packed.Length - ChecksumBytes;
            uint stored = (uint)(packed[end] | (packed[end + 1] << 8) | (packed[end + 2] << 16) | (packed[end + 3] << 24));
            if (Crc(packed, end) != stored) return false;
            int count = packed[1] | (packed[2] << 8);
            if (count == 0) return false;
            int at = HeaderBytes;
            for (int i = 0; i < count; i++)
            {
                if (at + FrameHeaderBytes > end) return Fail(frames, pauses);
                byte pause = packed[at];
                int length = packed[at + 1] | (packed[at + 2] << 8);
                at += FrameHeaderBytes;
                if (length == 0 || length > maxFrameBytes || at + length > end) return Fail(frames, pauses);
                byte[] frame = new byte[length];
                Array.Copy(packed, at, frame, 0, length);
                at += length;
                frames.Add(frame);
                pauses.Add(pause);
            }
            // Bytes left over mean the count and the lengths disagree.
            if (at != end) return Fail(frames, pauses);
            return true;
        }

        private static bool Fail(List<byte[]> frames, List<byte> pauses)
        {
            frames.Clear();
            pauses.Clear();
            return false;
        }

        // CRC-32 (the zip and PNG one) of the first length bytes.
        private static uint Crc(byte[] data, int length)
        {
            uint crc = 0xffffffffu;
            for (int i = 0; i < length; i++) crc = crcTable[(crc ^ data[i]) & 0xff] ^ (crc >> 8);
            return ~crc;
        }

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
