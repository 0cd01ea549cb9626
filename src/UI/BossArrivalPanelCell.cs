using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	/// <summary>
	/// A fillable cell that represents the boss's fill status.
	/// </summary>
	public class BossArrivalPanelCell : AnimatingPanel
	{
		[Header("Boss Arrival Panel Cell")]
		[SerializeField] AnimatingPanel fill;

		/// <summary>
		/// Records the last requested state, even while the fill is still animating.
		/// </summary>
		public bool IsFilled { get; private set; }

		/// <summary>
		/// Set the fill for this cell; will animate on or off.
		/// </summary>
		/// <param name="isFilled"> Set whether the cell is active or not. </param>
		public void SetFill(bool isFilled)
		{
			// Initialize lazily so SetFill can be the first call made on the cell.
			if (!isInitialized) { Init(); }

			IsFilled = isFilled;

			fill.SetVisible(isFilled);
		}
	}
}
