// Stand-in for Unity's AnimationCurve, Keyframe, Gradient and Animator: curves evaluate as Unity's do (cubic Hermite
// between keys from their tangents, clamped outside); gradients blend their keys linearly; an Animator animates nothing.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time, m_Value, m_InTangent, m_OutTangent;

        public Keyframe(float time, float value, float inTangent = 0f, float outTangent = 0f)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Curve = new Keyframe[0];

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { m_Curve = keys ?? new Keyframe[0]; }

        public int length => m_Curve.Length;
        public Keyframe this[int index] => m_Curve[index];

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            timeStart == timeEnd ? new AnimationCurve(new Keyframe(timeStart, valueStart))
                : new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));

        /// <summary>
        /// Unity evaluates outside the keys by the curve's preWrapMode and postWrapMode (clamping
        /// by default) and can use weighted tangents; this stub has neither, so it always clamps
        /// outside the keys and always uses the unweighted Hermite form.
        /// </summary>
        public float Evaluate(float time)
        {
            Keyframe[] k = m_Curve;
            if (k == null || k.Length == 0) return 0f;
            if (time <= k[0].time) return k[0].value;
            if (time >= k[k.Length - 1].time) return k[k.Length - 1].value;
            int i = 1;
            while (k[i].time < time) i++;
            Keyframe a = k[i - 1], b = k[i];
            float dt = b.time - a.time;
            if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                 + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// Unity's Gradient also has a mode that can step from key to key without blending; this
        /// stub has no mode and always blends.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Blend(m_ColorKeys, time, k => k.time, (x, y, t) => Color.Lerp(x.color, y.color, t), k => k.color);
            c.a = Blend(m_AlphaKeys, time, k => k.time, (x, y, t) => Mathf.Lerp(x.alpha, y.alpha, t), k => k.alpha);
            return c;
        }

        static TV Blend<TK, TV>(TK[] keys, float time, Func<TK, float> at, Func<TK, TK, float, TV> lerp, Func<TK, TV> of)
        {
            if (time <= at(keys[0])) return of(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (time <= at(keys[i])) return lerp(keys[i - 1], keys[i], (time - at(keys[i - 1])) / Math.Max(at(keys[i]) - at(keys[i - 1]), 1e-6f));
            return of(keys[keys.Length - 1]);
        }
    }

    public class Animator : Behaviour { }
}
