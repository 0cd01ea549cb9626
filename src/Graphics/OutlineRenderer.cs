/*
 * Builds a flat mesh that outlines a closed polygon given by points, with a stroke width of
 * thickness. ConfigureMesh rebuilds the whole mesh on Awake and each time Points or Thickness is
 * set. It emits one separate quad per edge, and the last edge joins the final point back to the
 * first. Each quad's ends are cut along the bisector of the corner so that neighbouring quads
 * meet. EdgeAngle supplies the half-angle and Rotate2D turns the edge direction onto it. The mesh
 * is held through the MeshFilter's sharedMesh and passed to Tools.SafeDestroy when the component
 * is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
  [RequireComponent(typeof(MeshFilter))]
  [RequireComponent(typeof(MeshRenderer))]
  [ExecuteInEditMode]
  public class OutlineRenderer : MonoBehaviour
  {
    [SerializeField]
    private Vector3[] points;

    [SerializeField]
    private float thickness;

    [InspectorButton("ConfigureMesh", true)]
    [SerializeField]
    private bool configureMesh;

    public Vector3[] Points
    {
      get => points;
      set
      {
        points = value;

        ConfigureMesh();
      }
    }

    public float Thickness
    {
      get => thickness;
      set
      {
        thickness = value;

        ConfigureMesh();
      }
    }

    private Mesh mesh;
    private MeshFilter _meshFilter;
    private MeshRenderer _meshRenderer;

    public MeshFilter meshFilter
    {
      get
      {
        if(_meshFilter == null)
          _meshFilter = GetComponent<MeshFilter>();

        return _meshFilter;
      }
    }

    public MeshRenderer meshRenderer
    {
      get
      {
        if(_meshRenderer == null)
          _meshRenderer = GetComponent<MeshRenderer>();

        return _meshRenderer;
      }
    }

    private void Awake()
    {
      ConfigureMesh();
    }

    private void OnDestroy()
    {
      if(mesh != null)
        Tools.SafeDestroy(mesh);
    }

    private void ConfigureMesh()
    {
      // Fewer than three points can't close an outline and zero thickness gives a flat strip, so
      // in both cases the current mesh is left as it is.
      if(points == null || points.Length < 3 || thickness == 0)
        return;

      // A mesh already on the MeshFilter is reused before a new one is created; once a mesh is
      // cached, it is reassigned to the filter in case the filter's mesh was changed.
      if(mesh == null)
      {
        if(meshFilter.sharedMesh == null)
        {
          mesh = new Mesh();

          meshFilter.sharedMesh = mesh;
        }
        else
          mesh = meshFilter.sharedMesh;
      }
      else
        meshFilter.sharedMesh = mesh;

      List<Vector3> vertices = new List<Vector3>();
      List<Vector2> uv = new List<Vector2>();
      List<int> triangles = new List<int>();

      for(int i = 0, n = points.Length; i < n; i++)
      {
        Vector3 p = points[i];
        Vector3 p2 = points[(i+1) % n];
        Vector3 direction = p2 - p;
        // Neighbouring edges wrap with modulo n: for i = 0 the inbound edge comes from
        // points[n-1], and for i = n-1 the outbound edge runs from points[0] to points[1].
        Vector3 inboundDirection = points[i] - points[((i-1)+n) % n];
        Vector3 outboundDirection = points[(i+2) % n] - points[(i+1) % n];

        float angle = EdgeAngle(inboundDirection, direction);

        Vector3 cwRotateDirection = Rotate2D(direction.normalized, angle);

        // Dividing by the sine of the half-angle keeps the perpendicular distance to the edge at
        // thickness/2. A straight run gives angle 90 and scale thickness/2, and a right-angle turn
        // gives 45 and about 0.707 times thickness.
        float scale = thickness * 0.5f / Mathf.Sin(angle * Mathf.Deg2Rad);

        Vector3 A1 = p + cwRotateDirection * scale;
        Vector3 A2 = p - cwRotateDirection * scale;

        float angle2 = EdgeAngle(direction, outboundDirection);

        Vector3 ccwRotateDirection = Rotate2D(-direction.normalized, -angle2);

        float scale2 = thickness * 0.5f / Mathf.Sin(angle2 * Mathf.Deg2Rad);

        Vector3 B1 = p2 + ccwRotateDirection * scale2;
        Vector3 B2 = p2 - ccwRotateDirection * scale2;

        vertices.Add(A1);
        vertices.Add(A2);
        vertices.Add(B1);
        vertices.Add(B2);

        // u runs along the edge and v across it.
        uv.Add(new Vector2(0f, 0f));
        uv.Add(new Vector2(0f, 1f));
        uv.Add(new Vector2(1f, 0f));
        uv.Add(new Vector2(1f, 1f));

        int j = i * 4;

        // The two triangles are (A1, A2, B1) and (B2, B1, A2), which together cover the edge's
        // quad.
        triangles.Add(j);
        triangles.Add(j+1);
        triangles.Add(j+2);
        triangles.Add(j+3);
        triangles.Add(j+2);
        triangles.Add(j+1);
      }

      // Clearing first means the old triangle indices never refer past a shorter new vertex array.
      mesh.Clear();

      mesh.vertices = vertices.ToArray();
      mesh.uv = uv.ToArray();
      mesh.triangles = triangles.ToArray();
    }

    /// <summary>
    /// All three branches work out to (180 - d) / 2, where d is the signed angle from inbound to
    /// outbound around Vector3.back. That is half the corner angle between the reversed inbound
    /// edge and the outbound edge.
    /// </summary>
    private float EdgeAngle(Vector3 inbound, Vector3 outbound)
    {
      float directAngle = Vector3.SignedAngle(inbound, outbound, Vector3.back);
      float directNegative = Vector3.SignedAngle(-inbound, outbound, Vector3.back);

      if(directAngle > 90)
        return (180 - directAngle) / 2;
      else if(directAngle > 0)
        return Mathf.Abs(directNegative) / 2;
      else
        return 180 - Mathf.Abs(directNegative) / 2;
    }

    private Vector3 Rotate2D(Vector3 vector, float cwAngle)
    {
      // The angle is negated so that the standard counterclockwise formula turns the vector
      // clockwise in the XY plane; z is set to 0.
      float angle = -cwAngle * Mathf.Deg2Rad;

      return new Vector3(
        vector.x * Mathf.Cos(angle) - vector.y * Mathf.Sin(angle),
        vector.x * Mathf.Sin(angle) + vector.y * Mathf.Cos(angle),
        0f
      );
    }
  }
}
