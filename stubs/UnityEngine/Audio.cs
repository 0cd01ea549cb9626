// Stand-in for Unity's AudioSource and AudioClip: nothing is heard; a source "plays" its clip for the clip's length
// (or until stopped, when it loops), measured in unscaled time.
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        // A placeholder clip has no samples: it lasts one second unless the loader says otherwise.
        internal float clipLength = 1f;

        internal AudioClip() { }

        public float length => clipLength;
    }

    public sealed class AudioSource : Behaviour
    {
        bool playing;
        float startTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => playing && clip != null && isActiveAndEnabled && (loop || Time.unscaledTime - startTime < clip.length);

        public void Play()
        {
            playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }
}
