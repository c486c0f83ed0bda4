// Stand-in for Unity.Collections: Allocator and the UTF-8 fixed strings (FixedString64/128/512Bytes)
// that src keeps in network variables and lists.
using System;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5, Domain = 6 }

    /// <summary>A string kept as UTF-8 bytes inside the value itself.</summary>
    public unsafe interface IUTF8Bytes
    {
        bool IsEmpty { get; }
        int Length { get; set; }
        int Capacity { get; }
        byte* GetUnsafePtr();
        bool TryResize(int newLength);
    }

    /// <summary>The shared work of the fixed strings: copying in (cut at a character boundary) and out.</summary>
    internal static unsafe class FixedText
    {
        public static int Copy(string s, byte* dest, int capacity)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            byte[] all = Encoding.UTF8.GetBytes(s);
            int n = Math.Min(all.Length, capacity);
            // Never leave half a character at the end.
            while (n < all.Length && n > 0 && (all[n] & 0xC0) == 0x80) n--;
            for (int i = 0; i < n; i++) dest[i] = all[i];
            return n;
        }
        public static string Read(byte* src, int length) => length <= 0 ? "" : Encoding.UTF8.GetString(src, length);
        public static bool Same(byte* a, int la, byte* b, int lb)
        {
            if (la != lb) return false;
            for (int i = 0; i < la; i++) if (a[i] != b[i]) return false;
            return true;
        }
        public static int Hash(byte* a, int n) { int h = 17; for (int i = 0; i < n; i++) h = h * 31 + a[i]; return h; }
    }

    public unsafe struct FixedString64Bytes : IUTF8Bytes, IEquatable<FixedString64Bytes>
    {
        const int Cap = 61;
        ushort utf8LengthInBytes;
        fixed byte bytes[62];
        /// <summary>
        /// Text that does not fit is silently cut at the last whole character, unlike
        /// Unity.Collections, whose constructor throws ArgumentException when the string exceeds
        /// the capacity; the 128 and 512 byte strings below do the same.
        /// </summary>
        public FixedString64Bytes(string source) { this = default; fixed (byte* p = bytes) utf8LengthInBytes = (ushort)FixedText.Copy(source, p, Cap); }
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public int Length { get => utf8LengthInBytes; set => TryResize(value); }
        public int Capacity => Cap;
        public bool IsEmpty => utf8LengthInBytes == 0;
        public string Value => ToString();
        public byte* GetUnsafePtr() { fixed (byte* p = bytes) return p; }
        /// <summary>
        /// In this stub growing the length exposes whatever bytes are already in the buffer, and no
        /// zero byte is written after the text. Unity.Collections' TryResize clears the new bytes
        /// by default and keeps a terminating zero.
        /// </summary>
        public bool TryResize(int n) { if (n < 0 || n > Cap) return false; utf8LengthInBytes = (ushort)n; return true; }
        public override string ToString() { fixed (byte* p = bytes) return FixedText.Read(p, utf8LengthInBytes); }
        public bool Equals(FixedString64Bytes o) { fixed (byte* p = bytes) return FixedText.Same(p, utf8LengthInBytes, o.bytes, o.utf8LengthInBytes); }
        /// <summary>
        /// In this stub only another FixedString64Bytes compares equal, so a boxed string gives
        /// false. Unity.Collections also compares a fixed string by content with a string or with a
        /// fixed string of another size.
        /// </summary>
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() { fixed (byte* p = bytes) return FixedText.Hash(p, utf8LengthInBytes); }
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => !a.Equals(b);
    }

    public unsafe struct FixedString128Bytes : IUTF8Bytes, IEquatable<FixedString128Bytes>
    {
        const int Cap = 125;
        ushort utf8LengthInBytes;
        fixed byte bytes[126];
        public FixedString128Bytes(string source) { this = default; fixed (byte* p = bytes) utf8LengthInBytes = (ushort)FixedText.Copy(source, p, Cap); }
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public int Length { get => utf8LengthInBytes; set => TryResize(value); }
        public int Capacity => Cap;
        public bool IsEmpty => utf8LengthInBytes == 0;
        public string Value => ToString();
        public byte* GetUnsafePtr() { fixed (byte* p = bytes) return p; }
        public bool TryResize(int n) { if (n < 0 || n > Cap) return false; utf8LengthInBytes = (ushort)n; return true; }
        public override string ToString() { fixed (byte* p = bytes) return FixedText.Read(p, utf8LengthInBytes); }
        public bool Equals(FixedString128Bytes o) { fixed (byte* p = bytes) return FixedText.Same(p, utf8LengthInBytes, o.bytes, o.utf8LengthInBytes); }
        public override bool Equals(object o) => o is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() { fixed (byte* p = bytes) return FixedText.Hash(p, utf8LengthInBytes); }
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => !a.Equals(b);
    }

    public unsafe struct FixedString512Bytes : IUTF8Bytes, IEquatable<FixedString512Bytes>
    {
        const int Cap = 509;
        ushort utf8LengthInBytes;
        fixed byte bytes[510];
        public FixedString512Bytes(string source) { this = default; fixed (byte* p = bytes) utf8LengthInBytes = (ushort)FixedText.Copy(source, p, Cap); }
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes(s);
        public int Length { get => utf8LengthInBytes; set => TryResize(value); }
        public int Capacity => Cap;
        public bool IsEmpty => utf8LengthInBytes == 0;
        public string Value => ToString();
        public byte* GetUnsafePtr() { fixed (byte* p = bytes) return p; }
        public bool TryResize(int n) { if (n < 0 || n > Cap) return false; utf8LengthInBytes = (ushort)n; return true; }
        public override string ToString() { fixed (byte* p = bytes) return FixedText.Read(p, utf8LengthInBytes); }
        public bool Equals(FixedString512Bytes o) { fixed (byte* p = bytes) return FixedText.Same(p, utf8LengthInBytes, o.bytes, o.utf8LengthInBytes); }
        public override bool Equals(object o) => o is FixedString512Bytes f && Equals(f);
        public override int GetHashCode() { fixed (byte* p = bytes) return FixedText.Hash(p, utf8LengthInBytes); }
        public static bool operator ==(FixedString512Bytes a, FixedString512Bytes b) => a.Equals(b);
        public static bool operator !=(FixedString512Bytes a, FixedString512Bytes b) => !a.Equals(b);
    }
}
