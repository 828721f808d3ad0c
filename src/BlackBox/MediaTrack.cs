/*
 * The victim's own first-person video and sound for one tape: JPEG frames with their times from
 * the death, and 16 kHz mono sound as 4-bit ADPCM. It travels between peers as bytes, in this
 * order, little-endian: "BBMT", version 1, width, height, frame count, then each frame's time,
 * length and bytes, then the sound's start, sample count, ADPCM length and bytes. Those bytes come
 * from other players, so Deserialize checks every count and length against what remains and
 * returns null for anything short, long or inconsistent; it never throws.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BlackBox;

internal sealed class MediaTrack
{
    private const int Magic = 0x544D4242; // "BBMT" read as a little-endian int
    private const int Version = 1;
    /// <summary>The sound's rate, which MonitorView.BuildWave counts with too.</summary>
    public const int SampleRate = 16000;

    public int Width;
    public int Height;
    /// <summary>Encoded pictures, oldest first; ImageConversion.LoadImage decodes each.</summary>
    public List<byte[]> Frames = [];
    /// <summary>Seconds from the death, ascending, so negative before it.</summary>
    public List<float> FrameTimes = [];
    /// <summary>Seconds from the death of the first sample: -15 means the sound starts 15 s before.</summary>
    public float AudioStart;
    public int AudioSamples;
    public byte[] Adpcm = [];

    /// <summary>The sound as a clip for the monitor's speaker.</summary>
    public AudioClip MakeClip()
    {
        var clip = AudioClip.Create("BlackBoxTape", AudioSamples, 1, SampleRate, false);
        clip.SetData(Adpcm4.Decode(Adpcm, AudioSamples), 0);
        return clip;
    }

    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Magic);
        w.Write(Version);
        w.Write(Width);
        w.Write(Height);
        w.Write(Frames.Count);
        for (int i = 0; i < Frames.Count; i++)
        {
            w.Write(FrameTimes[i]);
            w.Write(Frames[i].Length);
            w.Write(Frames[i]);
        }
        w.Write(AudioStart);
        w.Write(AudioSamples);
        w.Write(Adpcm.Length);
        w.Write(Adpcm);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>The track in those bytes, or null when they are not exactly one valid track.</summary>
    public static MediaTrack Deserialize(byte[] data)
    {
        if (data == null) return null;
        var r = new Reader(data);
        if (!r.Int(out int magic) || magic != Magic || !r.Int(out int version) || version != Version) return null;
        var m = new MediaTrack();
        if (!r.Int(out m.Width) || !r.Int(out m.Height) || m.Width < 0 || m.Height < 0) return null;
        // Each frame needs at least its time and length, 8 bytes, so a count past that is a lie.
        if (!r.Int(out int frames) || frames < 0 || frames > r.Remaining / 8) return null;
        float last = float.NegativeInfinity;
        for (int i = 0; i < frames; i++)
        {
            if (!r.Float(out float t) || !(t > last) || !r.Int(out int len) || !r.Bytes(len, out var frame)) return null;
            last = t;
            m.FrameTimes.Add(t);
            m.Frames.Add(frame);
        }
        if (!r.Float(out m.AudioStart) || float.IsNaN(m.AudioStart) || float.IsInfinity(m.AudioStart)) return null;
        if (!r.Int(out m.AudioSamples) || m.AudioSamples < 0) return null;
        // Two samples a byte: 5 samples need 3 bytes, no more and no fewer.
        if (!r.Int(out int adpcmLength) || adpcmLength != (int)(((long)m.AudioSamples + 1) / 2)) return null;
        if (!r.Bytes(adpcmLength, out m.Adpcm) || r.Remaining != 0) return null;
        return m;
    }

    /// <summary>Reads little-endian values, answering false instead of reading past the end.</summary>
    private sealed class Reader(byte[] data)
    {
        private int _at;

        public int Remaining => data.Length - _at;

        public bool Int(out int v)
        {
            v = 0;
            if (Remaining < 4) return false;
            v = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(data, _at, 4));
            _at += 4;
            return true;
        }

        public bool Float(out float v)
        {
            v = 0;
            if (!Int(out int bits)) return false;
            v = BitConverter.Int32BitsToSingle(bits);
            return true;
        }

        public bool Bytes(int length, out byte[] v)
        {
            v = null;
            if (length < 0 || length > Remaining) return false;
            v = new byte[length];
            Buffer.BlockCopy(data, _at, v, 0, length);
            _at += length;
            return true;
        }
    }
}
