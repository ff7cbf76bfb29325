// Stand-in for Unity's audio: clips have a length and no samples; a source plays a clip, advances
// `time` and stops at the clip's end unless it loops; PlayOneShot is recorded for the host to read.
// Leaves out: mixing, 3D attenuation, the listener, effects, sample data.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every PlayOneShot: the source, the clip and its volume scale.</summary>
        internal static readonly List<(AudioSource source, AudioClip clip, float volume)> OneShots = new List<(AudioSource, AudioClip, float)>();

        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public float spatialBlend;
        public float dopplerLevel = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public AudioRolloffMode rolloffMode;
        public float time;
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; time = 0f; }
        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f) { OneShots.Add((this, oneShot, volumeScale)); }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            GameObject go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.volume = volume;
            source.Play();
            Object.Destroy(go, clip != null ? clip.length : 0f);
        }

        internal override void Tick(float dt)
        {
            if (!isPlaying || !enabled) return;
            time += dt;
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }
}
