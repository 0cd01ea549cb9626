/*
 * Turns Rewired button presses for the event popups into C# events. Each time the base listener
 * hands a Player to UpdateInput, that player is stored and every action is polled. Press and
 * release edges become separate events or a true/false argument, while quick equip fires only on
 * press. The stored player also lets IsViewEquipmentEffectsButtonHeld report the held state
 * between updates.
 */
using Rewired;
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Listens for player input events specific to the game event popups and
    /// relays them to delegates.
    /// </summary>
    public class EventInputListener : BasicUIInputListener
    {
        #region Public Properties

        /// <summary>
        /// Action names are passed by name to the Rewired player on every poll.
        /// </summary>
        public const string LOOK_AT_TARGET = "LookAtTarget";
        public const string VIEW_TACTICS = "ViewTactics";
        public const string QUICK_EQUIP_REWARD = "EquipReward";
        public const string SKIP_VIDEO_ACTION = "SkipVideo";

        // This button should be held to view the equipment effect details popup
        // when on the Event Reward screen.
        // There is not a special binding: we currently use the quick equip
        // button.
        public const string VIEW_EQUIPMENT_EFFECTS = "ViewEquipmentEffects";

        /// <summary>
        /// Each event starts with an empty handler, so Invoke can be called without a null check
        /// even when nothing has subscribed.
        /// </summary>
        public event Action<bool> OnLookAtTarget = new Action<bool>(a => { });
        public event Action<bool> OnViewTactics = new Action<bool>(a => { });
        public event Action OnEquipReward = new Action(() => { });
        public event Action OnSkipVideoButtonDown = new Action(() => { });
        public event Action OnSkipVideoButtonUp = new Action(() => { });

        public event Action OnViewEquipmentEffectsButtonDown = new Action(() => { });
        public event Action OnViewEquipmentEffectsButtonUp = new Action(() => { });

        /// <summary>
        /// Reads the held state rather than a press edge, so it stays true on every frame the
        /// button is down; it is false before the first input update.
        /// </summary>
        public bool IsViewEquipmentEffectsButtonHeld
        {
            get
            {
                if (player == null) return false;
                return player.GetButton(VIEW_EQUIPMENT_EFFECTS);
            }
        }

        #endregion // Public Properties

        #region Private Variables

        /// <summary>
        /// Last player passed to UpdateInput; it is null until the first update, which the property
        /// above checks.
        /// </summary>
        private Player player = null;

        #endregion // Private Variables

        #region Protected Methods

        protected override void UpdateInput(Player player)
        {
            this.player = player;

            base.UpdateInput(player);

            // Press and release are separate edge tests, so listeners get true once on press and
            // false once on release and can track the held state themselves.
            if (player.GetButtonDown(LOOK_AT_TARGET))
            {
                OnLookAtTarget.Invoke(true);
            }

            if (player.GetButtonUp(LOOK_AT_TARGET))
            {
                OnLookAtTarget.Invoke(false);
            }

            if (player.GetButtonDown(VIEW_TACTICS))
            {
                OnViewTactics.Invoke(true);
            }

            if (player.GetButtonUp(VIEW_TACTICS))
            {
                OnViewTactics.Invoke(false);
            }

            if (player.GetButtonDown(QUICK_EQUIP_REWARD))
            {
                OnEquipReward.Invoke();
            }

            if (player.GetButtonDown(SKIP_VIDEO_ACTION))
            {
                OnSkipVideoButtonDown.Invoke();
            }

            if (player.GetButtonUp(SKIP_VIDEO_ACTION))
            {
                OnSkipVideoButtonUp.Invoke();
            }

            if (player.GetButtonDown(VIEW_EQUIPMENT_EFFECTS))
            {
                OnViewEquipmentEffectsButtonDown.Invoke();
            }

            if (player.GetButtonUp(VIEW_EQUIPMENT_EFFECTS))
            {
                OnViewEquipmentEffectsButtonUp.Invoke();
            }
        }

        #endregion // Protected Methods
    }
}
