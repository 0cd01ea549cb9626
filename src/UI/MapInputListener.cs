/*
 * Turns the Rewired player's per-update button state into map and squad-select events and keeps
 * the base listener's directional repeat settings switchable between two presets. UpdateInput runs
 * the shared UI button handlers first, then raises one event per action: press-only actions fire
 * on the frame the button goes down, and paired actions also fire on release. The player passed to
 * UpdateInput is kept so the Is...Held properties can query held buttons between updates. Awake
 * saves the inherited directional settings before applying the zeroed map preset, so the Revert
 * methods restore the values set in the inspector.
 */
using UnityEngine;
using System;

namespace Peltetix.SRRW.UI
{
    public class MapInputListener : BasicUIInputListener
    {
        /// <summary>
        /// Rewired action names. Each constant must match an action defined in the Rewired input
        /// configuration, or GetButtonDown and GetButtonUp for it never report true.
        /// </summary>
        public const string SHOW_NODE_DETAILS_ACTION = "ShowNodeDetails";
        public const string SHOW_ROSTER_ACTION = "ShowRoster";
        public const string START_CAMP_ACTION = "StartCamp";
        public const string TOGGLE_EXPANDED_RESOURCES = "ToggleExpandedResources";
        public const string MAP_WAIT_ACTION = "MapWaitAction";
        public const string VIEW_TACTICS = "ViewTactics";
        public const string RESET_PLAYER_POSITION_ACTION = "ResetPlayerPosition";
        public const string RUN_ACTION = "Run";
        public const string MOUSE_MOVE_TO_TARGET_ACTION = "MoveToTarget";
        public const string CENTER_CAMERA_ACTION = "CenterCamera";
        public const string SQUAD_SELECT_TOGGLE_BIO = "ToggleShowBio";
        public const string SQUAD_SELECT_TOGGLE_POWERS = "ToggleShowPowers";
        public const string MERCHANT_EQUIP_ACTION = "MerchantQuickEquip";
        public const string VIEW_EQUIPMENT_EFFECTS = "ViewEquipmentEffects";
        public const string PROMOTE_EQUIPMENT = "PromoteEquipment";
        public const string DEMOTE_EQUIPMENT = "DemoteEquipment";
        public const string CANCEL_PROMOTE_DEMOTE = "CancelPromoteDemote";

        /// <summary>
        /// Every event starts with an empty delegate, so UpdateInput can invoke it with no null
        /// check even when nothing has subscribed.
        /// </summary>
        public event Action OnShowNodeDetails = () => { };
        public event Action OnShowRoster = () => { };
        public event Action OnStartCampButtonDown = () => { };
        public event Action OnStartCampButtonUp = () => { };
        public event Action OnToggleExpandedResources = () => { };
        public event Action OnBeginWaitAction = () => { };
        public event Action OnEndWaitAction = () => { };
        public event Action OnPurchaseButtonDown = () => { };
        public event Action OnPurchaseButtonHeld = () => { };
        public event Action OnPurchaseButtonUp = () => { };
        /// <summary>
        /// Receives true on the frame View Tactics is pressed and false on the frame it is
        /// released, so one handler can follow the hold.
        /// </summary>
        public event Action<bool> OnViewTactics = (a) => { };
        public event Action OnResetPlayerPositionButtonDown = () => { };
        public event Action OnResetPlayerPositionButtonUp = () => { };
        public event Action OnRunButtonDown = () => { };
        public event Action OnRunButtonUp = () => { };
        public event Action OnMoveToTargetButtonDown = () => { };
        public event Action OnMoveToTargetButtonUp = () => { };
        public event Action OnCenterCamera = () => { };
        public event Action OnToggleShowBio = () => { };
        public event Action OnToggleShowPowers = () => { };
        public event Action OnMerchantQuickEquip = () => { };

        // Map inspection events
        public event Action OnViewEquipmentEffectsButtonDown = () => { };
        public event Action OnViewEquipmentEffectsButtonUp = () => { };

        /// <summary>
        /// If the designated input is pressed while in Equipment Inspection mode
        /// (accessed through the Squad Select Screen, while viewing an equipment in the Squad Member panel)
        /// Promotes the inspected equipment.
        /// </summary>
        public event Action OnPromoteEquipment = () => { };

        /// <summary>
        /// If the designated input is pressed while in Equipment Inspection mode,
        /// on the Squad Select Screen, demotes the inspected equipment.
        /// </summary>
        public event Action OnDemoteEquipmentDown = () => { };
        public event Action OnDemoteEquipmentUp = () => { };

