// Stand-in for Unity's UnityEngine.Playables.PlayableDirector: plays a TimelineAsset in the frame loop, driving its tracks' mixers and clips' behaviours.
using System;
using System.Collections.Generic;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    public enum DirectorWrapMode { Hold, Loop, None }
    public enum PlayState { Paused, Playing }

    public class PlayableDirector : Behaviour
    {
        sealed class TrackRun { public TrackAsset track; public Playable mixer; public List<TimelineClip> clips; public bool[] playing; }

        PlayableAsset asset;
        readonly Dictionary<Object, Object> bindings = new Dictionary<Object, Object>();
        readonly List<TrackRun> tracks = new List<TrackRun>();
        PlayableGraph graph;
        Playable root;
        bool built, ticking, stopRaised;

        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.Hold;
        public double time { get; set; }
        public PlayState state { get; private set; } = PlayState.Paused;
        public double duration => asset != null ? asset.duration : 0d;

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> stopped;

        public PlayableAsset playableAsset
        {
            get => asset;
            set { if (asset != value) { DestroyGraph(); asset = value; time = 0d; } }
        }

        public void SetGenericBinding(Object key, Object value) { if (key != null) bindings[key] = value; }
        public Object GetGenericBinding(Object key) => key != null && bindings.TryGetValue(key, out var value) ? value : null;
        public void ClearGenericBinding(Object key) { if (key != null) bindings.Remove(key); }

        public void Play()
        {
            if (asset == null) return;
            // Played again from its end: a fresh graph, as Unity gives after the director was stopped or disabled.
            if (time >= duration) { DestroyGraph(); time = 0d; }
            if (!built) Build();
            state = PlayState.Playing;
            stopRaised = false;
            SetTicking(true);
            played?.Invoke(this);
        }

        public void Pause()
        {
            if (state != PlayState.Playing) return;
            state = PlayState.Paused;
            SetTicking(false);
        }

        public void Resume()
        {
            if (!built || state == PlayState.Playing) return;
            state = PlayState.Playing;
            SetTicking(true);
        }

        public void Stop()
        {
            bool wasBuilt = built;
            state = PlayState.Paused;
            SetTicking(false);
            DestroyGraph();
            time = 0d;
            if (wasBuilt && !stopRaised) stopped?.Invoke(this);
        }

        void SetTicking(bool on)
        {
            if (on == ticking) return;
            ticking = on;
            if (on) StandIn.FrameUpdate += Tick; else StandIn.FrameUpdate -= Tick;
        }

        void Tick()
        {
            // Disabling or destroying the director stops it, as in Unity.
            if (this == null || !isActiveAndEnabled) { Stop(); return; }
            if (state != PlayState.Playing || !built) return;
            float dt = Time.deltaTime;
            double previous = time;
            time += dt;
            bool ended = time >= duration;
            if (ended && extrapolationMode == DirectorWrapMode.Loop && duration > 0d)
            {
                time %= duration;
                previous = -1d;
                ended = false;
            }
            else if (ended) time = duration;

            Process(previous, dt);

            if (!ended || !built) return;
            if (extrapolationMode == DirectorWrapMode.None) { Stop(); return; }
            // Hold: the last frame stays; the graph lives on until Stop or another asset.
            state = PlayState.Paused;
            SetTicking(false);
            stopRaised = true;
            stopped?.Invoke(this);
        }

        void Build()
        {
            graph = PlayableGraph.Create(name);
            root = asset.CreatePlayable(graph, gameObject);
            built = true;
            if (asset is TimelineAsset timeline)
            {
                foreach (var track in timeline.GetOutputTracks())
                {
                    if (track == null) continue;
                    var run = new TrackRun { track = track, clips = new List<TimelineClip>(track.GetClips()) };
                    run.playing = new bool[run.clips.Count];
                    run.mixer = track.CreateTrackMixer(graph, gameObject, run.clips.Count);
                    run.mixer.SetDuration(track.duration);
                    for (int i = 0; i < run.clips.Count; i++)
                    {
                        var clip = run.clips[i];
                        var input = clip.asset is PlayableAsset clipAsset ? clipAsset.CreatePlayable(graph, gameObject) : Playable.Create(graph);
                        if (!input.IsValid()) input = Playable.Create(graph);
                        input.SetDuration(clip.duration);
                        run.mixer.ConnectInput(i, input, 0, 0f);
                    }
                    root.ConnectInput(root.GetInputCount(), run.mixer, 0, 1f);
                    tracks.Add(run);
                }
            }
            root.SetDuration(duration);
        }

        /// <summary>One evaluation: weight 1 for the clips under the play head (or jumped over since the last frame), local times, play/pause, then each track's ProcessFrame with its binding.</summary>
        void Process(double previous, float dt)
        {
            root.SetTime(time);
            foreach (var run in tracks)
            {
                object binding = GetGenericBinding(run.track);
                var info = new FrameData { deltaTime = dt, weight = 1f };
                for (int i = 0; i < run.clips.Count; i++)
                {
                    var clip = run.clips[i];
                    var input = run.mixer.GetInput(i);
                    bool active = (time >= clip.start && time < clip.end) || (previous >= 0d && previous < clip.start && time >= clip.end);
                    // The local time is the play head minus the clip start, held within the clip;
                    // no clip-in, speed, extrapolation or blending is applied as Unity's Timeline
                    // would.
                    input.SetTime(Math.Min(Math.Max(time - clip.start, 0d), clip.duration));
                    run.mixer.SetInputWeight(i, active ? 1f : 0f);
                    var behaviour = input.Node.behaviour;
                    var clipInfo = new FrameData { deltaTime = dt, weight = active ? 1f : 0f };
                    if (active != run.playing[i])
                    {
                        run.playing[i] = active;
                        if (active) behaviour?.OnBehaviourPlay(input, clipInfo); else behaviour?.OnBehaviourPause(input, clipInfo);
                    }
                    if (active) behaviour?.PrepareFrame(input, clipInfo);
                }
                run.mixer.Node.behaviour?.PrepareFrame(run.mixer, info);
                for (int i = 0; i < run.clips.Count; i++)
                    if (run.playing[i]) run.mixer.GetInput(i).Node.behaviour?.ProcessFrame(run.mixer.GetInput(i), new FrameData { deltaTime = dt, weight = 1f }, binding);
                run.mixer.Node.behaviour?.ProcessFrame(run.mixer, info, binding);
            }
        }

        void DestroyGraph()
        {
            if (!built) return;
            built = false;
            var info = new FrameData();
            foreach (var run in tracks)
                for (int i = 0; i < run.clips.Count; i++)
                    if (run.playing[i]) run.mixer.GetInput(i).Node.behaviour?.OnBehaviourPause(run.mixer.GetInput(i), info);
            tracks.Clear();
            graph.Destroy();
            graph = default;
            root = Playable.Null;
        }
    }
}
