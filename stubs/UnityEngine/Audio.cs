// Stand-in for UnityEngine's audio: clips keep their samples, sources keep their state, and each
// sound that starts is printed as "[sound] CLIPNAME" instead of being heard.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal float[] Samples = Array.Empty<float>();
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// stream is ignored here; the clip always holds all its samples in memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Samples = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            var src = data.ToArray();
            Array.Copy(src, 0, Samples, offsetSamples * channels, Math.Min(src.Length, Samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float _startedAt = float.NegativeInfinity;
        private bool _playing;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        /// <summary>True from Play until the clip has run out (never, when looping) or Stop.</summary>
        public bool isPlaying => _playing && clip != null &&
            (loop || Time.time - _startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));

        public void Play()
        {
            _playing = true; _startedAt = Time.time;
            Stubs.Output.Line("[sound] " + clip?.name);
        }

        public void Stop() => _playing = false;

        public void PlayOneShot(AudioClip c, float volumeScale) => Stubs.Output.Line("[sound] " + c?.name);

        /// <summary>
        /// Only prints the clip's name, unlike Unity, which creates a temporary object with an
        /// AudioSource at the position and plays the clip there; position and volume are ignored
        /// here.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip c, Vector3 position, float volume) => Stubs.Output.Line("[sound] " + c?.name);
    }
}