        /// <summary>
        /// If the designated input is pressed while in Equipment Inspection mode,
        /// on the Squad Select Screen, cancels promoting/demoting.
        /// </summary>
        public event Action OnCancelPromoteDemoteDown = () => { };
        public event Action OnCancelPromoteDemoteUp = () => { };

        /// <summary>
        /// Null until UpdateInput first runs. The Is...Held properties report false until then.
        /// </summary>
        private Rewired.Player player;

        /// <summary>
        /// The default amount of time to wait in between consecutive directional inputs
        /// Set this at Awake() so runtime changes can be reverted
        /// </summary>
        private float defaultDirectionalInputFirstDelay;
        /// <summary>
        /// Inspector values of the primary directional repeat delay and dead zone, captured in
        /// Awake before the map preset zeroes them.
        /// </summary>
        private float defaultDirectionalInputDelay;
        private float defaultDirectionalInputDeadZone;

        /// <summary>
        /// The default amount of time to wait in between consecutive alt directional inputs
        /// Set this at Awake() so runtime changes can be reverted
        /// </summary>
        private float defaultAltDirectionalInputFirstDelay;
        /// <summary>
        /// Repeat delay counterpart for the alt directional input. No dead zone is saved for it
        /// because neither alt method changes one.
        /// </summary>
        private float defaultAltDirectionalInputDelay;

        /// <summary>
        /// These read the live held state from the last player seen, so they stay true for as long
        /// as the button is down, not only on its first frame.
        /// </summary>
        public bool IsViewTacticsHeld => player != null && player.GetButton(VIEW_TACTICS);
        public bool IsRunHeld => player != null && player.GetButton(RUN_ACTION);
        public bool IsMoveToTargetHeld => player != null && player.GetButton(MOUSE_MOVE_TO_TARGET_ACTION);
        public bool IsViewEquipmentEffectsButtonHeld => player != null && player.GetButton(VIEW_EQUIPMENT_EFFECTS);

        private void Awake()
        {
            // The copies must be taken before SetMapMovementDirectionalInputSettings runs below.
            // Otherwise the defaults would capture zeros and RevertDirectionalInputSettings could
            // never bring back the inspector values.
            defaultDirectionalInputDelay = directionalInputDelay;
            defaultDirectionalInputFirstDelay = directionalInputFirstDelay;
            defaultDirectionalInputDeadZone = directionalInputDeadZone;

            defaultAltDirectionalInputDelay = altDirectionalInputDelay;
            defaultAltDirectionalInputFirstDelay = altDirectionalInputFirstDelay;

            // The map preset is the starting state. Other screens call
            // RevertDirectionalInputSettings to get the inspector behaviour back.
            SetMapMovementDirectionalInputSettings();
        }

        /// <summary>
        /// Restores only the primary directional settings. The alt settings have their own revert.
        /// </summary>
        public void RevertDirectionalInputSettings()
        {
            directionalInputFirstDelay = defaultDirectionalInputFirstDelay;
            directionalInputDelay = defaultDirectionalInputDelay;
            directionalInputDeadZone = defaultDirectionalInputDeadZone;
        }

        /// <summary>
        /// Set directional input present for the Map scene to feel responsive
        /// </summary>
        public void SetMapMovementDirectionalInputSettings()
        {
            // With zero first delay, zero repeat delay and zero dead zone, any small stick
            // deflection counts as input and nothing throttles repeats.
            directionalInputFirstDelay = 0f;
            directionalInputDelay = 0f;
            directionalInputDeadZone = 0f;
        }

        /// <summary>
        /// Undoes SetSquadSelectAltDirectionalInputSettings by restoring the alt values captured in
        /// Awake.
        /// </summary>
        public void RevertAltDirectionalInputSettings()
        {
            altDirectionalInputFirstDelay = defaultAltDirectionalInputFirstDelay;
            altDirectionalInputDelay = defaultAltDirectionalInputDelay;
        }

        public void SetSquadSelectAltDirectionalInputSettings()
        {
            // Waits 0.3 seconds before the first repeat and 0.1 seconds between later ones, so
            // holding the alt direction steps through items at a steady pace instead of every
            // update.
            altDirectionalInputFirstDelay = 0.3f;
            altDirectionalInputDelay = 0.1f;
        }

