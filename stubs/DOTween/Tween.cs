// Stand-in for DOTween's Tween, Tweener, TweenerCore and Sequence: tweens that run in the frame loop (UnityEngine.StandIn.FrameUpdate).
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public abstract class Tween
    {
        public object id;
        public object target;
        public float timeScale = 1f;

        internal float delay, duration, time;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal AnimationCurve easeCurve;
        internal bool active = true, playing = true, started, complete, backwards, autoKill = true;
        internal bool isIndependentUpdate, isRelative, isSpeedBased;
        internal Sequence parent;
        internal TweenCallback onStart, onUpdate, onComplete, onRewind;

        protected Tween() { TweenManager.Add(this); }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : delay + duration * loops;

        internal abstract void Startup();
        internal abstract void Apply(int loop, float position, bool callbacks);
        internal abstract void Reset();

        // Moves the tween to `to` seconds from its start (delay included) and sets the values there.
        internal void Goto(float to, bool callbacks)
        {
            time = to;
            if (to < delay && !started) return;
            if (!started)
            {
                started = true;
                Startup();
                if (callbacks) onStart?.Invoke();
            }
            float local = Mathf.Max(0f, to - delay);
            int loop = duration > 0f ? (int)(local / duration) : (loops < 0 ? 0 : loops);
            float pos = duration > 0f ? (local - loop * duration) / duration : 1f;
            bool done = loops >= 0 && loop >= loops;
            if (done) { loop = Mathf.Max(loops, 1) - 1; pos = 1f; }
            Apply(loop, pos, callbacks);
            if (callbacks) onUpdate?.Invoke();
            if (done && !complete)
            {
                complete = true;
                if (callbacks) onComplete?.Invoke();
            }
        }

        // Back to the start values (kept from the first start), not complete.
        internal void Rewind()
        {
            Reset();
            time = 0f; complete = false; backwards = false;
        }

        internal void DoKill(bool doComplete)
        {
            if (!active || parent != null) return;
            if (doComplete) DoComplete(false);
            active = false;
            TweenManager.Remove(this);
        }

        internal void DoComplete(bool withCallbacks)
        {
            if (!active || loops < 0 || complete) return;
            TweenManager.innerCallbacks = withCallbacks;
            try { if (!started) Goto(Mathf.Max(time, delay), true); Goto(FullDuration, true); } finally { TweenManager.innerCallbacks = true; }
            playing = false;
            if (autoKill) DoKill(false);
        }

        internal void Step(float dt)
        {
            if (backwards)
            {
                float to = time - dt;
                if (to > 0f) { complete = false; Goto(to, true); return; }
                Rewind();
                playing = false;
                onRewind?.Invoke();
                return;
            }
            Goto(time + dt, true);
            if (complete && active && !backwards)
            {
                playing = false;
                if (autoKill) DoKill(false);
            }
        }

        internal float Eased(float t) => easeCurve != null ? easeCurve.Evaluate(t) : Evaluate(ease, t);

        /// <summary>
        /// Only the Sine, Quad to Quint, InExpo and OutExpo curves are worked out here; InOutExpo
        /// and the Circ, Elastic, Back, Bounce and Flash eases all fall through to linear, whereas
        /// DOTween gives each its own curve.
        /// </summary>
        private static float Evaluate(Ease ease, float t)
        {
            int e = (int)ease;
            if (ease == Ease.Unset) e = (int)Ease.OutQuad;
            if (e >= (int)Ease.InSine && e <= (int)Ease.InOutSine)
                return e == 2 ? 1f - Mathf.Cos(t * Mathf.PI / 2f) : e == 3 ? Mathf.Sin(t * Mathf.PI / 2f) : (1f - Mathf.Cos(Mathf.PI * t)) / 2f;
            if (e >= (int)Ease.InQuad && e <= (int)Ease.InOutQuint)
            {
                float n = 2 + (e - 5) / 3;
                switch ((e - 5) % 3)
                {
                    case 0: return Mathf.Pow(t, n);
                    case 1: return 1f - Mathf.Pow(1f - t, n);
                    default: return t < 0.5f ? Mathf.Pow(2f, n - 1) * Mathf.Pow(t, n) : 1f - Mathf.Pow(2f - 2f * t, n) / 2f;
                }
            }
            if (ease == Ease.InExpo) return t <= 0f ? 0f : Mathf.Pow(2f, 10f * t - 10f);
            if (ease == Ease.OutExpo) return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
            return t;
        }
    }

    public abstract class Tweener : Tween
    {
        internal TweenCallback<int> onWaypointChange;
    }

    public sealed class WaitForCompletionInstruction : CustomYieldInstruction
    {
        private readonly Tween tween;
        internal WaitForCompletionInstruction(Tween tween) { this.tween = tween; }
        public override bool keepWaiting => tween.active && !tween.complete;
    }
}

