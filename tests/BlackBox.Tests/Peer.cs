/*
 * A bare network peer for the network rule tests: it joins the host over the stand-in Netcode's
 * loopback link and sends the media messages that a client's plug-in sends, well formed or not.
 * Everything the host sends it is read and dropped, so the host never waits on it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BlackBox.Tests;

internal sealed class Peer : IDisposable
{
    readonly TcpClient _tcp = new();
    readonly Stream _stream;

    public ulong Id { get; }

    public Peer(int port)
    {
        _tcp.Connect(IPAddress.Loopback, port);
        _stream = _tcp.GetStream();
        var r = new BinaryReader(_stream);
        // The first frame is the host's greeting with this peer's client id.
        var hello = r.ReadBytes(r.ReadInt32());
        Id = BitConverter.ToUInt64(hello, 4);
        new Thread(() =>
        {
            try
            {
                while (true) r.ReadBytes(r.ReadInt32());
            }
            catch (Exception)
            {
                // Closed.
            }
        }) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>A media begin: the tape key and the whole length.</summary>
    public void Begin(int key, int length) => Media("mbegin", key, length, []);

    /// <summary>A media piece: the tape key, its offset and its bytes.</summary>
    public void Chunk(int key, int offset, byte[] piece) => Media("mchunk", key, offset, piece);

    /// <summary>As Net.Pump frames it: a length, then the key, a number and the bytes.</summary>
    void Media(string name, int key, int value, byte[] piece)
    {
        var body = new byte[12 + piece.Length];
        BitConverter.GetBytes(8 + piece.Length).CopyTo(body, 0);
        BitConverter.GetBytes(key).CopyTo(body, 4);
        BitConverter.GetBytes(value).CopyTo(body, 8);
        piece.CopyTo(body, 12);
        var nameBytes = Encoding.UTF8.GetBytes("zenlebex.blackbox." + name);
        var frame = new byte[8 + nameBytes.Length + body.Length];
        BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
        BitConverter.GetBytes(nameBytes.Length).CopyTo(frame, 4);
        nameBytes.CopyTo(frame, 8);
        body.CopyTo(frame, 8 + nameBytes.Length);
        _stream.Write(frame, 0, frame.Length);
    }

    public void Dispose() => _tcp.Close();
}
