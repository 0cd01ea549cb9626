using UnityEngine;

namespace Peltetix.SRRW {
    public static class RectTransformExtensions {
        /// <summary>
        /// Returns the corner of this RectTransform that is located farthest in the given cardinal direction.
        /// </summary>
        /// <param name="rectTransform">This RectTransform</param>
        /// <param name="direction">Direction to search</param>
        public static Vector3 GetCornerMostInDirection(this RectTransform rectTransform, Vector3 direction) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 are diagonal and their midpoint is the center.
            Vector3 center = (corners[0] + corners[2]) / 2f;

            // A unit step from the center is enough, because the nearest corner to it lies in that
            // direction. A zero direction leaves the point at the center, and on a tie corner 0
            // wins.
            Vector3 point = center + direction.normalized;

            return GetCornerClosestToWorldPoint(rectTransform, point);
        }

        /// <summary>
        /// Returns the corner of this RectTransform that is closest to the given world point.
        /// </summary>
        public static Vector3 GetCornerClosestToWorldPoint(this RectTransform rectTransform, Vector3 point) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            int index = 0;
            float closestMag = float.MaxValue;

            int len = corners.Length;
            for (int i = 0; i < len; i++) {
                Vector3 direction = corners[i] - point;
                float mag = direction.sqrMagnitude;

                // Strict less-than keeps the earliest corner when distances tie.
                if (mag < closestMag) {
                    index = i;
                    closestMag = mag;
                }
            }

            return corners[index];
        }

        /// <summary>
        /// Returns the world position of the point that is at the center of this RectTransform.
        /// </summary>
        /// <param name="rectTransform">This RectTransform</param>
        public static Vector3 GetCenterPoint(this RectTransform rectTransform) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            return (corners[0] + corners[2]) * 0.5f;
        }

        /// <summary>
        /// Gets the minimum and maximum X and Y values of this RectTransform.
        /// </summary>
        /// <param name="rectTransform">The RectTransform to retrieve min/max bounds from.</param>
        /// <param name="minX">Float where the minimum X value will be stored.</param>
        /// <param name="maxX">Float where the maximum X value will be stored.</param>
        /// <param name="minY">Float where the minimum Y value will be stored.</param>
        /// <param name="maxY">Float where the maximum Y value will be stored.</param>
        public static void GetMinMaxXY(this RectTransform rectTransform, out float minX, out float maxX, out float minY, out float maxY) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            minX = 0;
            maxX = 0;
            minY = 0;
            maxY = 0;

            int len = corners.Length;
            for (int i = 0; i < len; i++) {
                // The i == 0 test seeds every bound from the first corner, so the zero starting
                // values never reach the result.
                if (i == 0 || corners[i].x < minX) {
                    minX = corners[i].x;
                }

                if (i == 0 || corners[i].x > maxX) {
                    maxX = corners[i].x;
                }

                if (i == 0 || corners[i].y < minY) {
                    minY = corners[i].y;
                }

                if (i == 0 || corners[i].y > maxY) {
                    maxY = corners[i].y;
                }
            }
        }

        /// <summary>
        /// Returns the point on the rectangle that is the most in the given direction.
        /// </summary>
        /// <param name="rectTransform">This RectTransform</param>
        /// <param name="direction">Direction to search</param>
        public static Vector3 GetPointOnRectMostInDirection(this RectTransform rectTransform, Vector3 direction) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            Vector3 center = (corners[0] + corners[2]) * 0.5f;

            // The segment is pushed 10000 world units out so that it crosses an edge. If no edge
            // is crossed, the method falls back to the center.
            Vector3 point = center + direction.normalized * 10000f;

            for (int i = 0; i < 4; i++) {
                int j = i;
                // k wraps to 0 so the last edge joins corner 3 back to corner 0.
                int k = (i + 1) < 4 ? (i + 1) : 0;

                Vector2 closestPoint;

                // The first edge hit wins. The hit is a Vector2, so the returned point always has
                // z = 0, whatever the rect's depth.
                if (Tools.LineSegmentsIntersection(corners[j], corners[k], center, point, out closestPoint)) {
                    return closestPoint;
                }
            }

            return center;
        }

        /// <summary>
        /// Returns the point on the rectangle that is the closest to the given world point.
        /// </summary>
        public static Vector3 GetPointOnRectClosestToWorldPoint(this RectTransform rectTransform, Vector3 point) {
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // Each edge gives one candidate, and the nearest of the four is chosen below.
            Vector3 closestPoint01 = Tools.GetClosestPointOnLineSegment(corners[1], corners[0], point);
            Vector3 closestPoint12 = Tools.GetClosestPointOnLineSegment(corners[2], corners[1], point);
            Vector3 closestPoint23 = Tools.GetClosestPointOnLineSegment(corners[3], corners[2], point);
            Vector3 closestPoint30 = Tools.GetClosestPointOnLineSegment(corners[0], corners[3], point);

            Vector3[] closestPoints = new Vector3[]{
                closestPoint01,
                closestPoint12,
                closestPoint23,
                closestPoint30
            };

            int index = 0;
            float closestMag = float.MaxValue;

            int len = closestPoints.Length;
            for (int i = 0; i < len; i++) {
                Vector3 direction = closestPoints[i] - point;
                float mag = direction.sqrMagnitude;

                if (mag < closestMag) {
                    index = i;
                    closestMag = mag;
                }
            }

            return closestPoints[index];
        }

        /// <summary>
        /// Sets the RectTransform's pivot, while maintaining its visual position.
        /// </summary>
        /// <param name="rectTransform">This RectTransform</param>
        /// <param name="pivot">The new pivot</param>
        public static void SetPivot(this RectTransform rectTransform, Vector2 pivot) {
            if (rectTransform == null) {
                return;
            }

            Vector2 size = rectTransform.rect.size;
            // The pivot change is turned into a local offset (fraction × rect size × scale),
            // rotated, then subtracted so the rect stays put. E.g. width 100, scale 1, pivot x 0.5
            // → 0: the offset is 0.5 × 100 = 50, so localPosition.x drops by 50.
            Vector2 deltaPivot = rectTransform.pivot - pivot;
            Vector3 deltaPosition = rectTransform.rotation * new Vector3(
                deltaPivot.x * size.x * rectTransform.localScale.x,
                deltaPivot.y * size.y * rectTransform.localScale.y);
            rectTransform.pivot = pivot;
            rectTransform.localPosition -= deltaPosition;
        }

        /// <summary>
        /// Sets this RectTransform's position to match the target RectTransform's visible position.
        /// </summary>
        /// <param name="rectTransform">Your RectTransform</param>
        /// <param name="target">Target RectTransform</param>
        public static void MatchPosition(this RectTransform rectTransform, RectTransform target) {
            // Position is set last because the pivot and anchor changes before it can move the
            // rect; only placement is matched, not size.
            rectTransform.SetPivot(target.pivot);
            rectTransform.anchorMin = target.anchorMin;
            rectTransform.anchorMax = target.anchorMax;
            rectTransform.position = target.position;
        }
    }
}
