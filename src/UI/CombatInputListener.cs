/*
 * Turns Rewired button states into C# events and held-button queries for the combat UI. The
 * UpdateInput override receives a Rewired player, stores it, lets the base listener handle its own
 * input first, then checks each combat action for a press or release in that update. Actions with
 * a press and a release event (fast forward, the three inspection modes, cancel all powers) give
 * subscribers separate start and end signals. The held-button properties read the stored player,
 * so they report false until the first UpdateInput has run.
 */
using Rewired;
using System;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CombatInputListener : BasicUIInputListener
    {
        /// <summary>
        /// Each event starts with an empty delegate, so Invoke works even when nothing has
        /// subscribed.
        /// </summary>
        public event Action OnCancelScheduledPower = delegate { };
        public event Action OnSignalPlayerRetreat = delegate { };
        public event Action OnEnterFastForwardMode = delegate { };
        public event Action OnExitFastForwardMode = delegate { };
        public event Action OnToggleUnitInspectionMode = delegate { };
        public event Action OnEnterUnitInspectionMode = delegate { };
        public event Action OnExitUnitInspectionMode = delegate { };
        public event Action OnEnterTimelineInspectionMode = delegate { };
        public event Action OnExitTimelineInspectionMode = delegate { };
        public event Action OnEnterEffectInspectionMode = delegate { };
        public event Action OnExitEffectInspectionMode = delegate { };
        public event Action OnCancelAllPowersDown = delegate { };
        public event Action OnCancelAllPowersUp = delegate { };
        public event Action OnEquipReward = delegate { };

        /// <summary>
        /// These strings are looked up as Rewired action names, so they must match the action names
        /// in the input configuration.
        /// </summary>
        public const string CANCEL_TARGETING = "CancelTargeting";
        public const string CANCEL_SCHEDULED_POWER = "CancelScheduledPower";
        public const string FAST_FORWARD = "FastForward";
        public const string ENGAGE_UNIT_INSPECTION_MODE = "EngageUnitInspectionMode";
        public const string ENGAGE_TIMELINE_INSPECTION_MODE = "EngageTimelineInspectionMode";
        public const string ENGAGE_EFFECT_INSPECTION_MODE = "EngageEffectInspectionMode";
        public const string QUICK_EQUIP_REWARD = "EquipReward";
        public const string CANCEL_ALL_POWERS = "CancelAllPowers";
        public const string SIGNAL_PLAYER_RETREAT = "SignalPlayerRetreat";

        /// <summary>
        /// Unlike the events, these report whether the button is held right now, not whether it
        /// changed in this update; with no stored player they return false.
        /// </summary>
        public bool IsFastForwardButtonDown { get { return player == null ? false : player.GetButton(FAST_FORWARD); } }
        public bool IsInspectEffectsButtonDown { get { return player == null ? false : player.GetButton(ENGAGE_EFFECT_INSPECTION_MODE); } }
        public bool IsInspectUnitsButtonDown { get { return player == null ? false : player.GetButton(ENGAGE_UNIT_INSPECTION_MODE); } }

        private Player player;

        protected override void UpdateInput(Rewired.Player player)
        {
            // Stored so the held-button properties can query the same player between updates.
            this.player = player;

            // The base input is handled before any combat event fires in the same update.
            base.UpdateInput(player);

            if (player.GetButtonDown(CANCEL_SCHEDULED_POWER))
                OnCancelScheduledPower.Invoke();

            // The press starts fast forward and the release ends it, so it lasts only while the
            // button is held.
            if (player.GetButtonDown(FAST_FORWARD))
                OnEnterFastForwardMode.Invoke();

            if (player.GetButtonUp(FAST_FORWARD))
                OnExitFastForwardMode.Invoke();

            if (player.GetButtonDown(ENGAGE_UNIT_INSPECTION_MODE))
                OnEnterUnitInspectionMode.Invoke();

            if (player.GetButtonUp(ENGAGE_UNIT_INSPECTION_MODE))
                OnExitUnitInspectionMode.Invoke();

            if (player.GetButtonDown(ENGAGE_TIMELINE_INSPECTION_MODE))
                OnEnterTimelineInspectionMode.Invoke();

            if (player.GetButtonUp(ENGAGE_TIMELINE_INSPECTION_MODE))
                OnExitTimelineInspectionMode.Invoke();

            if (player.GetButtonDown(ENGAGE_EFFECT_INSPECTION_MODE))
                OnEnterEffectInspectionMode.Invoke();

            if (player.GetButtonUp(ENGAGE_EFFECT_INSPECTION_MODE))
                OnExitEffectInspectionMode.Invoke();

            if (player.GetButtonDown(QUICK_EQUIP_REWARD))
                OnEquipReward.Invoke();

            // Cancel all powers raises separate press and release events, so timing between them
            // is left to subscribers.
            if (player.GetButtonDown(CANCEL_ALL_POWERS))
                OnCancelAllPowersDown.Invoke();

            if (player.GetButtonUp(CANCEL_ALL_POWERS))
                OnCancelAllPowersUp.Invoke();

            // Retreat fires only on the press, so holding the button raises it once.
            if (player.GetButtonDown(SIGNAL_PLAYER_RETREAT))
                OnSignalPlayerRetreat.Invoke();
        }
    }
}
