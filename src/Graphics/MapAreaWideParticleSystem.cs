/*
 * Shapes a particle system's emission from a map area's polygon. ConfigureToArea lifts and
 * triangulates the area's points, relative to this object's position, into a mesh for the shape
 * module. OnDestroy releases that mesh, and OnValidate fills a missing particle system reference
 * from this object.
 */
using System.Collections.Generic;
using Peltetix.SRRW.UI;
using UnityEngine;
using UnityEngine.Events;

namespace Peltetix.SRRW.Graphics
{
    public class MapAreaWideParticleSystem : MonoBehaviour
    {
        [SerializeField] private ParticleSystem particleSystem;
        private Mesh areaMesh;

        public void ConfigureToArea(MapArea mapArea)
        {
            // ParticleSystem.shape returns a module handle, so setting mesh on this local copy
            // still changes the live particle system.
            var shapeModule = particleSystem.shape;
            var vertices = new List<Vector3>();

            var heightOffset = new Vector3(0, MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90 - MapHeightController.cameraTransform.rotation.eulerAngles.x)), MapHeightController.cameraTransform.position.z) * mapArea.areaHeight;
            
            foreach (var point in mapArea.points)
            {
                vertices.Add(point * 3f - transform.position + heightOffset);
            }
            
            var vertexArray = vertices.ToArray();
            var triangulator = new Triangulator(vertexArray);
            
            areaMesh = new Mesh();
            
            areaMesh.vertices = vertexArray;
            areaMesh.triangles = triangulator.Triangulate();
            
            shapeModule.mesh = areaMesh;
        }

        private void OnDestroy()
        {
            if (areaMesh != null)
            {
                Tools.SafeDestroy(areaMesh);
            }
        }

        private void OnValidate()
        {
            if (particleSystem == null)
            {
                particleSystem = gameObject.GetComponent<ParticleSystem>();
            }
        }
    }
}
