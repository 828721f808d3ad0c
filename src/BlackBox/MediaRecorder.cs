/*
 * Records the local player's own side of a death: while recording is on and the player is alive it
 * keeps a rolling window of the last Seconds-before-death of their first-person view (the gameplay
 * camera drawn into a small texture at the quality's size and rate, read back and stored as JPEG),
 * of what they hear (the listener's mix, folded to mono at 16 kHz) and of their own microphone while
 * they transmit. Each setting under Privacy switches its part off, and what it recorded before goes
 * with it. When the local player dies the window is cut at the death into a MediaTrack, kept for
 * the local tape and sent to the other peers at once; with nothing recorded the tape is marked as
 * having no media instead. Leaving the level drops the window and every kept track.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlackBox;

internal static class MediaRecorder
{
    /// <summary>
    /// The most bytes a track may take: Net refuses anything larger, so the oldest frames go first
    /// until the track fits.
    /// </summary>
    internal static int MaxBytes = Net.MaxMediaBytes;

    /// <summary>JPEG quality of each frame: about 10 KB for a Low frame of the real game.</summary>
    private const int JpegQuality = 60;

    private struct Frame
    {
        public float Time;
        public byte[] Jpeg;
    }

    /// <summary>Frames in the window, oldest first, with their game times.</summary>
    private static readonly List<Frame> _frames = [];
    private static int _frameWidth, _frameHeight;
    private static float _nextFrame;
    private static RenderTexture _target;
    private static Texture2D _readBack;

    /// <summary>
    /// The sound window as a ring of 16 kHz samples; the newest sample is the one just before
    /// _soundHead. Each tick appends the tick's length of sound, so the ring keeps time with the
    /// game clock: 0.1 s of game time adds 1600 samples. _soundTime is the game time of the newest
    /// sample, the last tick on which the player was alive.
    /// </summary>
    private static float[] _sound = [];
    private static int _soundHead, _soundFilled;
    private static double _soundCarry;
    private static float _soundTime;

    /// <summary>Record my audio and Record my voice as the last tick took them.</summary>
    private static bool _hadAudio, _hadVoice;

    private static AudioTap _tap;
    private static AudioClip _mic;
    private static int _micRead;
    private static readonly Queue<float> _voice = new();

    /// <summary>Tracks cut at local deaths, by tape key, until TapeStore.Add takes them.</summary>
    private static readonly Dictionary<int, MediaTrack> _kept = [];
    private static bool _wasActive;

    /// <summary>Every frame, from the runner.</summary>
    public static void Tick()
    {
        if (!Recorder.Active)
        {
            // Leaving the level: nothing recorded there is anyone's any more.
            if (_wasActive) Drop();
            _wasActive = false;
            return;
        }
        _wasActive = true;

        var local = GameNetworkManager.Instance?.localPlayerController;
        if (local == null || local.isPlayerDead) return;

        float now = Time.time;
        if (Plugin.RecordMyView.Value) CaptureView(local, now);
        else _frames.Clear();
        CaptureSound(local);

        // Frames older than the window can never be on a tape.
        float oldest = now - Plugin.TapeSeconds.Value - 0.5f;
        int drop = 0;
        while (drop < _frames.Count && _frames[drop].Time < oldest) drop++;
        if (drop > 0) _frames.RemoveRange(0, drop);
    }

    /// <summary>Low is 320x192 at 15 frames a second, High 480x288 at 20, as the setting describes.</summary>
    private static void CaptureView(GameNetcodeStuff.PlayerControllerB local, float now)
    {
        var cam = local.gameplayCamera;
        if (cam == null || now < _nextFrame) return;
        bool high = Plugin.VideoQuality.Value == "High";
        int w = high ? 480 : 320, h = high ? 288 : 192, fps = high ? 20 : 15;
        // Frames keep to the rate's own beat, whatever the game's frame rate: at 30 steps a second
        // a 15 fps recording takes every second step. A recorder more than a period behind starts
        // a new beat rather than catching up in a burst.
        float period = 1f / fps;
        _nextFrame = now - _nextFrame > period ? now + period : _nextFrame + period;

        if (_target == null || _frameWidth != w || _frameHeight != h)
        {
            // A track has one size, so frames of the old quality go.
            _frames.Clear();
            _frameWidth = w;
            _frameHeight = h;
            _target = new RenderTexture(w, h, 24) { name = "BlackBoxView" };
            _target.Create();
            _readBack = new Texture2D(w, h, TextureFormat.RGB24, false);
        }

        var before = cam.targetTexture;
        cam.targetTexture = _target;
        cam.Render();
        cam.targetTexture = before;

        var active = RenderTexture.active;
        RenderTexture.active = _target;
        _readBack.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        _readBack.Apply(false);
        RenderTexture.active = active;
        _frames.Add(new Frame { Time = now, Jpeg = ImageConversion.EncodeToJPG(_readBack, JpegQuality) });
    }

    /// <summary>Appends this tick's stretch of sound: what the player heard plus their voice while they transmit.</summary>
    private static void CaptureSound(GameNetcodeStuff.PlayerControllerB local)
    {
        bool audio = Plugin.RecordMyAudio.Value, voice = Plugin.RecordMyVoice.Value;
        int capacity = (int)((Plugin.TapeSeconds.Value + 1f) * MediaTrack.SampleRate);
        if (_sound.Length != capacity) { _sound = new float[capacity]; _soundHead = _soundFilled = 0; }

        if (audio && _tap == null && StartOfRound.Instance.audioListener != null)
            _tap = StartOfRound.Instance.audioListener.gameObject.AddComponent<AudioTap>();
        if (voice) ReadMicrophone(local);
        else StopMicrophone();
        // The ring mixes both parts, so a part switched off takes the whole ring with it; what the
        // tap heard while Record my audio was off is thrown away before it is taken again.
        if (SoundSwitchedOff()) _soundHead = _soundFilled = 0;
        if (audio && !_hadAudio) while (_tap != null && _tap.TryTake(out _)) { }
        _hadAudio = audio;
        _hadVoice = voice;

        // Nothing of the sound is wanted; what came before went with the setting that switched off.
        if (!audio && !voice) return;

        _soundCarry += Time.deltaTime * MediaTrack.SampleRate;
        int n = (int)_soundCarry;
        _soundCarry -= n;
        for (int i = 0; i < n; i++)
        {
            float s = 0f;
            if (audio && _tap != null && _tap.TryTake(out float heard)) s += heard;
            if (_voice.Count > 0) s += _voice.Dequeue();
            _sound[_soundHead] = Mathf.Clamp(s, -1f, 1f);
            _soundHead = (_soundHead + 1) % _sound.Length;
            if (_soundFilled < _sound.Length) _soundFilled++;
        }
        _soundTime = Time.time;
    }

    private static bool SoundSwitchedOff() =>
        (_hadAudio && !Plugin.RecordMyAudio.Value) || (_hadVoice && !Plugin.RecordMyVoice.Value);

    /// <summary>New microphone samples since the last read, kept only while the player transmits.</summary>
    private static void ReadMicrophone(GameNetcodeStuff.PlayerControllerB local)
    {
        if (_mic == null)
        {
            // A one-second loop at the tape's own rate; read every frame, it never laps.
            _mic = Microphone.Start(null, true, 1, MediaTrack.SampleRate);
            _micRead = 0;
            return;
        }
        int pos = Microphone.GetPosition(null);
        int count = (pos - _micRead + _mic.samples) % _mic.samples;
        if (count == 0) return;
        var buf = new float[count];
        _mic.GetData(buf, _micRead);
        _micRead = pos;
        bool transmitting = local.voicePlayerState != null && local.voicePlayerState.IsSpeaking;
        if (!transmitting) return;
        // At most a second waits, so a stall never plays the voice late.
        foreach (float s in buf) if (_voice.Count < MediaTrack.SampleRate) _voice.Enqueue(s);
    }

    private static void StopMicrophone()
    {
        if (_mic == null) return;
        Microphone.End(null);
        _mic = null;
        _voice.Clear();
    }

    /// <summary>
    /// The local player died in slot with deaths tapes already sealed for that slot: the tape key is
    /// slot * 16 + (deaths &amp; 15), as Recorder.Seal makes it, so slot 1 on its first death is 16.
    /// </summary>
    public static void OnLocalDeath(int slot, int deaths)
    {
        int key = slot * 16 + (deaths & 15);
        float now = Time.time;
        float from = now - Plugin.TapeSeconds.Value;

        // A setting switched off since the last tick still counts: what it covers stays off the tape.
        var track = new MediaTrack { Width = _frameWidth, Height = _frameHeight };
        foreach (var f in _frames)
        {
            if (f.Time < from || f.Time > now || !Plugin.RecordMyView.Value) continue;
            track.Frames.Add(f.Jpeg);
            track.FrameTimes.Add(f.Time - now);
        }
        int samples = Mathf.Min(_soundFilled, (int)(Plugin.TapeSeconds.Value * MediaTrack.SampleRate));
        if (samples > 0 && !SoundSwitchedOff())
        {
            var pcm = new float[samples];
            int start = (_soundHead - samples + _sound.Length) % _sound.Length;
            for (int i = 0; i < samples; i++) pcm[i] = _sound[(start + i) % _sound.Length];
            track.AudioSamples = samples;
            // The sound ends at the last tick the player was alive, which may be a map sample before
            // the death is seen: ending 0.2 s before it at 5 samples a second, 15 s start at -15.2.
            track.AudioStart = _soundTime - now - samples / (float)MediaTrack.SampleRate;
            track.Adpcm = Adpcm4.Encode(pcm);
        }
        ClearWindow();

        if (track.Frames.Count == 0 && track.AudioSamples == 0)
        {
            Plugin.Debug($"MediaRecorder: nothing recorded for tape {key}.");
            Net.SendMediaNone(key);
            TapeStore.MarkUnavailable(key);
            return;
        }

        var bytes = track.Serialize();
        // Each frame takes its bytes plus 8 for its time and length.
        int excess = bytes.Length - MaxBytes;
        int cut = 0;
        while (excess > 0 && cut < track.Frames.Count) excess -= track.Frames[cut++].Length + 8;
        if (cut > 0)
        {
            track.Frames.RemoveRange(0, cut);
            track.FrameTimes.RemoveRange(0, cut);
            bytes = track.Serialize();
        }

        _kept[key] = track;
        Plugin.Debug($"MediaRecorder: tape {key} has {track.Frames.Count} frames and {track.AudioSamples} samples, {bytes.Length} bytes.");
        Net.SendMedia(key, bytes);
    }

    /// <summary>The track cut for that tape, once; null when there is none.</summary>
    public static MediaTrack TakeLocal(int key)
    {
        if (!_kept.TryGetValue(key, out var track)) return null;
        _kept.Remove(key);
        return track;
    }

    private static void ClearWindow()
    {
        _frames.Clear();
        _soundHead = _soundFilled = 0;
        _voice.Clear();
    }

    private static void Drop()
    {
        ClearWindow();
        _kept.Clear();
        StopMicrophone();
    }

    /// <summary>
    /// Sits on the listener's object and hears what the player hears. The engine calls
    /// OnAudioFilterRead on its audio thread with interleaved samples at the output rate; they are
    /// folded to mono and averaged down to 16 kHz, so 48 kHz becomes one sample for every three.
    /// </summary>
    private sealed class AudioTap : MonoBehaviour
    {
        private readonly Queue<float> _heard = new();
        private double _phase, _sum;
        private int _summed;

        private void OnAudioFilterRead(float[] data, int channels)
        {
            int rate = AudioSettings.outputSampleRate;
            lock (_heard)
            {
                for (int i = 0; i + channels <= data.Length; i += channels)
                {
                    for (int c = 0; c < channels; c++) _sum += data[i + c] / channels;
                    _summed++;
                    _phase += MediaTrack.SampleRate;
                    if (_phase < rate) continue;
                    _phase -= rate;
                    // At most a tenth of a second waits for the main thread, so what was heard stays
                    // in step with the picture even after a while with nobody taking it.
                    if (_heard.Count >= MediaTrack.SampleRate / 10) _heard.Dequeue();
                    _heard.Enqueue((float)(_sum / _summed));
                    _sum = 0;
                    _summed = 0;
                }
            }
        }

        public bool TryTake(out float sample)
        {
            lock (_heard)
            {
                bool any = _heard.Count > 0;
                sample = any ? _heard.Dequeue() : 0f;
                return any;
            }
        }
    }
}
