// Stand-in for the Unity engine: audio clips keep their samples; audio sources record what they play
// (EngineHost.Played, which the host reads).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        public readonly partial record struct PlayedSound(AudioClip Clip, float Volume, Vector3 Position, float Time);
        public static readonly List<PlayedSound> Played = new();
    }

    public sealed partial class AudioClip : Object
    {
        float[] _data = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { _name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            int o = offsetSamples * channels;
            for (int i = 0; i < data.Length && o + i < _data.Length; i++) _data[o + i] = data[i];
            return true;
        }
        /// <summary>
        /// Copying stops at the clip's end and the result is always true, whereas Unity's GetData
        /// wraps a read that runs past the end round to the clip's start.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            int o = offsetSamples * channels;
            for (int i = 0; i < data.Length && o + i < _data.Length; i++) data[i] = _data[o + i];
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        [NonSerialized] double _start = -1;
        public bool isPlaying => _start >= 0 && clip != null && (loop || EngineHost.s_time < _start + clip.length);
        /// <summary>
        /// No sound is made: the clip, volume, position and time are added to EngineHost.Played,
        /// and the start time kept here is all that isPlaying goes by.
        /// </summary>
        public void Play()
        {
            _start = EngineHost.s_time;
            if (clip != null) EngineHost.Played.Add(new EngineHost.PlayedSound(clip, volume, transform.position, Time.time));
        }
        public void Stop() => _start = -1;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) EngineHost.Played.Add(new EngineHost.PlayedSound(clip, volume * volumeScale, transform.position, Time.time));
        }
        // A temporary source at the point, gone when the clip has played.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }
    }
}