        protected override void UpdateInput(Rewired.Player player)
        {
            // Cached before anything else so the Is...Held properties use the same player the
            // events were raised from.
            this.player = player;
            // The inherited handlers run before the map events. Map handlers that react to the
            // same frame therefore see the base confirm, back and cycle events raised first.
            UpdateDirectionalInput(player);
            UpdateAltDirectionalInput(player);
            UpdateConfirmButton(player);
            UpdateBackButton(player);
            UpdateExitButton(player);
            UpdateShowMenuButton(player);
            UpdateCycleNextButton(player);
            UpdateCyclePreviousButton(player);
            UpdateAltCycleNextButton(player);
            UpdateAltCyclePreviousButton(player);

            // Rewired's GetButtonDown is true only on the frame the button goes down, so each
            // press raises the event once, not every frame it is held.
            if (player.GetButtonDown(SHOW_NODE_DETAILS_ACTION))
                OnShowNodeDetails();

            if (player.GetButtonDown(SHOW_ROSTER_ACTION))
            {
                OnShowRoster();
            }

            if (player.GetButtonDown(START_CAMP_ACTION))
                OnStartCampButtonDown();

            if (player.GetButtonUp(START_CAMP_ACTION))
                OnStartCampButtonUp();

            if (player.GetButtonDown(TOGGLE_EXPANDED_RESOURCES))
                OnToggleExpandedResources();

            if (player.GetButtonDown(MAP_WAIT_ACTION))
                OnBeginWaitAction();

            if (player.GetButtonUp(MAP_WAIT_ACTION))
                OnEndWaitAction();

            // The purchase events reuse the base UI confirm action, so a confirm press raises both
            // the base confirm event and these purchase events.
            if (player.GetButtonDown(ACTION_UI_CONFIRM))
                OnPurchaseButtonDown();

            // Fires on every update while confirm is held, between the single down and up events,
            // so a handler can measure how long the button has been held.
            if (player.GetButton(ACTION_UI_CONFIRM))
                OnPurchaseButtonHeld();

            if (player.GetButtonUp(ACTION_UI_CONFIRM))
                OnPurchaseButtonUp();

            if (player.GetButtonDown(VIEW_TACTICS))
                OnViewTactics(true);

            if (player.GetButtonUp(VIEW_TACTICS))
                OnViewTactics(false);

            if (player.GetButtonDown(RESET_PLAYER_POSITION_ACTION))
                OnResetPlayerPositionButtonDown();

            if (player.GetButtonUp(RESET_PLAYER_POSITION_ACTION))
                OnResetPlayerPositionButtonUp();

            if (player.GetButtonDown(RUN_ACTION))
                OnRunButtonDown();

            if (player.GetButtonUp(RUN_ACTION))
                OnRunButtonUp();

            if (player.GetButtonDown(MOUSE_MOVE_TO_TARGET_ACTION))
                OnMoveToTargetButtonDown();

            if (player.GetButtonUp(MOUSE_MOVE_TO_TARGET_ACTION))
                OnMoveToTargetButtonUp();

            if (player.GetButtonDown(CENTER_CAMERA_ACTION))
                OnCenterCamera();

            if (player.GetButtonDown(SQUAD_SELECT_TOGGLE_BIO))
                OnToggleShowBio();

            if (player.GetButtonDown(SQUAD_SELECT_TOGGLE_POWERS))
                OnToggleShowPowers();

            if (player.GetButtonDown(MERCHANT_EQUIP_ACTION))
                OnMerchantQuickEquip();

            if (player.GetButtonDown(VIEW_EQUIPMENT_EFFECTS))
                OnViewEquipmentEffectsButtonDown();

            if (player.GetButtonUp(VIEW_EQUIPMENT_EFFECTS))
                OnViewEquipmentEffectsButtonUp();

            // Promote has only a down event, while demote and cancel below also report release.
            if (player.GetButtonDown(PROMOTE_EQUIPMENT))
                OnPromoteEquipment();

            if (player.GetButtonDown(DEMOTE_EQUIPMENT))
                OnDemoteEquipmentDown();

            if (player.GetButtonUp(DEMOTE_EQUIPMENT))
                OnDemoteEquipmentUp();

            if (player.GetButtonDown(CANCEL_PROMOTE_DEMOTE))
                OnCancelPromoteDemoteDown();

            if (player.GetButtonUp(CANCEL_PROMOTE_DEMOTE))
                OnCancelPromoteDemoteUp();
        }
    }
}
