/*
 * Extends the basic UI listener with game-menu actions read from a Rewired player on each update.
 * The base class handles its own input first, then each named action is polled and turned into
 * down, held or up events. The last player is cached so IsViewEquipmentEffectsButtonHeld can be
 * queried between updates. The level-up button state is mirrored into IsLevelUpUnitButtonDown,
 * which is cleared when the component is disabled.
 */
using System;
using UnityEngine;
using Rewired;

namespace Peltetix.SRRW.UI
{
	public class GameMenuInputListener : BasicUIInputListener
	{
		/// <summary>
		/// Level-up has three events. Down fires on the press frame, Held fires on every frame the
		/// button is down (the press frame included), and Up fires on the release frame.
		/// </summary>
		public event Action OnLevelUpUnitButtonDown = delegate { };

		public event Action OnLevelUpUnitButtonHeld = delegate { };

		public event Action OnLevelUpUnitButtonUp = delegate { };

		public event Action OnQuickAction = delegate { };

		public event Action OnExpandBio = delegate { };

		public event Action OnToggleEquipmentCompare = delegate { };

		public event Action OnViewLevelUpDetailsDown = delegate { };

		public event Action OnViewLevelUpDetailsUp = delegate { };

		public event Action OnViewEquipmentEffectsButtonDown = delegate { };

		public event Action OnViewEquipmentEffectsButtonUp = delegate { };

		public event Action OnViewSkillTreeButtonDown = delegate { };

		public event Action OnViewSkillTreeButtonUp = delegate { };

		public event Action OnSellEquipmentButtonDown = delegate { };

		public event Action OnSellEquipmentButtonUp = delegate { };

		/// <summary>
		/// The last player passed to UpdateInput. It stays null until the first update, and until
		/// then the effects-held property reports false.
		/// </summary>
		private Rewired.Player player = null;

		public bool IsViewEquipmentEffectsButtonHeld
		{
			get
			{
				if (player == null)
					return false;
				// Read live from Rewired rather than from a stored flag, so it reflects the
				// player's current button state.
				return player.GetButton(VIEW_EQUIPMENT_EFFECTS);
			}
		}

		public bool IsLevelUpUnitButtonDown
		{
			get;
			private set;
		}

		/// <summary>
		/// Rewired action names, looked up by string in the input configuration.
		/// GameMenuSquadLevelUpPanel also uses them to bind cell prompts.
		/// </summary>
		public const string LEVEL_UP_UNIT_ACTION            = "LevelUpUnit";
		public const string QUICK_ACTION					= "QuickAction";
		public const string EXPAND_BIO_ACTION				= "ExpandBio";
		public const string TOGGLE_EQUIPMENT_COMPARE_ACTION = "ToggleEquipmentCompare";
		public const string VIEW_LEVEL_UP_DETAILS_ACTION    = "ViewLevelUpDetails";
		public const string VIEW_EQUIPMENT_EFFECTS          = "ViewEquipmentEffects";
        public const string VIEW_SKILL_TREE                 = "ViewSkillTree";
        public const string SELL_ACTION						= "SellEquipment";

        protected override void UpdateInput(Rewired.Player player)
		{
			this.player = player;
			// The base update runs first, so its events fire before any of the game-menu events
			// below.
			base.UpdateInput(player);

			if (player.GetButtonDown(LEVEL_UP_UNIT_ACTION))
			{
				OnLevelUpUnitButtonDown();
			}
			// These are separate ifs rather than else-ifs, so on the press frame both Down and
			// Held fire, in that order.
			if (player.GetButton(LEVEL_UP_UNIT_ACTION))
			{
				OnLevelUpUnitButtonHeld();
			}
			if (player.GetButtonUp(LEVEL_UP_UNIT_ACTION))
			{
				OnLevelUpUnitButtonUp();
			}
			if (player.GetButtonDown(QUICK_ACTION))
			{
				OnQuickAction();
			}
			if (player.GetButtonDown(EXPAND_BIO_ACTION))
			{
				OnExpandBio();
			}
			if (player.GetButtonDown(TOGGLE_EQUIPMENT_COMPARE_ACTION))
			{
				OnToggleEquipmentCompare();
			}
			// Level-up details, equipment effects, skill tree and sell report only down and up;
			// quick action, bio and compare report only down.
			if (player.GetButtonDown(VIEW_LEVEL_UP_DETAILS_ACTION))
			{
				OnViewLevelUpDetailsDown();
			}
			if (player.GetButtonUp(VIEW_LEVEL_UP_DETAILS_ACTION))
			{
				OnViewLevelUpDetailsUp();
			}
			if (player.GetButtonDown(VIEW_EQUIPMENT_EFFECTS))
			{
				OnViewEquipmentEffectsButtonDown();
			}
			if (player.GetButtonUp(VIEW_EQUIPMENT_EFFECTS))
			{
				OnViewEquipmentEffectsButtonUp();
			}
			if (player.GetButtonDown(VIEW_SKILL_TREE))
			{
				OnViewSkillTreeButtonDown();
			}
			if (player.GetButtonUp(VIEW_SKILL_TREE))
			{
				OnViewSkillTreeButtonUp();
			}
			if (player.GetButtonDown(SELL_ACTION))
			{
				OnSellEquipmentButtonDown();
			}
			if (player.GetButtonUp(SELL_ACTION))
			{
				OnSellEquipmentButtonUp();
			}

			// Set after all events have fired, so a handler running during this call still sees
			// the previous update's value.
			IsLevelUpUnitButtonDown = player.GetButton(LEVEL_UP_UNIT_ACTION);
		}

		private void OnDisable()
		{
			// Clears the flag so it does not stay true from the last update before the listener
			// was disabled.
			IsLevelUpUnitButtonDown = false;
		}
	}
}
