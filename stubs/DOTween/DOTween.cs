// Stand-in for DOTween's static DOTween class: To, Shake, Sequence, Init, Kill, KillAll.
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public static class DOTween
    {
        private sealed class Settings : IDOTweenInit
        {
            /// <summary>
            /// Both capacities are ignored and nothing is resized, unlike DOTween, which grows its
            /// tweener and sequence pools to these sizes.
            /// </summary>
            public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity) => this;
        }

        /// <summary>
        /// Init sets nothing up here; DOTween's Init creates its manager and applies its settings.
        /// </summary>
        public static IDOTweenInit Init() => new Settings();

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new TweenerCore<float>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t)
            { add = (a, b) => a + b, sub = (a, b) => a - b, distance = (a, b) => Mathf.Abs(b - a) };

        public static TweenerCore<int> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
            => new TweenerCore<int>(getter, setter, endValue, duration, (a, b, t) => (int)System.Math.Round(a + (b - a) * t))
            { add = (a, b) => a + b, sub = (a, b) => a - b, distance = (a, b) => Mathf.Abs(b - a) };

        public static TweenerCore<Vector2> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => new TweenerCore<Vector2>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t)
            { add = (a, b) => a + b, sub = (a, b) => a - b, distance = (a, b) => (b - a).magnitude };

        public static TweenerCore<Vector3> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
            => new TweenerCore<Vector3>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t)
            { add = (a, b) => a + b, sub = (a, b) => a - b, distance = (a, b) => (b - a).magnitude };

        public static TweenerCore<Color> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => new TweenerCore<Color>(getter, setter, endValue, duration, (a, b, t) => a + (b - a) * t)
            { add = (a, b) => a + b, sub = (a, b) => a - b };

        // Oscillates around the start value with a decreasing amplitude and ends on it.
        public static TweenerCore<Vector3> Shake(DOGetter<Vector3> getter, DOSetter<Vector3> setter, float duration, float strength = 3f, int vibrato = 10, float randomness = 90f, bool ignoreZAxis = true, bool fadeOut = true)
        {
            // The randomness and fadeOut arguments are ignored: the shake runs along one random
            // line and always fades, while DOTween picks a new direction on each shake and fades
            // only when fadeOut is true.
            return Oscillate(getter, setter, RandomDirection(ignoreZAxis) * strength, duration, vibrato);
        }

        internal static Vector3 RandomDirection(bool flat)
        {
            float a = Random.Range(0f, 2f * Mathf.PI), z = flat ? 0f : Random.Range(-1f, 1f), r = Mathf.Sqrt(1f - z * z);
            return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, z);
        }

        internal static TweenerCore<Vector3> Oscillate(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 amplitude, float duration, int vibrato)
        {
            TweenerCore<Vector3> t = new TweenerCore<Vector3>(getter, setter, Vector3.zero, duration,
                (a, b, p) => a + amplitude * ((1f - p) * Mathf.Sin(p * (Mathf.Max(vibrato, 1) + 0.5f) * Mathf.PI)));
            t.ease = Ease.Linear;
            return t;
        }

        public static Sequence Sequence() => new Sequence();

        public static int Kill(object targetOrId, bool complete = false) => targetOrId == null ? 0 : KillWhere(targetOrId, complete);

        public static int KillAll(bool complete = false) => KillWhere(null, complete);

        private static int KillWhere(object targetOrId, bool complete)
        {
            var found = TweenManager.Find(targetOrId);
            foreach (Tween t in found) t.DoKill(complete);
            return found.Count;
        }
    }
}
