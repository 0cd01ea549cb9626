/*
 * Triangulates by ear clipping. The constructor drops z. Triangulate orders the vertex indices
 * counter-clockwise by signed area, then repeatedly cuts off a convex corner that holds no other
 * remaining vertex. It records the corner's three original indices and removes its middle vertex
 * until only two are left. The result holds three indices per triangle, and fewer than three
 * points gives an empty array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// Triangulates a simple polygon lying in the xy plane (map areas) by ear clipping.
    /// </summary>
    public class Triangulator
    {
        private readonly List<Vector2> points = new List<Vector2>();

        public Triangulator(Vector3[] points)
        {
            foreach (var point in points)
            {
                this.points.Add(new Vector2(point.x, point.y));
            }
        }

        public int[] Triangulate()
        {
            var indices = new List<int>();

            int n = points.Count;
            if (n < 3)
            {
                return indices.ToArray();
            }

            // V maps working positions to original point indices; a negative area reverses it so
            // the walk is counter-clockwise.
            int[] V = new int[n];
            if (Area() > 0)
            {
                for (int v = 0; v < n; v++) V[v] = v;
            }
            else
            {
                for (int v = 0; v < n; v++) V[v] = (n - 1) - v;
            }

            int nv = n;
            // A guard on attempts: 2 × nv tries in a row without a clip means no ear exists, so
            // the partial result is returned.
            int count = 2 * nv;
            for (int v = nv - 1; nv > 2;)
            {
                if ((count--) <= 0)
                {
                    // Not a simple polygon: stop with what has been clipped so far.
                    return indices.ToArray();
                }

                // u, v and w are three consecutive working positions, wrapping past the end to 0;
                // v moves on by one each try.
                int u = v;
                if (nv <= u) u = 0;
                v = u + 1;
                if (nv <= v) v = 0;
                int w = v + 1;
                if (nv <= w) w = 0;

                if (Snip(u, v, w, nv, V))
                {
                    indices.Add(V[u]);
                    indices.Add(V[v]);
                    indices.Add(V[w]);

                    // Shifting the later entries down removes the clipped middle vertex from the
                    // working ring.
                    for (int s = v, t = v + 1; t < nv; s++, t++) V[s] = V[t];
                    nv--;
                    // The attempt guard is reset after each clip, because progress was made.
                    count = 2 * nv;
                }
            }

            // Reversing the whole list also reverses each triple, so every triangle comes out
            // clockwise.
            indices.Reverse();
            return indices.ToArray();
        }

        private float Area()
        {
            // Shoelace formula: the square (0,0), (1,0), (1,1), (0,1) gives a sum of 2 and an area
            // of +1, which is positive for counter-clockwise.
            int n = points.Count;
            float area = 0f;
            for (int p = n - 1, q = 0; q < n; p = q++)
            {
                area += points[p].x * points[q].y - points[q].x * points[p].y;
            }
            return area * 0.5f;
        }

        private bool Snip(int u, int v, int w, int n, int[] V)
        {
            Vector2 A = points[V[u]];
            Vector2 B = points[V[v]];
            Vector2 C = points[V[w]];

            // The cross product of AB and AC must be positive, meaning a convex counter-clockwise
            // corner; collinear and reflex corners are rejected.
            if (Mathf.Epsilon > (((B.x - A.x) * (C.y - A.y)) - ((B.y - A.y) * (C.x - A.x))))
            {
                return false;
            }

            for (int p = 0; p < n; p++)
            {
                if ((p == u) || (p == v) || (p == w))
                {
                    continue;
                }

                if (InsideTriangle(A, B, C, points[V[p]]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A point is inside, or on an edge, when it lies on the left of or on all three edges;
        /// each of the three values is a cross product.
        /// </summary>
        private static bool InsideTriangle(Vector2 A, Vector2 B, Vector2 C, Vector2 P)
        {
            float ab = (C.x - B.x) * (P.y - B.y) - (C.y - B.y) * (P.x - B.x);
            float bc = (B.x - A.x) * (P.y - A.y) - (B.y - A.y) * (P.x - A.x);
            float ca = (A.x - C.x) * (P.y - C.y) - (A.y - C.y) * (P.x - C.x);

            return (ab >= 0f) && (bc >= 0f) && (ca >= 0f);
        }
    }
}
