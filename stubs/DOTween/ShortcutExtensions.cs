// Stand-in for DOTween's shortcut extensions (ShortcutExtensions, DOTweenModuleUI/Audio, DOTween Pro's TMP module): each a tween over a component's property, targeting that component.
using System.Collections.Generic;
using DG.Tweening.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        private static T On<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        private static float Snap(float v, bool snapping) => snapping ? Mathf.Round(v) : v;
        private static Vector3 Snap(Vector3 v, bool snapping) => snapping ? new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z)) : v;

        // Transform
        public static TweenerCore<Vector3> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.position, v => target.position = Snap(v, snapping), endValue, duration).On(target);
        public static TweenerCore<float> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.position.x, x => { Vector3 p = target.position; p.x = Snap(x, snapping); target.position = p; }, endValue, duration).On(target);
        public static TweenerCore<float> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.position.y, y => { Vector3 p = target.position; p.y = Snap(y, snapping); target.position = p; }, endValue, duration).On(target);
        public static TweenerCore<Vector3> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.localPosition, v => target.localPosition = Snap(v, snapping), endValue, duration).On(target);
        public static TweenerCore<float> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.localPosition.x, x => { Vector3 p = target.localPosition; p.x = Snap(x, snapping); target.localPosition = p; }, endValue, duration).On(target);
        public static TweenerCore<Vector3> DOScale(this Transform target, Vector3 endValue, float duration)
            => DOTween.To(() => target.localScale, v => target.localScale = v, endValue, duration).On(target);
        public static TweenerCore<Vector3> DOScale(this Transform target, float endValue, float duration)
            => target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        public static TweenerCore<Vector3> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotate(() => target.eulerAngles, v => target.eulerAngles = v, endValue, duration, mode).On(target);
        public static TweenerCore<Vector3> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotate(() => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration, mode).On(target);

        // Euler angles; Fast takes the shortest way round on each axis.
        private static TweenerCore<Vector3> Rotate(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, RotateMode mode)
        {
            TweenerCore<Vector3> t = DOTween.To(getter, setter, endValue, duration);
            if (mode == RotateMode.Fast)
                t.lerp = (a, b, p) => a + new Vector3(Mathf.DeltaAngle(a.x, b.x), Mathf.DeltaAngle(a.y, b.y), Mathf.DeltaAngle(a.z, b.z)) * p;
            return t;
        }

        /// <summary>
        /// axisConstraint is ignored in this stub, unlike DOTween, which uses it to limit the
        /// look-at rotation to the given axis.
        /// </summary>
        public static TweenerCore<Quaternion> DOLookAt(this Transform target, Vector3 towards, float duration, AxisConstraint axisConstraint = AxisConstraint.None, Vector3? up = null)
            => new TweenerCore<Quaternion>(() => target.rotation, q => target.rotation = q,
                Quaternion.LookRotation(towards - target.position, up ?? Vector3.up), duration, Quaternion.Slerp)
            { distance = Quaternion.Angle }.On(target);

        /// <summary>
        /// randomness, snapping and fadeOut are ignored in this stub, whereas DOTween uses them to
        /// vary the shake's directions, round the positions and let the shake die down.
        /// </summary>
        public static TweenerCore<Vector3> DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
            => DOTween.Oscillate(() => target.localPosition, v => target.localPosition = v, DOTween.RandomDirection(false) * strength, duration, vibrato).On(target);

        /// <summary>
        /// pathMode and gizmoColor have no effect in this stub, unlike DOTween, which uses pathMode
        /// to orient the target when it looks along the path and gizmoColor to draw the path in the
        /// editor.
        /// </summary>
        public static TweenerCore<Vector3> DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
            => Path(() => target.position, v => target.position = v, path, duration, pathType, resolution).On(target);
        public static TweenerCore<Vector3> DOLocalPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear, PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
            => Path(() => target.localPosition, v => target.localPosition = v, path, duration, pathType, resolution).On(target);

        // Moves along the path at even speed: straight segments, cubic Bezier curves for CubicBezier (waypoint, control 1, control 2 triples).
        // OnWaypointChange gets the index of the waypoint last passed (0 = the start).
        private static TweenerCore<Vector3> Path(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3[] path, float duration, PathType pathType, int resolution)
        {
            // Any path type other than CubicBezier, CatmullRom included, runs along straight
            // segments in this stub, whereas DOTween's CatmullRom passes through the waypoints on
            // a smooth curve.
            bool bezier = pathType == PathType.CubicBezier;
            int waypoints = bezier ? path.Length / 3 : path.Length, lastWaypoint = -1;
            List<Vector3> points = new List<Vector3>();
            List<int> pointWaypoint = new List<int>();
            float Build(Vector3 start)
            {
                points.Clear(); pointWaypoint.Clear();
                points.Add(start); pointWaypoint.Add(0);
                for (int w = 0; w < waypoints; w++)
                {
                    Vector3 p0 = points[points.Count - 1];
                    if (!bezier) { points.Add(path[w]); pointWaypoint.Add(w + 1); continue; }
                    Vector3 p3 = path[w * 3], c1 = path[w * 3 + 1], c2 = path[w * 3 + 2];
                    for (int i = 1; i <= resolution; i++)
                    {
                        float s = (float)i / resolution, r = 1f - s;
                        points.Add(r * r * r * p0 + 3f * r * r * s * c1 + 3f * r * s * s * c2 + s * s * s * p3);
                        pointWaypoint.Add(i == resolution ? w + 1 : w);
                    }
                }
                float length = 0f;
                for (int i = 1; i < points.Count; i++) length += (points[i] - points[i - 1]).magnitude;
                return length;
            }
            TweenerCore<Vector3> t = null;
            t = DOTween.To(getter, setter, path.Length > 0 ? path[bezier ? path.Length - 3 : path.Length - 1] : Vector3.zero, duration);
            t.distance = (a, b) => Build(a);
            t.lerp = (a, b, p) =>
            {
                float walk = Build(a) * p;
                Vector3 at = points[points.Count - 1];
                int waypoint = waypoints;
                for (int i = 1; i < points.Count && p < 1f; i++)
                {
                    float seg = (points[i] - points[i - 1]).magnitude;
                    if (walk <= seg) { at = points[i - 1] + (points[i] - points[i - 1]) * (seg > 0f ? walk / seg : 1f); waypoint = pointWaypoint[i - 1]; break; }
                    walk -= seg;
                }
                if (waypoint != lastWaypoint) { lastWaypoint = waypoint; t.onWaypointChange?.Invoke(waypoint); }
                return at;
            };
            return t;
        }

        // RectTransform
        public static TweenerCore<Vector2> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.anchoredPosition, v => target.anchoredPosition = Snap(v, snapping), endValue, duration).On(target);
        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.sizeDelta, v => target.sizeDelta = Snap(v, snapping), endValue, duration).On(target);
        /// <summary>
        /// As in DOShakePosition, randomness, snapping and fadeOut have no effect here, while
        /// DOTween applies all three.
        /// </summary>
        public static TweenerCore<Vector3> DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
            => DOTween.Oscillate(() => target.anchoredPosition, v => target.anchoredPosition = v, DOTween.RandomDirection(true) * strength, duration, vibrato).On(target);

        // UI
        public static TweenerCore<float> DOFade(this CanvasGroup target, float endValue, float duration)
            => DOTween.To(() => target.alpha, a => target.alpha = a, endValue, duration).On(target);
        public static TweenerCore<float> DOFade(this Graphic target, float endValue, float duration)
            => DOTween.To(() => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration).On(target);
        public static TweenerCore<Color> DOColor(this Graphic target, Color endValue, float duration)
            => DOTween.To(() => target.color, c => target.color = c, endValue, duration).On(target);
        public static TweenerCore<float> DOFillAmount(this Image target, float endValue, float duration)
            => DOTween.To(() => target.fillAmount, f => target.fillAmount = f, endValue, duration).On(target);
        public static TweenerCore<float> DOValue(this Slider target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.value, v => target.value = Snap(v, snapping), endValue, duration).On(target);

        // Audio, camera, light, material
        public static TweenerCore<float> DOFade(this AudioSource target, float endValue, float duration)
            => DOTween.To(() => target.volume, v => target.volume = v, endValue, duration).On(target);
        public static TweenerCore<float> DOOrthoSize(this Camera target, float endValue, float duration)
            => DOTween.To(() => target.orthographicSize, v => target.orthographicSize = v, endValue, duration).On(target);
        public static TweenerCore<float> DOFieldOfView(this Camera target, float endValue, float duration)
            => DOTween.To(() => target.fieldOfView, v => target.fieldOfView = v, endValue, duration).On(target);
        public static TweenerCore<float> DOIntensity(this Light target, float endValue, float duration)
            => DOTween.To(() => target.intensity, v => target.intensity = v, endValue, duration).On(target);
        public static TweenerCore<float> DOFloat(this Material target, float endValue, string property, float duration)
            => DOTween.To(() => target.GetFloat(property), v => target.SetFloat(property, v), endValue, duration).On(target);

        // TextMesh Pro
        public static TweenerCore<float> DOFontSize(this TMP_Text target, float endValue, float duration)
            => DOTween.To(() => target.fontSize, v => target.fontSize = v, endValue, duration).On(target);
        public static TweenerCore<Vector3> DOScale(this TMP_Text target, float endValue, float duration)
            => DOTween.To(() => target.transform.localScale, v => target.transform.localScale = v, new Vector3(endValue, endValue, endValue), duration).On(target);

        // Control of the tweens that target a component
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        public static int DOComplete(this Component target, bool withCallbacks = false)
        {
            var found = TweenManager.Find(target);
            foreach (Tween t in found) t.DoComplete(withCallbacks);
            return found.Count;
        }
        public static int DOSmoothRewind(this Component target)
        {
            var found = TweenManager.Find(target);
            foreach (Tween t in found) t.SmoothRewind();
            return found.Count;
        }
    }
}
