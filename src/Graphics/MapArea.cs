using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    /// <summary>
    /// An area of a map composition: its outline (in map units), height, doors, task points, core point and spawn point.
    /// The engine's Map.MapArea with the same areaID holds its game state.
    /// </summary>
    public class MapArea : MonoBehaviour, ISerializationCallbackReceiver
    {
        public string areaID;
        public string background;
        public string particleOverlay;
        public float areaHeight;
        /// <summary>
        /// Contains reads only x and y, so z is ignored.
        /// </summary>
        public List<Vector3> points = new List<Vector3>();
        /// <summary>
        /// doorColliderIDs[i] must name doorColliders[i], because OnAfterDeserialize pairs them by
        /// index.
        /// </summary>
        public List<string> doorColliderIDs = new List<string>();
        public List<MapDoorCollider> doorColliders = new List<MapDoorCollider>();
        /// <summary>
        /// taskPointIDs[i] must name taskPoints[i], because they are paired by index.
        /// </summary>
        public List<string> taskPointIDs = new List<string>();
        public List<MapTaskPoint> taskPoints = new List<MapTaskPoint>();
        public MapTaskPoint corePoint;
        public MapSpawnPoint spawnPoint;

        [SerializeField]
        private MapAreaGroundCollider groundCollider;

        /// <summary>
        /// These are rebuilt from the paired lists after deserialization.
        /// </summary>
        public Dictionary<string, MapDoorCollider> doorCollidersByReferenceID = new Dictionary<string, MapDoorCollider>();
        public Dictionary<string, MapTaskPoint> taskPointsByReferenceID = new Dictionary<string, MapTaskPoint>();

        /// <summary>
        /// Whether a position in map units (a world position over the map scaler's world scale) lies inside the area's outline (seen from above).
        /// </summary>
        public bool Contains(Vector3 position)
        {
            Vector2 p = position;
            bool inside = false;

            // Even-odd rule: cast a ray toward +x and flip at each edge it crosses. For the square
            // (0,0)-(2,2) and the point (1,1), only the edge at x=2 lies to its right: one
            // crossing, so inside. An outline of fewer than three points always gives false.
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                Vector3 a = points[i];
                Vector3 b = points[j];

                // The straddle test guarantees a.y != b.y, so the division never divides by zero.
                if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                {
                    inside = !inside;
                }
            }

            return inside;
        }

        /// <summary>
        /// The average of the outline's points, in map units.
        /// </summary>
        public Vector3 GetAveragePoint()
        {
            Vector3 sum = Vector3.zero;

            foreach (var point in points)
            {
                sum += point;
            }

            // An empty outline gives the zero vector instead of dividing by zero.
            return points.Count > 0 ? sum / points.Count : sum;
        }

        /// <summary>
        /// Where a squad entering the area appears, in world units.
        /// </summary>
        public Vector3 GetSpawnPosition()
        {
            // Fallback order is the spawn point, then the core point, then the outline's average
            // scaled to world units.
            if (spawnPoint != null)
            {
                return spawnPoint.transform.position;
            }

            if (corePoint != null)
            {
                return corePoint.transform.position;
            }

            return GetAveragePoint() * GraphicsScaler.multiplier;
        }

        /// <summary>
        /// Orders the door colliders by reference ID, keeping their ID list alongside.
        /// </summary>
        public void SortDoors()
        {
            // Ordinal order doesn't depend on culture, so door order (and the pathfinding
            // tie-breaks that follow from it) is the same everywhere.
            doorColliders.Sort((a, b) => string.CompareOrdinal(a.referenceID, b.referenceID));
            // The IDs are rebuilt so the index pairing still holds after the sort.
            doorColliderIDs = doorColliders.ConvertAll(door => door.referenceID);
        }

        /// <summary>
        /// Orders the task points by reference ID, keeping their ID list alongside.
        /// </summary>
        public void SortTaskPoints()
        {
            taskPoints.Sort((a, b) => string.CompareOrdinal(a.referenceID, b.referenceID));
            taskPointIDs = taskPoints.ConvertAll(taskPoint => taskPoint.referenceID);
        }

        /// <summary>
        /// Adds the ground collider child whose mesh ConfigureAreaCollider fits to the outline.
        /// </summary>
        public void GenerateAreaCollider()
        {
            var colliderObject = new GameObject("AreaCollider");
            colliderObject.transform.SetParent(transform, false);
            groundCollider = colliderObject.AddComponent<MapAreaGroundCollider>();
            groundCollider.SetAreaCollider(colliderObject.AddComponent<MeshCollider>());
        }

        public void ConfigureAreaCollider()
        {
            if (groundCollider != null)
            {
                groundCollider.ConfigureToArea(this);
            }
        }

        public void Unload()
        {
            if (groundCollider != null)
            {
                groundCollider.UnloadMesh();
            }
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            doorCollidersByReferenceID = new Dictionary<string, MapDoorCollider>();

            // When an ID repeats, the later entry wins.
            for (int i = 0, iLen = doorColliderIDs.Count; i < iLen; i++)
            {
                doorCollidersByReferenceID[doorColliderIDs[i]] = doorColliders[i];
            }

            taskPointsByReferenceID = new Dictionary<string, MapTaskPoint>();

            for (int i = 0, iLen = taskPointIDs.Count; i < iLen; i++)
            {
                taskPointsByReferenceID[taskPointIDs[i]] = taskPoints[i];
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }
    }
}
