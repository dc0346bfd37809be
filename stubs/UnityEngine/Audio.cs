// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioRolloffMode, AudioSettings), written for this
// project from the plug-in's calls. Nothing is heard: AudioLog records what started playing, and isPlaying follows
// the clip's length by Time.time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public static class AudioSettings
    {
        /// The audio clock; here it runs with Time.time.
        public static double dspTime => Time.time;
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data = new float[0];
        private int _samples, _channels, _frequency;

        private AudioClip() { }

        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;

        /// lengthSamples counts sample frames per channel, as in Unity.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// Writes interleaved samples from the frame offsetSamples on, wrapping past the end to the start, as Unity does.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= _samples) throw new ArgumentException("AudioClip.SetData failed; invalid offsetSamples");
            if (data == null || data.Length == 0) throw new ArgumentException("AudioClip.SetData failed; invalid data");
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= _samples) throw new ArgumentException("AudioClip.GetData failed; invalid offsetSamples");
            if (data == null || data.Length == 0) throw new ArgumentException("AudioClip.GetData failed; invalid data");
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }
    }

    /// What started playing, for the host and the tests: one line "<clip name> at (x, y, z)" per sound.
    public static class AudioLog
    {
        private static readonly List<string> s_lines = new List<string>();
        private static readonly List<(AudioSource source, int playId, float startAt, string line)> s_delayed = new List<(AudioSource, int, float, string)>();

        internal static string Line(AudioClip clip, Vector3 position) => clip.name + " at " + position.ToString();

        internal static void Started(string line) { lock (s_lines) s_lines.Add(line); }
        // A delayed start counts once its time has come, unless the source was stopped, restarted or destroyed before.
        internal static void StartsLater(AudioSource source, int playId, float startAt, string line)
        {
            lock (s_lines) s_delayed.Add((source, playId, startAt, line));
        }

        /// Returns and forgets everything that started playing since the last call, in the order it started.
        public static List<string> TakePlayed()
        {
            lock (s_lines)
            {
                float now = Time.time;
                var due = s_delayed.FindAll(d => d.startAt <= now);
                s_delayed.RemoveAll(d => d.startAt <= now || !Object.Alive(d.source) || d.source.PlayId != d.playId);
                due.Sort((a, b) => a.startAt.CompareTo(b.startAt));
                foreach (var d in due)
                    if (Object.Alive(d.source) && d.source.PlayId == d.playId) s_lines.Add(d.line);
                var result = new List<string>(s_lines);
                s_lines.Clear();
                return result;
            }
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _volume = 1f, _pitch = 1f, _spatialBlend, _minDistance = 1f, _maxDistance = 500f, _dopplerLevel = 1f, _spread;
        private bool _loop, _mute, _playOnAwake = true;
        private int _priority = 128;
        private AudioRolloffMode _rolloff = AudioRolloffMode.Logarithmic;

        // Playback: the main clip from _mainStart (Time.time, later for delayed starts) and one-shots until _oneShotEnd.
        private bool _mainActive, _paused;
        private AudioClip _mainClip;
        private float _mainStart, _oneShotEnd = float.NegativeInfinity, _pausedAt, _startOffset;
        private int _playId;

        internal int PlayId => _playId;

        public AudioClip clip { get => _clip; set => _clip = value; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get => _pitch; set => _pitch = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Mathf.Clamp01(value); }
        public float minDistance { get => _minDistance; set => _minDistance = Math.Max(0f, value); }
        public float maxDistance { get => _maxDistance; set => _maxDistance = Math.Max(_minDistance, value); }
        public float dopplerLevel { get => _dopplerLevel; set => _dopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        public float spread { get => _spread; set => _spread = Mathf.Clamp(value, 0f, 360f); }
        public AudioRolloffMode rolloffMode { get => _rolloff; set => _rolloff = value; }
        public bool loop { get => _loop; set => _loop = value; }
        public bool mute { get => _mute; set => _mute = value; }
        public bool playOnAwake { get => _playOnAwake; set => _playOnAwake = value; }
        public int priority { get => _priority; set => _priority = Math.Max(0, Math.Min(256, value)); }

        private float Now => _paused ? _pausedAt : Time.time;
        private float Rate => Math.Max(Math.Abs(_pitch), 1e-6f);
        private bool MainSounding => _mainActive && Alive(_mainClip) && (_loop || Now < _mainStart + _mainClip.length / Rate);

        /// True from a play call (delays included) until the clip's length has passed; false while paused and after Stop.
        public bool isPlaying => !_paused && (MainSounding || Time.time < _oneShotEnd);

        /// Seconds into the main clip.
        public float time
        {
            get
            {
                if (!_mainActive || !Alive(_mainClip)) return _startOffset;
                float t = Math.Max(0f, (Now - _mainStart) * Rate);
                float len = _mainClip.length;
                return len <= 0f ? 0f : _loop ? t % len : Math.Min(t, len);
            }
            set
            {
                float v = Math.Max(0f, value);
                if (_mainActive) _mainStart = Now - v / Rate; else _startOffset = v;
            }
        }

        private bool CanPlay()
        {
            if (isActiveAndEnabled) return true;
            Debug.LogWarning("Can not play a disabled audio source");
            return false;
        }

        private void StartMain(float delay)
        {
            if (!CanPlay() || !Alive(_clip)) return;
            float now = Time.time;
            _paused = false;
            _mainActive = true;
            _mainClip = _clip;
            _mainStart = now + delay - _startOffset / Rate;
            _startOffset = 0f;
            _playId++;
            string line = AudioLog.Line(_clip, transform.position);
            if (delay <= 0f) AudioLog.Started(line); else AudioLog.StartsLater(this, _playId, now + delay, line);
        }

        /// For the engine loop: Unity starts a playOnAwake source natively (not through Play()) each time it becomes active and enabled.
        internal void OnBecameActiveByEngine()
        {
            if (_playOnAwake && Alive(_clip) && isActiveAndEnabled) StartMain(0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() => StartMain(0f);

        /// The delay counts samples at 44.1 kHz, as in Unity.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay) => StartMain(delay / 44100f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayDelayed(float delay) => StartMain(Math.Max(0f, delay));

        /// time is on the AudioSettings.dspTime clock.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayScheduled(double time) => StartMain((float)Math.Max(0.0, time - AudioSettings.dspTime));

        // As in Unity, the one-argument form calls the two-argument form.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (ReferenceEquals(clip, null) || !Alive(clip)) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!CanPlay()) return;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.time + clip.length / Rate);
            AudioLog.Started(AudioLog.Line(clip, transform.position));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);

        /// As in Unity: a temporary "One shot audio" object plays the clip through Play() and is destroyed after the clip's length.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        public void Stop()
        {
            _mainActive = false;
            _paused = false;
            _oneShotEnd = float.NegativeInfinity;
            _playId++;
        }

        public void Pause()
        {
            if (_paused || !isPlaying) return;
            _paused = true;
            _pausedAt = Time.time;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            Resume();
        }

        private void Resume()
        {
            float gap = Time.time - _pausedAt;
            _mainStart += gap;
            _oneShotEnd += gap;
        }
    }
}
