/*
 * Reports a GameObject as a prefab reference when its scene contains no root objects.
 */
using UnityEngine;

namespace Peltetix.SRRW
{
    public static class GameObjectExtensions
    {
        public static bool IsPrefabReference(this GameObject gameObject) => gameObject.scene.rootCount == 0;
    }
}
