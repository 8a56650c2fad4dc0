// Stand-in for Unity Netcode's message buffers, delivery kinds and named-message manager: the
// bytes a named message carries, written and read in place.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    public enum LogLevel
    {
        Developer,
        Normal,
        Error,
        Nothing,
    }

    // A struct over one shared buffer, so copies see the same bytes, as in Netcode.
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store
        {
            public byte[] Bytes;
            public int Position;
            public int Length;
            public int MaxSize;
        }

        Store _store;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _store = new Store { Bytes = new byte[size > 0 ? size : 0], MaxSize = maxSize < size ? size : maxSize };
        }

        public int Position => _store == null ? 0 : _store.Position;
        public int Length => _store == null ? 0 : Math.Max(_store.Length, _store.Position);

        public void Seek(int where)
        {
            _store.Position = Math.Max(0, Math.Min(where, _store.Bytes.Length));
            if (_store.Position > _store.Length) _store.Length = _store.Position;
        }

        public void Truncate(int where = -1)
        {
            if (where < 0) where = _store.Position;
            if (_store.Position > where) _store.Position = where;
            if (_store.Length > where) _store.Length = where;
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            if (_store.Position + size > _store.Bytes.Length)
            {
                if (_store.Position + size > _store.MaxSize)
                    throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref _store.Bytes, Math.Min(_store.MaxSize, Math.Max(_store.Position + size, _store.Bytes.Length * 2)));
            }
            Buffer.BlockCopy(value, offset, _store.Bytes, _store.Position, size);
            _store.Position += size;
            if (_store.Position > _store.Length) _store.Length = _store.Position;
        }

        public byte[] ToArray()
        {
            byte[] copy = new byte[Length];
            if (_store != null) Buffer.BlockCopy(_store.Bytes, 0, copy, 0, copy.Length);
            return copy;
        }

        public void Dispose()
        {
            _store = null;
        }
    }

    public struct FastBufferReader
    {
        sealed class Store
        {
            public byte[] Bytes;
            public int Offset;
            public int Length;
            public int Position;
        }

        readonly Store _store;

        internal FastBufferReader(byte[] bytes, int offset, int length)
        {
            _store = new Store { Bytes = bytes, Offset = offset, Length = length };
        }

        public int Length => _store == null ? 0 : _store.Length;
        public int Position => _store == null ? 0 : _store.Position;

        public void Seek(int where)
        {
            _store.Position = Math.Max(0, Math.Min(where, _store.Length));
        }

        public void ReadByteSafe(out byte value)
        {
            if (_store.Position + 1 > _store.Length)
                throw new OverflowException("Reading past the end of the buffer");
            value = _store.Bytes[_store.Offset + _store.Position++];
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (_store.Position + size > _store.Length)
                throw new OverflowException("Reading past the end of the buffer");
            if (value == null || value.Length < offset + size) value = new byte[offset + size];
            Buffer.BlockCopy(_store.Bytes, _store.Offset + _store.Position, value, offset, size);
            _store.Position += size;
        }
    }

    // Named messages: a name both ends register, and the bytes sent under it.
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager _manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        // Messages that came before their handler was registered, handed over at registration.
        readonly List<(string name, ulong sender, byte[] bytes)> _early = new List<(string, ulong, byte[])>();
        const int MaxEarly = 256;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
            for (int i = 0; i < _early.Count; i++)
            {
                if (_early[i].name != name) continue;
                var held = _early[i];
                _early.RemoveAt(i--);
                callback(held.sender, new FastBufferReader(held.bytes, 0, held.bytes.Length));
            }
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // Every reliable kind, Reliable included, is delivered in order by this stub, and
            // UnreliableSequenced is sent like Unreliable, with nothing dropped for arriving late;
            // in Netcode, Reliable may arrive out of order and UnreliableSequenced discards
            // packets older than the last one received.
            _manager.SendNamed(messageName, clientId, messageStream.ToArray(),
                networkDelivery != NetworkDelivery.Unreliable && networkDelivery != NetworkDelivery.UnreliableSequenced);
        }

        internal void Deliver(string name, ulong sender, byte[] bytes, int offset, int length)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
            {
                handler(sender, new FastBufferReader(bytes, offset, length));
            }
            else if (_early.Count < MaxEarly)
            {
                byte[] copy = new byte[length];
                Buffer.BlockCopy(bytes, offset, copy, 0, length);
                _early.Add((name, sender, copy));
            }
        }
    }
}
