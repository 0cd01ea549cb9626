/*
 * Marks a point on a map composition and keeps a hand-edited list of neighbouring points. In the
 * editor, OnValidate keeps that list two-way, and the gizmo callbacks draw the point as a sphere
 * with lines to its neighbours. At runtime Load turns the neighbour list into a set of GameObject
 * names in connections. Position gives the point as a 2D value read from the transform cached
 * during validation.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Peltetix.SRRW.Graphics {
    public class MapCompositionLocation : MonoBehaviour
    {
        /// <summary>
        /// Edited in the Inspector; OnValidate drops null and self entries and adds this location
        /// to each neighbour's list.
        /// </summary>
        [SerializeField] private List<MapCompositionLocation> connectedLocations = new List<MapCompositionLocation>();
    
        [SerializeField] private Transform cachedTransform;
        
        /// <summary>
        /// Reads the serialized cachedTransform, so OnValidate must have run to set it; the Vector2
        /// conversion drops z.
        /// </summary>
        public Vector2 Position => cachedTransform.position;
        
        public HashSet<string> connections;

        /// <summary>
        /// Rebuilds connections from scratch on every call; neighbours that share a GameObject name
        /// collapse into one entry.
        /// </summary>
        public void Load() {
            connections = new HashSet<string>();
            
            for (int i = 0, n = this.connectedLocations.Count; i < n; i++) {
                this.connections.Add(this.connectedLocations[i].name);
            }
        }
        
        private void OnDrawGizmos()
        {
            Gizmos.DrawSphere(this.transform.position, 0.2f);
            for (int i = 0, n = this.connectedLocations.Count; i < n; i++)
            {
                Gizmos.DrawLine(transform.position, this.connectedLocations[i].transform.position);
            }
        }
    
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.green;
            Gizmos.DrawSphere(this.transform.position, 0.2f);
            Gizmos.color = Color.white;
            
            for (int i = 0, n = this.connectedLocations.Count; i < n; i++)
            {
                Gizmos.DrawLine(this.transform.position, this.connectedLocations[i].transform.position);
            }
        }
    
        private void OnValidate()
        {
            this.cachedTransform = this.transform;
            
            if (this.connectedLocations != null)
            {
                for (int i = 0; i < this.connectedLocations.Count; i++)
                {
                    if (this.connectedLocations[i] == null || this.connectedLocations[i] == this)
                    {
                        // Decrementing i keeps the loop on the element that shifted into this
                        // slot.
                        this.connectedLocations.RemoveAt(i--);
                    }
                    else if (!this.connectedLocations[i].connectedLocations.Contains(this))
                    {
                        // Adds only the missing back-link; a neighbour that already lists this
                        // location is left unchanged.
                        this.connectedLocations[i].connectedLocations.Add(this);
                    }
                }
            }
        }
    }
}
