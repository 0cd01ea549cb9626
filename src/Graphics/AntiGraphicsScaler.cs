/*
 * Cancels out a parent GraphicsScaler's scale by setting this object's local scale to the
 * reciprocal, recomputed only when that scale changes.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{	
	public class AntiGraphicsScaler : MonoBehaviour
	{
        [SerializeField]
        private GraphicsScaler worldScaler;

        private float worldScale = 0f;

        private void Awake()
        {
            if (worldScaler == null)
                worldScaler = GetComponentInParent<GraphicsScaler>();
        }

        private void Update()
        {
            if (worldScaler != null && worldScale != worldScaler.Scale)
            {
                worldScale = worldScaler.Scale;
                // A world scale of 2 gives 0.5 here, so the child keeps its original world size.
                float s = 1f / worldScaler.Scale;
                transform.localScale = new Vector3(s, s, s);
            }
        }
    }

}
