// Stand-in for DOTween's TweenSettingsExtensions (chained settings and callbacks, Sequence building) and TweenExtensions (control).
using DG.Tweening.Core;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; t.easeCurve = null; return t; }
        public static T SetEase<T>(this T t, UnityEngine.AnimationCurve animCurve) where T : Tween { t.easeCurve = animCurve; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loopType = loopType; return t.SetLoops(loops); }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.isRelative = isRelative; return t; }
        public static T SetSpeedBased<T>(this T t, bool isSpeedBased = true) where T : Tween { t.isSpeedBased = isSpeedBased; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }
        /// <summary>
        /// updateType is ignored in this stub: every tween steps on the same frame event, whereas
        /// DOTween steps Late tweens in LateUpdate.
        /// </summary>
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween { t.isIndependentUpdate = isIndependentUpdate; return t; }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnRewind<T>(this T t, TweenCallback action) where T : Tween { t.onRewind = action; return t; }
        public static T OnWaypointChange<T>(this T t, TweenCallback<int> action) where T : Tweener { t.onWaypointChange = action; return t; }

        // Tweens from the given value (set at once) to the end value.
        public static TweenerCore<T> From<T>(this TweenerCore<T> t, T fromValue, bool setImmediately = true)
        {
            t.fromValue = fromValue; t.hasFrom = true;
            if (setImmediately) t.setter(fromValue);
            return t;
        }

        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.duration, t, null); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(s.lastAt, t, null); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.AddInterval(interval); return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.Add(s.duration, null, callback); return s; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t?.DoKill(complete);   // a null tween: nothing to kill
        public static void Complete(this Tween t, bool withCallbacks = false) => t.DoComplete(withCallbacks);
        public static T Pause<T>(this T t) where T : Tween { t.playing = false; return t; }
        public static T Play<T>(this T t) where T : Tween { if (t.active) { t.playing = true; t.backwards = false; } return t; }

        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f)
        {
            if (!t.active) return;
            if (changeDelayTo >= 0f) t.delay = changeDelayTo;
            t.Rewind();
            t.time = includeDelay ? 0f : t.delay;
            t.playing = true;
        }

        // Plays back to the start, then fires OnRewind and pauses there.
        public static void SmoothRewind(this Tween t)
        {
            if (!t.active || t.time <= 0f) return;
            t.backwards = true; t.playing = true;
        }

        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsPlaying(this Tween t) => t.active && t.playing && !t.complete;
        public static UnityEngine.CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitForCompletionInstruction(t);
    }
}
