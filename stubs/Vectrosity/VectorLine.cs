// Stand-in for Vectrosity's VectorLine: a line object that keeps its points and drawing settings and owns a GameObject with a RectTransform; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }
    public enum Joins { Fill, Weld, None }
    public enum EndCap { Front, Both, Mirror, Back, None }

    public class VectorLine
    {
        static readonly Dictionary<string, Texture2D[]> endCaps = new Dictionary<string, Texture2D[]>();
        static Camera camera3D;

        readonly GameObject go;
        public List<Vector3> points3 { get; }
        public LineType lineType { get; }
        public Joins joins { get; set; }
        public float lineWidth { get; set; }
        public float textureScale { get; set; }
        public float textureOffset { get; set; }
        public Material material { get; set; }
        public string endCap { get; set; }
        public bool drawAuto { get; private set; }
        public bool active { get => go.activeSelf; set => go.SetActive(value); }
        public string name { get => go.name; set => go.name = value; }
        public int layer { get => go.layer; set => go.layer = value; }
        public RectTransform rectTransform { get; }

        public VectorLine(string name, List<Vector3> points, float width, LineType lineType, Joins joins)
        {
            go = new GameObject(name, typeof(RectTransform), typeof(MeshRenderer));
            rectTransform = go.GetComponent<RectTransform>();
            points3 = points;
            lineWidth = width;
            this.lineType = lineType;
            this.joins = joins;
        }

        /// <summary>Keeps the spline's control points as the line's points.</summary>
        public void MakeSpline(Vector3[] splinePoints)
        {
            points3.Clear();
            points3.AddRange(splinePoints);
        }

        /// <summary>
        /// Only sets drawAuto, so nothing is redrawn afterwards; in Vectrosity this call also keeps
        /// the line updated and drawn automatically every frame.
        /// </summary>
        public void Draw3DAuto() => drawAuto = true;

        public static void SetCamera3D(Camera camera) => camera3D = camera;
        public static void SetEndCap(string name, EndCap capType, params Texture2D[] textures) { if (capType == EndCap.None) endCaps.Remove(name); else endCaps[name] = textures; }
        public static void RemoveEndCap(string name) => endCaps.Remove(name);
    }
}
