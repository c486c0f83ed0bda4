// Stand-in for Unity.Netcode's INetworkSerializable, IReaderWriter and BufferSerializer: one method both
// writes and reads a value, through a FastBufferWriter or FastBufferReader.
using System;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        readonly FastBufferReader reader;
        public BufferSerializerReader(FastBufferReader reader) { this.reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException("Cannot retrieve a FastBufferWriter from a serializer where IsWriter = false");
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        readonly FastBufferWriter writer;
        public BufferSerializerWriter(FastBufferWriter writer) { this.writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException("Cannot retrieve a FastBufferReader from a serializer where IsReader = false");
        public FastBufferWriter GetFastBufferWriter() => writer;
    }

    /// <summary>
    /// Netcode's BufferSerializer also has SerializeValue overloads for INetworkSerializeByMemcpy
    /// structs (the ForStructs tag), SerializeValuePreChecked and bit-packed values. This stub has
    /// none of them, so code that calls them does not compile against it.
    /// </summary>
    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter impl;
        public BufferSerializer(TReaderWriter implementation) { impl = implementation; }

        public bool IsReader => impl.IsReader;
        public bool IsWriter => impl.IsWriter;
        public FastBufferReader GetFastBufferReader() => impl.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => impl.GetFastBufferWriter();

        public void SerializeValue<T>(ref T value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForEnums unused = default) where T : unmanaged, Enum
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForPrimitives unused = default) where T : unmanaged, IComparable, IConvertible, IComparable<T>, IEquatable<T>
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForFixedStrings unused = default) where T : unmanaged, IUTF8Bytes
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue<T>(ref T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeValue<T>(ref T[] value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out value); else impl.GetFastBufferWriter().WriteValueSafe(value); }
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => SerializeValue(ref value);
        public void SerializeValue(ref string s, bool oneByteChars = false)
        { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out s, oneByteChars); else impl.GetFastBufferWriter().WriteValueSafe(s, oneByteChars); }
        public void SerializeValue(ref byte value)
        { if (IsReader) impl.GetFastBufferReader().ReadByteSafe(out value); else impl.GetFastBufferWriter().WriteByteSafe(value); }

        public void SerializeValue(ref Vector2 v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Vector3 v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Vector4 v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Quaternion v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Color v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
        public void SerializeValue(ref Vector3[] v) { if (IsReader) impl.GetFastBufferReader().ReadValueSafe(out v); else impl.GetFastBufferWriter().WriteValueSafe(v); }
    }

    /// <summary>Netcode's bit-packed integers: the low bits of the first byte say how many bytes follow
    /// (ushort 1 bit, uint 2 bits, ulong 3 bits); signed values are zig-zag encoded first.</summary>
    public static class BytePacker
    {
        public const ushort BitPackedUshortMax = (1 << 15) - 1;
        public const short BitPackedShortMax = (1 << 14) - 1;
        public const short BitPackedShortMin = -(1 << 14);
        public const uint BitPackedUintMax = (1 << 30) - 1;
        public const int BitPackedIntMax = (1 << 29) - 1;
        public const int BitPackedIntMin = -(1 << 29);
        public const ulong BitPackedULongMax = (1UL << 61) - 1;
        public const long BitPackedLongMax = (1L << 60) - 1;
        public const long BitPackedLongMin = -(1L << 60);

        static int UsedBytes(ulong v) { int n = 1; while (n < 8 && (v >> (8 * n)) != 0) n++; return n; }

        public static void WriteValueBitPacked(FastBufferWriter writer, short value) => WriteValueBitPacked(writer, (ushort)((value << 1) ^ (value >> 15)));
        public static void WriteValueBitPacked(FastBufferWriter writer, ushort value)
        {
            if (value > BitPackedUshortMax) throw new ArgumentException("BitPacked ushorts must be <= 15 bits");
            if (value <= 0x7F) writer.WriteByteSafe((byte)(value << 1));
            else writer.WriteValueSafe((ushort)((value << 1) | 1));
        }
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) => WriteValueBitPacked(writer, (uint)((value << 1) ^ (value >> 31)));
        public static void WriteValueBitPacked(FastBufferWriter writer, uint value)
        {
            if (value > BitPackedUintMax) throw new ArgumentException("BitPacked uints must be <= 30 bits");
            value <<= 2;
            int n = UsedBytes(value);
            writer.WritePartialValue(value | (uint)(n - 1), n);
        }
        public static void WriteValueBitPacked(FastBufferWriter writer, long value) => WriteValueBitPacked(writer, (ulong)((value << 1) ^ (value >> 63)));
        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value)
        {
            if (value > BitPackedULongMax) throw new ArgumentException("BitPacked ulongs must be <= 61 bits");
            value <<= 3;
            int n = UsedBytes(value);
            writer.WritePartialValue(value | (uint)(n - 1), n);
        }
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out short value) { ReadValueBitPacked(reader, out ushort u); value = (short)((u >> 1) ^ -(u & 1)); }
        public static void ReadValueBitPacked(FastBufferReader reader, out ushort value)
        {
            if ((reader.Peek() & 1) == 0) { reader.ReadByteSafe(out byte b); value = (ushort)(b >> 1); }
            else { reader.ReadValueSafe(out ushort u); value = (ushort)(u >> 1); }
        }
        public static void ReadValueBitPacked(FastBufferReader reader, out int value) { ReadValueBitPacked(reader, out uint u); value = (int)(u >> 1) ^ -(int)(u & 1); }
        public static void ReadValueBitPacked(FastBufferReader reader, out uint value)
        {
            int n = (reader.Peek() & 0b11) + 1;
            reader.ReadPartialValue(out uint u, n);
            value = u >> 2;
        }
        public static void ReadValueBitPacked(FastBufferReader reader, out long value) { ReadValueBitPacked(reader, out ulong u); value = (long)(u >> 1) ^ -(long)(u & 1); }
        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value)
        {
            int n = (reader.Peek() & 0b111) + 1;
            reader.ReadPartialValue(out ulong u, n);
            value = u >> 3;
        }
    }
}
