// Stand-in for Unity's UnityEngine.Playables (Playable, ScriptPlayable<T>, PlayableGraph, PlayableBehaviour, PlayableAsset, FrameData, PlayableBinding): a graph of nodes with inputs, weights and local times, driven by PlayableDirector.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public interface IPlayable { internal PlayableNode Node { get; } }

    public interface IPlayableBehaviour
    {
        void OnPlayableDestroy(Playable playable);
        void OnBehaviourPlay(Playable playable, FrameData info);
        void OnBehaviourPause(Playable playable, FrameData info);
        void PrepareFrame(Playable playable, FrameData info);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    /// <summary>The state behind a Playable handle.</summary>
    internal sealed class PlayableNode
    {
        internal PlayableGraph graph;
        internal IPlayableBehaviour behaviour;
        internal readonly List<Playable> inputs = new List<Playable>();
        internal readonly List<float> weights = new List<float>();
        internal double time, duration;
    }

    [Serializable]
    public abstract class PlayableBehaviour : IPlayableBehaviour
    {
        public virtual void OnPlayableDestroy(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void PrepareFrame(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
        internal PlayableBehaviour Copy() => (PlayableBehaviour)MemberwiseClone();
    }

    public struct FrameData
    {
        public float deltaTime { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct Playable : IPlayable
    {
        readonly PlayableNode node;
        internal Playable(PlayableNode node) { this.node = node; }
        internal PlayableNode Node => node;
        PlayableNode IPlayable.Node => node;
        public static Playable Null => default;

        public static Playable Create(PlayableGraph graph, int inputCount = 0) => graph.Add(null, inputCount);
    }

    public struct ScriptPlayable<T> : IPlayable where T : class, IPlayableBehaviour, new()
    {
        readonly PlayableNode node;
        internal ScriptPlayable(PlayableNode node) { this.node = node; }
        internal PlayableNode Node => node;
        PlayableNode IPlayable.Node => node;

        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, null, inputCount);

        /// <summary>As in Unity the template is copied, so the asset's data is never changed by playing it.</summary>
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            T behaviour = template is PlayableBehaviour b ? (T)(object)b.Copy() : template ?? new T();
            return new ScriptPlayable<T>(graph.Add(behaviour, inputCount).Node);
        }

        public T GetBehaviour() => node?.behaviour as T;

        public static implicit operator Playable(ScriptPlayable<T> playable) => new Playable(playable.node);
        public static explicit operator ScriptPlayable<T>(Playable playable)
        {
            if (playable.Node != null && !(playable.Node.behaviour is T))
                throw new InvalidCastException("Can't cast a Playable of behaviour " + playable.Node.behaviour?.GetType() + " to ScriptPlayable<" + typeof(T).Name + ">");
            return new ScriptPlayable<T>(playable.Node);
        }
    }

    public static class PlayableExtensions
    {
        /// <summary>
        /// A handle stays valid here after its graph is destroyed, since only the node reference is
        /// checked; in Unity IsValid turns false once the graph is destroyed.
        /// </summary>
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.Node != null;
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => playable.Node.graph;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.Node.time;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable => playable.Node.time = value;
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => playable.Node.duration;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable => playable.Node.duration = value;
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => playable.Node.inputs.Count;
        public static Playable GetInput<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.Node.inputs[inputIndex];
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable => playable.Node.weights[inputIndex];
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable => playable.Node.weights[inputIndex] = weight;

        /// <summary>
        /// The sourceOutputIndex argument is ignored, where Unity connects that output port of the
        /// source; here the input list also grows to reach inputIndex.
        /// </summary>
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex = 0, float weight = 0f)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            var node = playable.Node;
            while (node.inputs.Count <= inputIndex) { node.inputs.Add(Playable.Null); node.weights.Add(0f); }
            node.inputs[inputIndex] = new Playable(sourcePlayable.Node);
            node.weights[inputIndex] = weight;
        }
    }

    public struct PlayableGraph
    {
        sealed class Data { public readonly List<PlayableNode> nodes = new List<PlayableNode>(); public readonly List<Playable> roots = new List<Playable>(); public string name; }
        readonly Data data;
        PlayableGraph(Data data) { this.data = data; }

        public static PlayableGraph Create(string name = null) => new PlayableGraph(new Data { name = name });
        public Playable GetRootPlayable(int index) => data.roots[index];

        internal void AddRoot(Playable playable) => data.roots.Add(playable);

        internal Playable Add(IPlayableBehaviour behaviour, int inputCount)
        {
            var node = new PlayableNode { graph = this, behaviour = behaviour };
            for (int i = 0; i < inputCount; i++) { node.inputs.Add(Playable.Null); node.weights.Add(0f); }
            data.nodes.Add(node);
            return new Playable(node);
        }

        /// <summary>Destroys the graph: every behaviour gets OnPlayableDestroy, as in Unity.</summary>
        public void Destroy()
        {
            if (data == null) return;
            foreach (var node in data.nodes.ToArray()) node.behaviour?.OnPlayableDestroy(new Playable(node));
            data.nodes.Clear();
            data.roots.Clear();
        }
    }

    public struct PlayableBinding
    {
        public string streamName { get; set; }
        public Object sourceObject { get; set; }
    }

    public interface IPlayableAsset
    {
        double duration { get; }
        IEnumerable<PlayableBinding> outputs { get; }
        Playable CreatePlayable(PlayableGraph graph, GameObject owner);
    }

    public abstract class PlayableAsset : ScriptableObject, IPlayableAsset
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        public virtual double duration => 0d;
        public virtual IEnumerable<PlayableBinding> outputs { get { yield break; } }
    }
}
