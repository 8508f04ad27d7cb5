// Stand-in for the multiplayer library's serialization layer: the data interface the mod's message
// payloads implement, and a real little-endian binary writer/reader pair behind it (plus a reader
// that takes the values from typed strings, so the harness can deliver a message from its values).
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;

namespace LabFusion.Network.Serialization
{
    // Exactly these two members: the mod's payload classes implement it.
    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    // One call per value; a writer reads the ref, a reader assigns it.
    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref float value);
    }

    internal sealed class NetWriter : INetSerializer
    {
        private readonly List<byte> _bytes = new List<byte>();

        public byte[] ToArray() { return _bytes.ToArray(); }

        public void SerializeValue(ref byte value) { _bytes.Add(value); }

        public void SerializeValue(ref bool value) { _bytes.Add(value ? (byte)1 : (byte)0); }

        public void SerializeValue(ref ushort value)
        {
            Span<byte> b = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(b, value);
            _bytes.Add(b[0]); _bytes.Add(b[1]);
        }

        public void SerializeValue(ref float value)
        {
            Span<byte> b = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(b, BitConverter.SingleToInt32Bits(value));
            for (int i = 0; i < 4; i++) _bytes.Add(b[i]);
        }
    }

    // Common base of the two readers: how much input is left after a read.
    internal abstract class NetReaderBase : INetSerializer
    {
        public abstract int Remaining { get; }
        public abstract void SerializeValue(ref byte value);
        public abstract void SerializeValue(ref bool value);
        public abstract void SerializeValue(ref ushort value);
        public abstract void SerializeValue(ref float value);
    }

    internal sealed class NetReader : NetReaderBase
    {
        private readonly byte[] _data;
        private int _pos;

        public NetReader(byte[] data) { _data = data ?? new byte[0]; }

        public override int Remaining { get { return _data.Length - _pos; } }

        private ReadOnlySpan<byte> Take(int n, string what)
        {
            if (_pos + n > _data.Length)
                throw new InvalidOperationException("message too short: no bytes left for a " + what + " at offset " + _pos);
            var s = new ReadOnlySpan<byte>(_data, _pos, n);
            _pos += n;
            return s;
        }

        public override void SerializeValue(ref byte value) { value = Take(1, "byte")[0]; }
        public override void SerializeValue(ref bool value) { value = Take(1, "bool")[0] != 0; }
        public override void SerializeValue(ref ushort value) { value = BinaryPrimitives.ReadUInt16LittleEndian(Take(2, "ushort")); }
        public override void SerializeValue(ref float value)
        {
            value = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(Take(4, "float")));
        }
    }

    // Takes one string per value, in order, and parses it as the type being read.
    internal sealed class TextValueReader : NetReaderBase
    {
        private readonly string[] _values;
        private int _pos;

        public TextValueReader(string[] values) { _values = values ?? new string[0]; }

        public override int Remaining { get { return _values.Length - _pos; } }

        private string Next(string what)
        {
            if (_pos >= _values.Length)
                throw new InvalidOperationException("too few values: value " + (_pos + 1) + " (a " + what + ") is missing");
            return _values[_pos++].Trim();
        }

        private static Exception Bad(string s, string what)
        {
            return new FormatException("'" + s + "' is not a " + what);
        }

        public override void SerializeValue(ref byte value)
        {
            string s = Next("byte");
            if (!byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw Bad(s, "byte");
        }

        public override void SerializeValue(ref bool value)
        {
            string s = Next("bool").ToLowerInvariant();
            if (s == "1" || s == "true" || s == "yes") value = true;
            else if (s == "0" || s == "false" || s == "no") value = false;
            else throw Bad(s, "bool");
        }

        public override void SerializeValue(ref ushort value)
        {
            string s = Next("ushort");
            if (!ushort.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw Bad(s, "ushort");
        }

        public override void SerializeValue(ref float value)
        {
            string s = Next("float");
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) throw Bad(s, "float");
        }
    }
}
