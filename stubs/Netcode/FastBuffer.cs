// Stand-in for Unity.Netcode's FastBufferWriter and FastBufferReader: little-endian byte buffers laid out as
// Netcode lays them (unmanaged values as their bytes, arrays and fixed strings with an int length first,
// strings with a uint length then UTF-16 or one-byte characters, INetworkSerializable through NetworkSerialize).
using System;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>The bytes and cursor shared by every copy of one writer or reader (as Netcode's handle is).</summary>
    internal sealed class BufferState
    {
        public byte[] Data;
        public int Position, Length, MaxCapacity, AllowedMark;
    }

    public partial struct FastBufferWriter : IDisposable
    {
        public struct ForPrimitives { }
        public struct ForEnums { }
        public struct ForStructs { }
        public struct ForNetworkSerializable { }
        public struct ForFixedStrings { }

        internal BufferState s;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed array, so Dispose only drops
        /// the reference. Netcode allocates native memory with that allocator, and that memory has
        /// to be disposed to be freed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            s = new BufferState { Data = new byte[Math.Max(0, size)] };
            s.MaxCapacity = maxSize < size ? size : maxSize;
        }

        public bool IsInitialized => s != null && s.Data != null;
        public int Position => s.Position;
        public int Length => Math.Max(s.Length, s.Position);
        public int Capacity => s.Data.Length;
        public int MaxCapacity => s.MaxCapacity;

        public void Seek(int where) { s.Length = Length; s.Position = Math.Clamp(where, 0, Capacity); }
        public void Truncate(int where = -1) { if (where < 0) where = s.Position; s.Length = Math.Min(where, Length); s.Position = Math.Min(s.Position, s.Length); }

        /// <summary>Makes room for this many more bytes (growing up to MaxCapacity); false if it cannot.</summary>
        public bool TryBeginWrite(int bytes)
        {
            int need = s.Position + bytes;
            if (need > s.Data.Length)
            {
                if (need > s.MaxCapacity) return false;
                int grown = Math.Min(Math.Max(need, s.Data.Length * 2), s.MaxCapacity);
                Array.Resize(ref s.Data, grown);
            }
            s.AllowedMark = Math.Max(s.AllowedMark, need);
            return true;
        }
        public bool TryBeginWriteValue<T>(in T value) where T : unmanaged => TryBeginWrite(Unsafe.SizeOf<T>());

        internal void Put(ReadOnlySpan<byte> bytes)
        {
            if (!TryBeginWrite(bytes.Length)) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(s.Data.AsSpan(s.Position));
            s.Position += bytes.Length;
        }
        internal void Raw<T>(T v) where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (!TryBeginWrite(n)) throw new OverflowException("Writing past the end of the buffer");
            Unsafe.WriteUnaligned(ref s.Data[s.Position], v);
            s.Position += n;
        }
        internal void RawArray<T>(T[] a) where T : unmanaged
        {
            int count = a?.Length ?? 0;
            Raw(count);
            for (int i = 0; i < count; i++) Raw(a[i]);
        }
        internal unsafe void Fixed<T>(in T value) where T : unmanaged, IUTF8Bytes
        {
            T copy = value;
            Raw(copy.Length);
            Put(new ReadOnlySpan<byte>(copy.GetUnsafePtr(), copy.Length));
        }

        public byte[] ToArray() { var a = new byte[Length]; Array.Copy(s.Data, a, a.Length); return a; }
        public void Dispose() { if (s != null) s.Data = null; }

        /// <summary>
        /// WriteByte, WriteValue and the other non-Safe writes check space and grow the buffer
        /// here, just as the Safe ones do. Netcode requires TryBeginWrite first and, in the editor
        /// and development builds, throws OverflowException when it was not called. AllowedMark is
        /// set but never checked in this stub.
        /// </summary>
        public void WriteByte(byte value) => Raw(value);
        public void WriteByteSafe(byte value) => Raw(value);
        public void WriteBytes(byte[] value, int size = -1, int offset = 0) => Put(value.AsSpan(offset, size < 0 ? value.Length - offset : size));
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => WriteBytes(value, size, offset);
        public void WritePartialValue<T>(T value, int bytesToWrite, int offsetBytes = 0) where T : unmanaged
        {
            var all = new byte[Unsafe.SizeOf<T>()];
            Unsafe.WriteUnaligned(ref all[0], value);
            Put(all.AsSpan(offsetBytes, bytesToWrite));
        }

        public void WriteValue<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Raw(value);
        public void WriteValueSafe<T>(in T value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => Raw(value);
        public void WriteValue<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum => Raw(value);
        public void WriteValueSafe<T>(in T value, ForEnums unused = default) where T : unmanaged, Enum => Raw(value);
        public void WriteValue<T>(T[] value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => RawArray(value);
        public void WriteValueSafe<T>(T[] value, ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => RawArray(value);
        public void WriteValueSafe<T>(T[] value, ForEnums unused = default) where T : unmanaged, Enum => RawArray(value);
        public void WriteValue<T>(in T value, ForFixedStrings unused = default) where T : unmanaged, IUTF8Bytes => Fixed(value);
        public void WriteValueSafe<T>(in T value, ForFixedStrings unused = default) where T : unmanaged, IUTF8Bytes => Fixed(value);
        public void WriteValue<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => WriteNetworkSerializable(value);
        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => WriteNetworkSerializable(value);
        public void WriteValueSafe<T>(T[] value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            Raw(value?.Length ?? 0);
            for (int i = 0; value != null && i < value.Length; i++) WriteNetworkSerializable(value[i]);
        }
        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }

        public void WriteValue(string s, bool oneByteChars = false) => WriteValueSafe(s, oneByteChars);
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            Raw((uint)s.Length);
            foreach (char c in s) { if (oneByteChars) Raw((byte)c); else Raw(c); }
        }

        public void WriteValue(in Vector2 v) => WriteValueSafe(v);
        public void WriteValueSafe(in Vector2 v) { Raw(v.x); Raw(v.y); }
        public void WriteValue(in Vector3 v) => WriteValueSafe(v);
        public void WriteValueSafe(in Vector3 v) { Raw(v.x); Raw(v.y); Raw(v.z); }
        public void WriteValue(in Vector4 v) => WriteValueSafe(v);
        public void WriteValueSafe(in Vector4 v) { Raw(v.x); Raw(v.y); Raw(v.z); Raw(v.w); }
        public void WriteValue(in Quaternion v) => WriteValueSafe(v);
        public void WriteValueSafe(in Quaternion v) { Raw(v.x); Raw(v.y); Raw(v.z); Raw(v.w); }
        public void WriteValue(in Color v) => WriteValueSafe(v);
        public void WriteValueSafe(in Color v) { Raw(v.r); Raw(v.g); Raw(v.b); Raw(v.a); }
        public void WriteValueSafe(Vector2[] a) { Raw(a?.Length ?? 0); for (int i = 0; a != null && i < a.Length; i++) WriteValueSafe(a[i]); }
        public void WriteValueSafe(Vector3[] a) { Raw(a?.Length ?? 0); for (int i = 0; a != null && i < a.Length; i++) WriteValueSafe(a[i]); }
        public void WriteValueSafe(Vector4[] a) { Raw(a?.Length ?? 0); for (int i = 0; a != null && i < a.Length; i++) WriteValueSafe(a[i]); }
        public void WriteValueSafe(Quaternion[] a) { Raw(a?.Length ?? 0); for (int i = 0; a != null && i < a.Length; i++) WriteValueSafe(a[i]); }
        public void WriteValueSafe(Color[] a) { Raw(a?.Length ?? 0); for (int i = 0; a != null && i < a.Length; i++) WriteValueSafe(a[i]); }
    }

    public partial struct FastBufferReader : IDisposable
    {
        internal BufferState s;

        /// <summary>
        /// Whatever the allocator, the bytes are copied into a managed array here. Netcode makes
        /// its copy with the allocator it is given.
        /// </summary>
        public FastBufferReader(byte[] buffer, Allocator copyAllocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            s = new BufferState { Data = new byte[n], Length = n };
            Array.Copy(buffer, offset, s.Data, 0, n);
        }
        public FastBufferReader(ArraySegment<byte> buffer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(buffer.AsSpan(offset, length < 0 ? buffer.Count - offset : length).ToArray(), copyAllocator) { }
        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), copyAllocator, length, offset) { }
        public FastBufferReader(FastBufferReader reader, Allocator copyAllocator, int length = -1, int offset = 0)
            : this(reader.ToArray(), copyAllocator, length, offset) { }

        public bool IsInitialized => s != null && s.Data != null;
        public int Position => s.Position;
        public int Length => s.Length;
        public void Seek(int where) => s.Position = Math.Clamp(where, 0, s.Length);
        public byte[] ToArray() => (byte[])s.Data.Clone();
        public void Dispose() { if (s != null) s.Data = null; }

        /// <summary>True (and allowed) if this many more bytes are there to read.</summary>
        public bool TryBeginRead(int bytes)
        {
            if (bytes < 0 || s.Position + bytes > s.Length) return false;
            s.AllowedMark = Math.Max(s.AllowedMark, s.Position + bytes);
            return true;
        }
        public bool TryBeginReadValue<T>(in T value) where T : unmanaged => TryBeginRead(Unsafe.SizeOf<T>());

        internal void Take(Span<byte> into)
        {
            if (s.Position + into.Length > s.Length) throw new OverflowException("Reading past the end of the buffer");
            s.Data.AsSpan(s.Position, into.Length).CopyTo(into);
            s.Position += into.Length;
        }
        internal T Raw<T>() where T : unmanaged
        {
            int n = Unsafe.SizeOf<T>();
            if (s.Position + n > s.Length) throw new OverflowException("Reading past the end of the buffer");
            T v = Unsafe.ReadUnaligned<T>(ref s.Data[s.Position]);
            s.Position += n;
            return v;
        }
        internal T[] RawArray<T>() where T : unmanaged
        {
            int count = Raw<int>();
            if (count < 0 || (long)count * Unsafe.SizeOf<T>() > s.Length - s.Position) throw new OverflowException("Reading past the end of the buffer");
            var a = new T[count];
            for (int i = 0; i < count; i++) a[i] = Raw<T>();
            return a;
        }
        internal unsafe T Fixed<T>() where T : unmanaged, IUTF8Bytes
        {
            int n = Raw<int>();
            T v = default;
            if (!v.TryResize(n)) throw new OverflowException("Fixed string too long for its type");
            Take(new Span<byte>(v.GetUnsafePtr(), n));
            return v;
        }
        /// <summary>The next byte, not yet read.</summary>
        internal byte Peek() { if (s.Position >= s.Length) throw new OverflowException("Reading past the end of the buffer"); return s.Data[s.Position]; }

        /// <summary>
        /// ReadByte, ReadValue and the other non-Safe reads need no TryBeginRead here and check
        /// only the buffer's length. Netcode's non-Safe reads throw in the editor and development
        /// builds when TryBeginRead did not cover them.
        /// </summary>
        public void ReadByte(out byte value) => value = Raw<byte>();
        public void ReadByteSafe(out byte value) => value = Raw<byte>();
        public void ReadBytes(ref byte[] value, int size, int offset = 0) { value ??= new byte[offset + size]; Take(value.AsSpan(offset, size)); }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => ReadBytes(ref value, size, offset);
        public void ReadPartialValue<T>(out T value, int bytesToRead, int offsetBytes = 0) where T : unmanaged
        {
            var all = new byte[Unsafe.SizeOf<T>()];
            Take(all.AsSpan(offsetBytes, bytesToRead));
            value = Unsafe.ReadUnaligned<T>(ref all[0]);
        }

        public void ReadValue<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = Raw<T>();
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = Raw<T>();
        public void ReadValue<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => value = Raw<T>();
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => value = Raw<T>();
        public void ReadValue<T>(out T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = RawArray<T>();
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T> => value = RawArray<T>();
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum => value = RawArray<T>();
        public void ReadValue<T>(out T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, IUTF8Bytes => value = Fixed<T>();
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, IUTF8Bytes => value = Fixed<T>();
        public void ReadValue<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => ReadNetworkSerializable(out value);
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => ReadNetworkSerializable(out value);
        public void ReadValueSafe<T>(out T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            int count = Raw<int>();
            if (count < 0 || count > s.Length - s.Position) throw new OverflowException("Reading past the end of the buffer");
            value = new T[count];
            for (int i = 0; i < count; i++) ReadNetworkSerializable(out value[i]);
        }
        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }

        public void ReadValue(out string s, bool oneByteChars = false) => ReadValueSafe(out s, oneByteChars);
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            uint n = Raw<uint>();
            if (n > (uint)(this.s.Length - this.s.Position) / (oneByteChars ? 1u : 2u)) throw new OverflowException("Reading past the end of the buffer");
            var chars = new char[n];
            for (int i = 0; i < n; i++) chars[i] = oneByteChars ? (char)Raw<byte>() : Raw<char>();
            s = new string(chars);
        }

        public void ReadValue(out Vector2 v) => ReadValueSafe(out v);
        public void ReadValueSafe(out Vector2 v) { v = default; v.x = Raw<float>(); v.y = Raw<float>(); }
        public void ReadValue(out Vector3 v) => ReadValueSafe(out v);
        public void ReadValueSafe(out Vector3 v) { v = default; v.x = Raw<float>(); v.y = Raw<float>(); v.z = Raw<float>(); }
        public void ReadValue(out Vector4 v) => ReadValueSafe(out v);
        public void ReadValueSafe(out Vector4 v) { v = default; v.x = Raw<float>(); v.y = Raw<float>(); v.z = Raw<float>(); v.w = Raw<float>(); }
        public void ReadValue(out Quaternion v) => ReadValueSafe(out v);
        public void ReadValueSafe(out Quaternion v) { v = default; v.x = Raw<float>(); v.y = Raw<float>(); v.z = Raw<float>(); v.w = Raw<float>(); }
        public void ReadValue(out Color v) => ReadValueSafe(out v);
        public void ReadValueSafe(out Color v) { v = default; v.r = Raw<float>(); v.g = Raw<float>(); v.b = Raw<float>(); v.a = Raw<float>(); }
        int Count(int each) { int n = Raw<int>(); if (n < 0 || (long)n * each > s.Length - s.Position) throw new OverflowException("Reading past the end of the buffer"); return n; }
        public void ReadValueSafe(out Vector2[] a) { a = new Vector2[Count(8)]; for (int i = 0; i < a.Length; i++) ReadValueSafe(out a[i]); }
        public void ReadValueSafe(out Vector3[] a) { a = new Vector3[Count(12)]; for (int i = 0; i < a.Length; i++) ReadValueSafe(out a[i]); }
        public void ReadValueSafe(out Vector4[] a) { a = new Vector4[Count(16)]; for (int i = 0; i < a.Length; i++) ReadValueSafe(out a[i]); }
        public void ReadValueSafe(out Quaternion[] a) { a = new Quaternion[Count(16)]; for (int i = 0; i < a.Length; i++) ReadValueSafe(out a[i]); }
        public void ReadValueSafe(out Color[] a) { a = new Color[Count(16)]; for (int i = 0; i < a.Length; i++) ReadValueSafe(out a[i]); }
    }
}
