using System;
using System.Buffers.Binary;
using System.Text;

namespace Solrivio.Sim.Net
{
    // Writes a packet little-endian into a buffer that grows as needed.
    public sealed class NetWriter
    {
        // A string's length is one byte, so it holds at most this many UTF-8 bytes.
        public const int MaxStringBytes = 255;

        byte[] _buffer;
        int _length;

        public NetWriter(int capacity)
        {
            _buffer = new byte[capacity > 0 ? capacity : 64];
        }

        public byte[] Buffer => _buffer;
        public int Length => _length;

        public void Reset() => _length = 0;

        Span<byte> Take(int count)
        {
            if (_length + count > _buffer.Length)
            {
                int size = _buffer.Length * 2;
                while (size < _length + count) size *= 2;
                Array.Resize(ref _buffer, size);
            }
            Span<byte> span = new Span<byte>(_buffer, _length, count);
            _length += count;
            return span;
        }

        public void WriteByte(byte v) => Take(1)[0] = v;
        public void WriteSByte(sbyte v) => Take(1)[0] = (byte)v;
        public void WriteInt16(short v) => BinaryPrimitives.WriteInt16LittleEndian(Take(2), v);
        public void WriteUInt16(ushort v) => BinaryPrimitives.WriteUInt16LittleEndian(Take(2), v);
        public void WriteInt32(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteUInt32(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
        public void WriteFloat(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);

        // A short string: one length byte, then UTF-8, cut at a character boundary past 255 bytes.
        // Null goes as empty.
        public void WriteString(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            int n = bytes.Length;
            if (n > MaxStringBytes)
            {
                n = MaxStringBytes;
                while (n > 0 && (bytes[n] & 0xC0) == 0x80) n--;
            }
            WriteByte((byte)n);
            bytes.AsSpan(0, n).CopyTo(Take(n));
        }

        // A text of any length: its UTF-8 byte count as a varint (seven bits a byte), then the bytes.
        public void WriteText(string s)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            uint n = (uint)bytes.Length;
            while (n >= 0x80)
            {
                WriteByte((byte)(n | 0x80));
                n >>= 7;
            }
            WriteByte((byte)n);
            bytes.AsSpan().CopyTo(Take(bytes.Length));
        }
    }
}
