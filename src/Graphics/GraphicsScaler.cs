using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
	/// <summary>
	/// Scales an object.
	/// </summary>
	public class GraphicsScaler : MonoBehaviour
	{
		/// <summary>
		/// Global factor that Scale includes and PhysicsScale divides out again.
		/// </summary>
		public const float multiplier = 3;

		[SerializeField]
		private float baseScale;

		[SerializeField]
		private float baseMultiplier = 1;

		private float scale;

		/// <summary>
		/// Returns the current local scale.
		/// </summary>
		public float Scale
		{
			get
			{
				// Zero until Awake has run.
				return scale;
			}
		}

		/// <summary>
		/// Returns a scale value for world units.
		/// </summary>
		public float WorldScale
		{
			get
			{
				// After Awake this equals multiplier * baseMultiplier, whatever baseScale is.
				return scale / baseScale;
			}
		}

		/// <summary>
		/// Returns a scale value for physics units.
		/// </summary>
		public float PhysicsScale
		{
			get
			{
				return WorldScale / multiplier;
			}
		}

		private void Awake()
		{
			// Example: baseScale 2 and baseMultiplier 1 give scale 6, WorldScale 3 and
			// PhysicsScale 1.
			scale = multiplier * baseScale * baseMultiplier;
			transform.localScale = new Vector3(scale, scale, scale);
		}
	}
}
