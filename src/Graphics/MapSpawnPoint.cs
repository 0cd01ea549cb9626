/*
 * Marks a scene position with its map composition, its area and whether it is an object point.
 */
using Peltetix.SRRW.UI;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
    public class MapSpawnPoint : MonoBehaviour
    {
        public MapComposition map;
        public MapArea area;
        public bool isObjectPoint;
    }
}