namespace DG.Tweening.Core
{
    // A tween of one value of type T through a getter and a setter (DOTween's TweenerCore<T1,T2,TPlugOptions>, one type here).
    public sealed class TweenerCore<T> : Tweener
    {
        internal DOGetter<T> getter;
        internal DOSetter<T> setter;
        internal T startValue, endValue, fromValue;
        internal bool hasFrom;
        internal Func<T, T, float, T> lerp;
        internal Func<T, T, T> add, sub;
        internal Func<T, T, float> distance;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, T> lerp)
        {
            this.getter = getter; this.setter = setter; this.endValue = endValue; this.duration = duration; this.lerp = lerp;
        }

        internal override void Startup()
        {
            startValue = hasFrom ? fromValue : getter();
            if (isRelative && add != null) endValue = add(startValue, endValue);
            if (isSpeedBased && distance != null) duration = duration > 0f ? distance(startValue, endValue) / duration : 0f;
        }

        internal override void Apply(int loop, float position, bool callbacks)
        {
            T a = startValue, b = endValue;
            if (loopType == LoopType.Incremental && add != null)
                for (int i = 0; i < loop; i++) { T d = sub(b, a); a = b; b = add(b, d); }
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) position = 1f - position;
            setter(lerp(a, b, Eased(position)));
        }

        internal override void Reset() { if (started) Apply(0, 0f, false); }
    }
}

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        private sealed class Entry { public float at; public Tween tween; public TweenCallback callback; public bool fired; }

        private readonly List<Entry> entries = new List<Entry>();
        private int lastLoop;
        internal float lastAt;

        internal Sequence() { ease = Ease.Linear; }

        internal void Add(float at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                if (tween.parent != null || !tween.active) return;
                tween.parent = this;
                TweenManager.Remove(tween);
            }
            entries.Add(new Entry { at = at, tween = tween, callback = callback });
            lastAt = at;
            duration = Mathf.Max(duration, at + (tween != null ? tween.FullDuration : 0f));
        }

        internal void AddInterval(float interval) { lastAt = duration; duration += interval; }

        internal override void Startup() { }

        /// <summary>
        /// loopType has no effect on a Sequence in this stub: each loop replays the children
        /// forward from the start, so Yoyo does not play the sequence backward as it does in
        /// DOTween.
        /// </summary>
        internal override void Apply(int loop, float position, bool callbacks)
        {
            if (loop > lastLoop) { GotoChildren(duration, callbacks); Reset(); lastLoop = loop; }
            GotoChildren(position * duration, callbacks);
        }

        private void GotoChildren(float t, bool callbacks)
        {
            bool inner = callbacks && TweenManager.innerCallbacks;
            foreach (Entry e in entries)
            {
                if (t < e.at) continue;
                if (e.callback != null) { if (!e.fired) { e.fired = true; if (inner) e.callback(); } }
                else if (!e.tween.complete) e.tween.Goto(t - e.at, inner);
            }
        }

        internal override void Reset()
        {
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                entries[i].fired = false;
                entries[i].tween?.Rewind();
            }
            lastLoop = 0;
        }
    }

    internal static class TweenManager
    {
        private static readonly List<Tween> tweens = new List<Tween>();
        private static bool hooked;
        internal static bool innerCallbacks = true;

        internal static void Add(Tween t)
        {
            if (!hooked) { hooked = true; StandIn.FrameUpdate += Update; }
            tweens.Add(t);
        }

        internal static void Remove(Tween t) => tweens.Remove(t);

        internal static List<Tween> Find(object targetOrId)
        {
            List<Tween> found = new List<Tween>();
            foreach (Tween t in tweens)
                if (targetOrId == null || Equals(t.target, targetOrId) || Equals(t.id, targetOrId)) found.Add(t);
            return found;
        }

        private static void Update()
        {
            foreach (Tween t in tweens.ToArray())
            {
                if (!t.active || !t.playing) continue;
                // DOTween's safe mode: a tween whose target was destroyed is killed.
                if (t.target is UnityEngine.Object o && o == null) { t.DoKill(false); continue; }
                // and one whose setter or callback throws is logged and killed.
                try { t.Step((t.isIndependentUpdate ? Time.unscaledDeltaTime : Time.deltaTime) * t.timeScale); }
                catch (Exception e) { Debug.LogException(e); t.DoKill(false); }
            }
        }
    }
}
