/*
 * Stand-in for the Unity engine's sound, which no registry serves: clips that hold samples,
 * sources that play them, a listener whose object hears the mix of every playing source through
 * OnAudioFilterRead, as the engine's audio thread hands it over, and a microphone that fills its
 * looping clip in real time. The stand-in microphone hears a voice only while the stand-in game
 * says the local player is talking; otherwise it records silence. Mixing is plain: every source at
 * its volume, with no distance or direction. The real UnityEngine replaces this file in the field.
 */
using System;
using System.Linq;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public sealed class AudioClip : Object
{
    internal float[] Data = new float[0];

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            Data = new float[lengthSamples * channels],
        };

    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, Data, offsetSamples * channels, Math.Min(data.Length, Data.Length - offsetSamples * channels));
        return true;
    }

    /// <summary>Reads from offsetSamples on, wrapping round the end, as a looping recording needs.</summary>
    public bool GetData(float[] data, int offsetSamples)
    {
        if (Data.Length == 0) return false;
        for (int i = 0; i < data.Length; i++) data[i] = Data[(offsetSamples * channels + i) % Data.Length];
        return true;
    }
}

public sealed class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float time { get; set; }
    public float volume { get; set; } = 1f;
    public bool loop { get; set; }
    public bool isPlaying { get; private set; }
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; }
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public bool playOnAwake { get; set; } = true;
    public float dopplerLevel { get; set; } = 1f;

    public void Play() => isPlaying = clip != null;

    public void Stop()
    {
        isPlaying = false;
        time = 0f;
    }

    /// <summary>Adds this source's next stretch of sound to an interleaved stereo buffer.</summary>
    internal void MixInto(float[] buffer, int frames, int rate)
    {
        var c = clip;
        if (c == null || c.samples == 0) { isPlaying = false; return; }
        for (int i = 0; i < frames; i++)
        {
            int s = (int)((time + (double)i / rate) * c.frequency);
            if (s >= c.samples)
            {
                if (!loop) break;
                s %= c.samples;
            }
            float left = c.Data[s * c.channels], right = c.Data[s * c.channels + (c.channels > 1 ? 1 : 0)];
            buffer[2 * i] += left * volume;
            buffer[2 * i + 1] += right * volume;
        }
        time += (float)frames / rate;
        if (time >= c.length)
        {
            if (loop) time %= c.length;
            else Stop();
        }
    }
}

public sealed class AudioListener : Behaviour
{
}

public static class AudioSettings
{
    public static int outputSampleRate => Audio.Rate;
}

public static class Microphone
{
    static AudioClip _clip;
    static double _position;
    static long _recorded;

    /// <summary>
    /// Stand-in only, set by the stand-in game: whether the local player is talking into the
    /// microphone now. While it is false the microphone records silence.
    /// </summary>
    public static bool Talking;

    public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
    {
        _clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        _position = 0;
        return _clip;
    }

    public static void End(string deviceName) => _clip = null;

    public static int GetPosition(string deviceName) => _clip == null ? 0 : (int)_position;

    /// <summary>Records the step's stretch: a 180 Hz voice, rising and falling four times a second.</summary>
    internal static void Record(float seconds)
    {
        var c = _clip;
        if (c == null) return;
        int n = (int)(seconds * c.frequency);
        for (int i = 0; i < n; i++)
        {
            int at = ((int)_position + i) % c.samples;
            double t = (double)(_recorded + i) / c.frequency;
            c.Data[at] = Talking ? (float)(0.3 * Math.Sin(2 * Math.PI * 180 * t) * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 4 * t))) : 0f;
        }
        _position = (_position + n) % c.samples;
        _recorded += n;
    }
}

/// <summary>The engine's mixer: what every playing source adds up to, handed to the listener.</summary>
internal static class Audio
{
    public const int Rate = 48000;
    static double _carry;

    public static void Mix(float seconds)
    {
        Microphone.Record(seconds);
        _carry += seconds * Rate;
        int frames = (int)_carry;
        _carry -= frames;
        if (frames == 0) return;

        var buffer = new float[frames * 2];
        foreach (var s in Object.FindObjectsOfType<AudioSource>())
        {
            if (s.enabled && s.isPlaying) s.MixInto(buffer, frames, Rate);
        }
        var listener = Object.FindObjectsOfType<AudioListener>().FirstOrDefault(l => l.enabled);
        if (listener == null) return;
        foreach (var b in listener.gameObject.GetComponents<MonoBehaviour>())
        {
            if (b.enabled) Engine.Call(b, "OnAudioFilterRead", buffer, 2);
        }
    }
}
