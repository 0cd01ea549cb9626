/*
 * Places a pointer along a timeline bar in proportion to the stored power's execution time, with
 * 60 mapping to the bar's full width. SetPower stores the power and initialises on first use.
 * UpdateView does the positioning and does nothing while no power is set.
 */
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class CombatPowerExecutionTimeDisplay : AnimatingPanel
	{
		[Header("Execution Time Display")]
		[SerializeField]
		private RectTransform timelineLength = null;
		[SerializeField]
		private RectTransform timelinePointer = null;

		public UnitPower Power { get; private set; }

		public void SetPower( UnitPower power )
		{
			if ( !isInitialized )
			{
				Init();
			}

			Power = power;
		}

		public void UpdateView()
		{
			if ( Power == null )
			{
				return;
			}

			// A zero sizeDelta falls back to a width of 300.
			Vector2 lengthDeltaSize = ( timelineLength.sizeDelta == Vector2.zero ) ? new Vector2( 300f, 0 ) : timelineLength.sizeDelta;
			if ( timelinePointer != null && timelineLength != null )
			{
				// Example: a 300-wide bar and an ExecutionTime of 15 put the pointer at x = 75,
				// keeping its current y.
				timelinePointer.anchoredPosition = new Vector3( lengthDeltaSize.x * ( Power.ExecutionTime / 60f ), timelinePointer.anchoredPosition.y );
			}
		}
	}
}
