/*
 * Decodes a packet field by field from a byte array through one cursor: every typed read goes
 * through Take, which checks the read against the clamped length and then advances. Reset points
 * the reader at a new buffer and length, so one reader can serve many packets. The array is held
 * by reference, not copied.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace Solrivio.Sim.Net
{
    // Reads what NetWriter wrote. Reading past the packet's end throws.
    public sealed class NetReader
    {
        byte[] _data;
        int _length;
        int _position;

        public NetReader()
        {
        }

        public NetReader(byte[] data, int length)
        {
            Reset(data, length);
        }

        public void Reset(byte[] data, int length)
        {
            _data = data;
            // Length is clamped: null or negative gives 0, and a length past the array gives the
            // array's size, so Take never reads outside the array.
            _length = data == null ? 0 : length < 0 ? 0 : length > data.Length ? data.Length : length;
            _position = 0;
        }

        ReadOnlySpan<byte> Take(int count)
        {
            // A negative count throws too.
            if (count < 0 || _position + count > _length)
                throw new InvalidOperationException(
                    "packet ends at byte " + _length + ", read of " + count + " at " + _position);
            ReadOnlySpan<byte> span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }

        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)Take(1)[0];
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public string ReadString()
        {
            int n = ReadByte();
            // One length byte, then UTF-8; a zero length returns empty without calling Take.
            return n == 0 ? "" : Encoding.UTF8.GetString(Take(n));
        }

        public string ReadText()
        {
            uint n = 0;
            for (int shift = 0; ; shift += 7)
            {
                // Seven bits a byte, low bits first, high bit set while more follow; 0xAC 0x02
                // gives 44 + (2 << 7) = 300. A sixth byte would need shift 35.
                if (shift > 28)
                    throw new InvalidOperationException("text length over five bytes");
                byte b = ReadByte();
                n |= (uint)(b & 0x7F) << shift;
                if (b < 0x80) break;
            }
            // Checked before the cast to int, so a count near uint's top cannot turn negative.
            if (n > (uint)(_length - _position))
                throw new InvalidOperationException("text of " + n + " bytes past the packet's end");
            return n == 0 ? "" : Encoding.UTF8.GetString(Take((int)n));
        }
    }
}
