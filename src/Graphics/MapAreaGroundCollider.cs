/*
 * Builds a MeshCollider's mesh from a map area's outline polygon. ConfigureToArea records the
 * area. If a collider is set, it then offsets each point, moves it into this object's local space,
 * triangulates the polygon and assigns the mesh. UnloadMesh destroys the mesh built last.
 */
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Peltetix.SRRW.Graphics
{
    public class MapAreaGroundCollider : MonoBehaviour
    {
        [SerializeField] private MeshCollider areaCollider;
        private Mesh areaColliderMesh;

        public MapArea MapArea { get; private set; }

        public void SetAreaCollider(MeshCollider meshCollider)
        {
            areaCollider = meshCollider;
        }
        
        public void ConfigureToArea(MapArea mapArea)
        {
            MapArea = mapArea;
            // MapArea is recorded even when this returns early, so a missing collider leaves the
            // area set with no mesh built.
            if (mapArea == null || areaCollider == null)
            {
                return;
            }
            
            // Account for MapHeightController
            var heightOffsetFactor = mapArea.areaHeight;
            
            // The offset is (0, z·tan(90° − pitch), z), from the camera's z position and x
            // rotation, scaled by areaHeight; z = −10 at a 45° pitch gives (0, −10, −10).
            var heightOffset = new Vector3(0, MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90 - MapHeightController.cameraTransform.rotation.eulerAngles.x)), MapHeightController.cameraTransform.position.z) * heightOffsetFactor;
            var vertices = new Vector3[mapArea.points.Count];
            
            for (int i = 0, iLen = mapArea.points.Count; i < iLen; i++)
            {
                var worldPoint = mapArea.points[i] * 3f + heightOffset;
                vertices[i] = transform.InverseTransformPoint(worldPoint);
            }
            var triangulator = new Triangulator(vertices);

            areaColliderMesh = new Mesh();
            areaColliderMesh.vertices = vertices;
            areaColliderMesh.triangles = triangulator.Triangulate();
            
            areaCollider.sharedMesh = areaColliderMesh;
        }

        public void UnloadMesh()
        {
            Tools.SafeDestroy(areaColliderMesh);
        }
    }
}
