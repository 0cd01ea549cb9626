// Stand-in for Unity's ParticleSystem: nothing is simulated; a system emits from when its object is active (it plays
// on awake) until Stop, and its particles vanish as soon as it stops emitting.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystem : Component
    {
        bool emitting = true;

        public struct EmissionModule { }

        public struct ShapeModule
        {
            readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) { this.system = system; }

            public Mesh mesh { get => system.shapeMesh; set => system.shapeMesh = value; }
        }

        Mesh shapeMesh;

        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule(this);
        public bool isEmitting => emitting && gameObject.activeInHierarchy;

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.emitting = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var s in Systems(withChildren)) s.emitting = false; }
        public bool IsAlive(bool withChildren = true) => System.Array.Exists(Systems(withChildren), s => s.isEmitting);
    }
}
