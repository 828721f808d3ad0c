/*
 * Stand-in for Netcode for GameObjects (Unity.Netcode) and Unity.Collections, which no registry
 * serves. The transport is plain TCP on 127.0.0.1: a host listens on a port and gives each client
 * that connects the next client id (the host is 0); a client talks to the host only, as Netcode
 * clients do. Named messages arrive on reader threads and are handed to their handlers on the main
 * thread during an engine step. FastBufferWriter and FastBufferReader serialize values as their raw
 * bytes, little-endian on this machine: an int takes 4 bytes, a double 8. ServerTime is the
 * machine's clock, so every peer on the machine reads the same time. The real Netcode replaces
 * this file in the field.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct NetworkTime
    {
        public double Time;
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public ulong NetworkObjectId { get; set; }
    }

    /// <summary>Writes values into a buffer of fixed capacity; writing past it throws, as Netcode does.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        byte[] _buffer;
        readonly int _max;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[size];
            _max = Math.Max(size, maxSize);
        }

        public int Position { get; private set; }
        public int Length { get; private set; }

        unsafe void Reserve(int bytes)
        {
            if (Position + bytes > _max) throw new OverflowException("Writing past the end of the buffer");
            if (Position + bytes > _buffer.Length) Array.Resize(ref _buffer, Math.Min(_max, Math.Max(_buffer.Length * 2, Position + bytes)));
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            Reserve(sizeof(T));
            T copy = value;
            MemoryMarshal.Write(new Span<byte>(_buffer, Position, sizeof(T)), ref copy);
            Position += sizeof(T);
            Length = Math.Max(Length, Position);
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length;
            Reserve(size);
            Buffer.BlockCopy(value, offset, _buffer, Position, size);
            Position += size;
            Length = Math.Max(Length, Position);
        }

        public byte[] ToArray() => _buffer.Take(Length).ToArray();

        public void Dispose()
        {
        }
    }

    /// <summary>Reads values back in the order they were written; a safe read past the end throws.</summary>
    public sealed class FastBufferReader
    {
        readonly byte[] _data;

        public FastBufferReader(byte[] data, Allocator allocator)
        {
            _data = data;
        }

        public int Position { get; private set; }
        public int Length => _data.Length;

        /// <summary>True when that many bytes remain, which the unchecked reads after it rely on.</summary>
        public bool TryBeginRead(int bytes) => Position + bytes <= _data.Length;

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (!TryBeginRead(sizeof(T))) throw new OverflowException("Reading past the end of the buffer");
            ReadValue(out value);
        }

        public unsafe void ReadValue<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_data, Position, sizeof(T)));
            Position += sizeof(T);
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (!TryBeginRead(size)) throw new OverflowException("Reading past the end of the buffer");
            Buffer.BlockCopy(_data, Position, value, offset, size);
            Position += size;
        }
    }

    public sealed class CustomMessagingManager
    {
        readonly NetworkManager _manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => Handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => Handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            _manager.Send(clientId, messageName, messageStream.ToArray());
        }
    }

    /// <summary>One peer's end of the loopback network: a host or a client.</summary>
    public sealed class NetworkManager
    {
        public const ulong ServerClientId = 0;
        static readonly DateTime Epoch = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        sealed class Link
        {
            public ulong Id;
            public TcpClient Tcp;
            public Stream Stream;
        }

        readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        readonly ConcurrentDictionary<ulong, Link> _links = new ConcurrentDictionary<ulong, Link>();
        readonly List<ulong> _connected = new List<ulong>();
        TcpListener _listener;
        long _nextId;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connected.ToArray();
        public NetworkTime ServerTime => new NetworkTime { Time = (DateTime.UtcNow - Epoch).TotalSeconds };

        /// <summary>On the host: a client joined (its id). On a client: it was let in (its own id).</summary>
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        NetworkManager() => CustomMessagingManager = new CustomMessagingManager(this);

        /// <summary>Listens on 127.0.0.1:port; the host is client 0 and the first to be connected.</summary>
        public static NetworkManager StartHost(int port)
        {
            var m = new NetworkManager { IsServer = true, IsListening = true };
            m._connected.Add(ServerClientId);
            m._listener = new TcpListener(IPAddress.Loopback, port);
            m._listener.Start();
            new Thread(m.AcceptLoop) { IsBackground = true, Name = "Netcode accept" }.Start();
            Singleton = m;
            return m;
        }

        /// <summary>Connects to a host on 127.0.0.1:port; listening once the host has given it an id.</summary>
        public static NetworkManager StartClient(int port)
        {
            var m = new NetworkManager();
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            tcp.NoDelay = true;
            var link = new Link { Id = ServerClientId, Tcp = tcp, Stream = tcp.GetStream() };
            m._links[ServerClientId] = link;
            new Thread(() => m.ReadLoop(link)) { IsBackground = true, Name = "Netcode read" }.Start();
            Singleton = m;
            return m;
        }

        public void Shutdown()
        {
            IsListening = false;
            _listener?.Stop();
            foreach (var l in _links.Values) l.Tcp.Close();
            _links.Clear();
            if (Singleton == this) Singleton = null;
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var tcp = _listener.AcceptTcpClient();
                    tcp.NoDelay = true;
                    var link = new Link { Id = (ulong)Interlocked.Increment(ref _nextId), Tcp = tcp, Stream = tcp.GetStream() };
                    _links[link.Id] = link;
                    // The first frame tells the client its id; an empty name marks it.
                    Write(link, "", BitConverter.GetBytes(link.Id));
                    _inbox.Enqueue(() =>
                    {
                        _connected.Add(link.Id);
                        OnClientConnectedCallback?.Invoke(link.Id);
                    });
                    new Thread(() => ReadLoop(link)) { IsBackground = true, Name = "Netcode read" }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>Frames are: total length, name length, name (UTF-8), body.</summary>
        void ReadLoop(Link link)
        {
            try
            {
                var r = new BinaryReader(link.Stream);
                while (true)
                {
                    int total = r.ReadInt32();
                    var frame = r.ReadBytes(total);
                    if (frame.Length < total) break;
                    int nameLength = BitConverter.ToInt32(frame, 0);
                    string name = Encoding.UTF8.GetString(frame, 4, nameLength);
                    var body = frame.Skip(4 + nameLength).ToArray();
                    if (name.Length == 0)
                    {
                        ulong id = BitConverter.ToUInt64(body, 0);
                        _inbox.Enqueue(() =>
                        {
                            LocalClientId = id;
                            _connected.Add(ServerClientId);
                            _connected.Add(id);
                            IsListening = true;
                            OnClientConnectedCallback?.Invoke(id);
                        });
                    }
                    else
                    {
                        _inbox.Enqueue(() => Deliver(link.Id, name, body));
                    }
                }
            }
            catch (Exception)
            {
                // The other end went away.
            }
            _inbox.Enqueue(() =>
            {
                _links.TryRemove(link.Id, out _);
                _connected.Remove(link.Id);
                if (!IsServer) IsListening = false;
                OnClientDisconnectCallback?.Invoke(link.Id);
            });
        }

        void Deliver(ulong sender, string name, byte[] body)
        {
            if (!CustomMessagingManager.Handlers.TryGetValue(name, out var handler)) return;
            try
            {
                handler(sender, new FastBufferReader(body, Allocator.Temp));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[Error  :Netcode] {name}: {e}");
            }
        }

        internal void Send(ulong to, string name, byte[] body)
        {
            if (to == LocalClientId && IsServer)
            {
                _inbox.Enqueue(() => Deliver(LocalClientId, name, body));
                return;
            }
            // A client reaches the host only.
            if (!_links.TryGetValue(IsServer ? to : ServerClientId, out var link)) return;
            try
            {
                Write(link, name, body);
            }
            catch (Exception)
            {
                // The reader thread reports the lost link.
            }
        }

        static void Write(Link link, string name, byte[] body)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            var frame = new byte[8 + nameBytes.Length + body.Length];
            BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
            BitConverter.GetBytes(nameBytes.Length).CopyTo(frame, 4);
            nameBytes.CopyTo(frame, 8);
            body.CopyTo(frame, 8 + nameBytes.Length);
            lock (link)
            {
                link.Stream.Write(frame, 0, frame.Length);
            }
        }

        /// <summary>Runs on the main thread during an engine step: everything received since the last.</summary>
        internal void Dispatch()
        {
            while (_inbox.TryDequeue(out var a)) a();
        }
    }
}
