/*
 * Controls a decorative map object tied to a map area. ConfigureToArea passes the area to the
 * child area-wide particle systems and, when a fill material is set, builds a mesh of the area's
 * outline on a new child. Kill removes the object: with a root particle system on an active
 * component, it stops emission and a coroutine waits for the remaining particles to die before
 * destroying; otherwise it destroys at once. The killed and destroyed flags let OnDisable finish a
 * destruction that is still pending.
 */
using System.Collections.Generic;

using Peltetix.SRRW.UI;

using UnityEngine;

namespace Peltetix.SRRW.Graphics {
    public class MapDoodad : MonoBehaviour
    {
        [SerializeField] private ParticleSystem rootParticleSystem;
        [SerializeField] private ParticleSystemStopBehavior particleSystemStopBehaviour;
        [SerializeField] private MapAreaWideParticleSystem[] mapAreaWideParticleSystems;
        
        [SerializeField] private Material areaFillMaterial;
        [SerializeField] private float areaFillHeightOffset = 0.002f;
        
        /// <summary>
        /// Uniform local scale of the fill child, 100/3, about 33.33 on each axis.
        /// </summary>
        private const float AREA_FILL_MESH_SCALE = 100.0f / 3.0f;
    
        private bool killed;
        private bool destroyed;
        
        public void ConfigureToArea(MapArea mapArea) {
            for (int i = 0; i < this.mapAreaWideParticleSystems.Length; i++) {
                this.mapAreaWideParticleSystems[i].ConfigureToArea(mapArea);
            }
            
            if (this.areaFillMaterial != null) {
                var relativeVerts = new List<Vector3>();

                foreach (var point in mapArea.points) {
                    // Area points are scaled by 3 and offset by this doodad's position, giving
                    // vertices relative to it.
                    relativeVerts.Add(point * 3.0f - transform.position);
                }

                var verts = relativeVerts.ToArray();
                // Triangulates the outline polygon into the mesh's triangle index list.
                var tri = new Triangulator(verts);

                var mesh = new Mesh() {
                    vertices = verts,
                    triangles = tri.Triangulate()
                };

                var fillObj = Tools.AddChild(this.gameObject, "Area Fill Mesh", true);
                
                // Moves the fill in proportion to areaHeight plus areaFillHeightOffset; y is the
                // camera's z times tan(90° minus its x rotation). Example: camera z = -10 and x
                // rotation 60° give y = -10 × tan 30° ≈ -5.77, a base vector of (0, -5.77, -10);
                // with areaHeight 0.5 the factor 0.502 makes it about (0, -2.90, -5.02).
                var heightOffset = new Vector3(0.0f, MapHeightController.cameraTransform.position.z * Mathf.Tan(Mathf.Deg2Rad * (90 - MapHeightController.cameraTransform.rotation.eulerAngles.x)), MapHeightController.cameraTransform.position.z) * (mapArea.areaHeight + this.areaFillHeightOffset);
                
                fillObj.transform.position += heightOffset;
                fillObj.transform.localScale = Vector3.one * AREA_FILL_MESH_SCALE;
                fillObj.AddComponent<MeshFilter>().sharedMesh = mesh;
                fillObj.AddComponent<MeshRenderer>().sharedMaterial = this.areaFillMaterial;
            }
        }
    
        public void Kill()
        {
            this.killed = true;
            
            // Waiting needs a running coroutine, so an inactive component, or one without a
            // particle system, is destroyed immediately.
            if (this.rootParticleSystem != null && this.isActiveAndEnabled)
            {
                this.rootParticleSystem.Stop(true, this.particleSystemStopBehaviour);
                this.StartCoroutine(this.WaitToDestroy());
            }
            else
            {
                this.destroyed = true;
                Tools.SafeDestroy(this.gameObject);
            }
        }
    
        private System.Collections.IEnumerator WaitToDestroy()
        {
            // Polls once per frame until neither the root system nor its children have live
            // particles.
            if (this.rootParticleSystem != null)
            {
                while (this.rootParticleSystem.IsAlive(true)) yield return null;
            }
            
            this.destroyed = true;
            Tools.SafeDestroy(this.gameObject);
        }
    
        private void OnDisable()
        {
            // Covers a doodad that was killed while waiting on its particles: if it is disabled
            // before the coroutine destroys it, it is destroyed here instead.
            if (this.killed && !this.destroyed)
            {
                Tools.SafeDestroy(this.gameObject);
            }
        }
        
        private void OnValidate()
        {
            if (this.rootParticleSystem == null)
            {
                this.rootParticleSystem = this.gameObject.GetComponent<ParticleSystem>();
            }
        
            // Collected again on each validation; GetComponentsInChildren includes this object
            // itself and skips inactive children.
            this.mapAreaWideParticleSystems = this.gameObject.GetComponentsInChildren<MapAreaWideParticleSystem>();
        }
    }
}
