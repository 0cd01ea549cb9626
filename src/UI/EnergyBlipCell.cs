/*
 * Implements one energy blip cell that shows or hides its fill image and tints it, initializing
 * the underlying panel on first use.
 */
using UnityEngine;
using UnityEngine.UI;


namespace Peltetix.SRRW.UI
{
	public class EnergyBlipCell : AnimatingPanel
	{
		#region Properties
		
		// REFERENCES
		
		[Header("Energy Blip")]
		[SerializeField] Image fillImage;
		#endregion
		
		#region Public Functions
		
		public void SetFill(bool isFilled)
		{
			if(!isInitialized) Init();
			// With no fill image assigned, the toggle is skipped.
			fillImage?.gameObject.SetActive(isFilled);
		}
		
		public void SetColour(Color colour)
		{
			if(!isInitialized) Init();
			if(fillImage == null) return;
			fillImage.color = colour;
		}
		#endregion
	}
}
