using System;
using UnityEngine;
using Rewired;

namespace Peltetix.SRRW.UI {
	/// <summary>
	/// Component that receives input events from UI navigation and
	/// calls other events. BasicUIInputControllers should listen to
	/// these events and call UI methods.
	/// </summary>
	public class LevelTesterInputListener : BasicUIInputListener {
		public const string TOGGLE_CAMPING_ACTION = "ToggleCamping";
		public const string TOGGLE_UI_ACTION = "ToggleUI";
		public const string TOGGLE_UNITS_ACTION = "ToggleUnits";

		public event Action OnBackButtonUp = delegate {};
		public event Action OnToggleCamping = delegate {};
		public event Action OnToggleUI = delegate {};
		public event Action OnToggleUnits = delegate {};
		
		protected override void UpdateInput(Player player) {
			// Base events are raised first each frame.
			base.UpdateInput(player);
			
			// Fires on release of the back action; LevelTester uses it to stop the hold-to-select
			// fill.
			if (player.GetButtonUp(ACTION_UI_BACK)) {
				OnBackButtonUp();
			}
			
			// These fire once on the frame of the press, not while the button is held.
			if (player.GetButtonDown(TOGGLE_CAMPING_ACTION)) {
				OnToggleCamping();
			}
			
			if (player.GetButtonDown(TOGGLE_UI_ACTION)) {
				OnToggleUI();
			}
			
			if (player.GetButtonDown(TOGGLE_UNITS_ACTION)) {
				OnToggleUnits();
			}
		}
	}
}
