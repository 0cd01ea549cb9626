// Stand-in for Unity's UnityEngine.Video: nothing is shown; a VideoPlayer "plays" from when it is enabled (it plays on
// awake) or Play is called, for its clip's length in unscaled time, unless it loops, until Stop.
namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    public sealed class VideoClip : Object
    {
        // A placeholder clip has no frames: it lasts one second unless the loader says otherwise.
        internal double clipLength = 1.0;

        internal VideoClip() { }

        public double length => clipLength;
    }

    public sealed class VideoPlayer : Behaviour
    {
        bool playing, started;
        float startTime;

        public VideoClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;

        double Length => clip != null ? clip.length : 1.0;

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled)
                {
                    started = playing = false;
                    return false;
                }
                if (!started && playOnAwake) Play();
                return playing && (isLooping || Time.unscaledTime - startTime < Length);
            }
        }

        public void Play()
        {
            started = playing = true;
            startTime = Time.unscaledTime;
        }

        public void Stop() => playing = false;

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
    }
}
