// Stand-in for Unity's UnityEngine.Timeline (TimelineAsset, TrackAsset, TimelineClip, ITimelineClipAsset, ClipCaps, the track attributes): tracks of clips, each clip pointing at a PlayableAsset.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, All = 31 }

    public interface ITimelineClipAsset { ClipCaps clipCaps { get; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public readonly Type inspectedType;
        public TrackClipTypeAttribute(Type clipClass) { inspectedType = clipClass; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public readonly Type type;
        public TrackBindingTypeAttribute(Type type) { this.type = type; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public Color color { get; }
        public TrackColorAttribute(float r, float g, float b) { color = new Color(r, g, b); }
    }

    /// <summary>A clip on a track: a time range and the PlayableAsset that makes its playable.</summary>
    [Serializable]
    public class TimelineClip
    {
        [SerializeField] double m_Start;
        [SerializeField] double m_Duration;
        [SerializeField] PlayableAsset m_Asset;
        [SerializeField] string m_DisplayName;

        public double start { get => m_Start; set => m_Start = value; }
        public double duration { get => m_Duration; set => m_Duration = value; }
        public double end => m_Start + m_Duration;
        public Object asset { get => m_Asset; set => m_Asset = value as PlayableAsset; }
        public string displayName { get => m_DisplayName; set => m_DisplayName = value; }
    }

    public abstract class TrackAsset : PlayableAsset, ISerializationCallbackReceiver
    {
        [SerializeField] List<TimelineClip> m_Clips = new List<TimelineClip>();

        // A clip whose asset did not load (no file, or a type the loader can't make) is left out.
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        void ISerializationCallbackReceiver.OnAfterDeserialize() => m_Clips.RemoveAll(c => c == null || c.asset == null);

        public IEnumerable<TimelineClip> GetClips() => m_Clips;

        public TimelineClip CreateClip<T>() where T : ScriptableObject, IPlayableAsset
        {
            var clip = new TimelineClip { asset = ScriptableObject.CreateInstance<T>(), duration = 1d };
            foreach (var c in m_Clips) clip.start = Math.Max(clip.start, c.end);
            m_Clips.Add(clip);
            return clip;
        }

        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) => Playable.Create(graph, inputCount);

        public sealed override Playable CreatePlayable(PlayableGraph graph, GameObject owner) => Playable.Null;

        public override double duration { get { double d = 0; foreach (var c in m_Clips) d = Math.Max(d, c.end); return d; } }

        /// <summary>One output, keyed by the track itself (the key of PlayableDirector.SetGenericBinding).</summary>
        public override IEnumerable<PlayableBinding> outputs
        {
            get { yield return new PlayableBinding { streamName = name, sourceObject = this }; }
        }
    }

    public class TimelineAsset : PlayableAsset, ISerializationCallbackReceiver
    {
        [SerializeField] List<TrackAsset> m_Tracks = new List<TrackAsset>();

        // A track that did not load (no file, or a type the loader can't make) is left out.
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        void ISerializationCallbackReceiver.OnAfterDeserialize() => m_Tracks.RemoveAll(t => t == null);

        public int outputTrackCount => m_Tracks.Count;
        public TrackAsset GetOutputTrack(int index) => m_Tracks[index];
        public IEnumerable<TrackAsset> GetOutputTracks() => m_Tracks;

        public T CreateTrack<T>(string name = null) where T : TrackAsset, new()
        {
            var track = ScriptableObject.CreateInstance<T>();
            track.name = name ?? typeof(T).Name;
            m_Tracks.Add(track);
            return track;
        }

        public override double duration { get { double d = 0; foreach (var t in m_Tracks) d = Math.Max(d, t.duration); return d; } }

        /// <summary>The timeline's own playable: the root of the director's graph; its time is the director's time.</summary>
        public override Playable CreatePlayable(PlayableGraph graph, GameObject owner)
        {
            var root = Playable.Create(graph);
            root.SetDuration(duration);
            graph.AddRoot(root);
            return root;
        }
    }
}
