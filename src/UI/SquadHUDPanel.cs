/*
 * Drives a squad's corner HUD from a fixed pool of six unit HUD clones, one per formation slot,
 * plus a squad focus readout. Init builds the clones once, and each public entry point that needs
 * them runs it lazily first. ConfigureForSquad or AddCombatUnit binds units to slots, and a
 * dictionary then finds each HUD by unit ID. That dictionary is the set that every bulk refresh,
 * interactivity switch and removal walks. SetSquadFocus caches the focus values so that a preview
 * can be shown and later reverted.
 */
using System.Collections;
using System.Collections.Generic;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The corner HUD of a squad: one unit HUD a formation slot, and (for the player) the squad focus.
    /// </summary>
    public class SquadHUDPanel : AnimatingPanel
    {
        /// <summary>
        /// Size of the slot pool; slotIndex and squad indices must stay below it.
        /// </summary>
        private const int maxNumUnits = 6;
        private const float squadFocusGainedShowTime = 1f;

        [Header("Squad HUD Panel")]
        [SerializeField] private CombatUnitHUDController hudTemplate = null;

        [Header("Squad Focus")]
        [SerializeField] private AnimatingPanel squadFocusPanel = null;
        [SerializeField] private TextMeshProUGUI squadFocusText = null;
        [SerializeField] private AnimatingPanel squadFocusGainedPanel = null;
        [SerializeField] private TextMeshProUGUI squadFocusGainedText = null;

        /// <summary>
        /// Slot-indexed clones: entry i is the HUD for formation slot i, and it is reused, never
        /// destroyed, as units come and go.
        /// </summary>
        private CombatUnitHUDController[] huds = new CombatUnitHUDController[maxNumUnits];
        /// <summary>
        /// Only HUDs that currently hold a unit are in here; an idle slot clone is reachable only
        /// through huds.
        /// </summary>
        private Dictionary<string, CombatUnitHUDController> hudsByUnitID = new Dictionary<string, CombatUnitHUDController>();
        private CombatHUDController hudController;

        /// <summary>
        /// Last committed focus values, restored when a preview ends.
        /// </summary>
        private int squadFocusCurrent;
        private int squadFocusMax;
        private int squadFocusReserved;

        protected override void Init()
        {
            // The template stays inactive and only serves as the source for the six clones, which
            // share its parent so they lay out alongside it.
            hudTemplate.gameObject.SetActive(false);

            for (int i = 0; i < maxNumUnits; i++)
            {
                huds[i] = Instantiate(hudTemplate, hudTemplate.transform.parent);
                huds[i].SetVisible(false, 0f);
            }

            squadFocusPanel.SetVisible(false, 0f);
            squadFocusGainedPanel.SetVisible(false, 0f);

            base.Init();
        }

        public void SetHUDController(CombatHUDController controller)
        {
            // Guards against calls that arrive before the panel has initialised itself, since huds
            // is empty until Init runs.
            if (!isInitialized) { Init(); }

            hudController = controller;
        }

        public void AddCombatUnit(Engine.Combat.CombatUnit unit, int slotIndex)
        {
            if (!isInitialized) { Init(); }

            // A slotIndex outside 0 to 5 throws IndexOutOfRangeException.
            var hud = huds[slotIndex];
            // The slot's previous occupant loses its ID entry, so lookups no longer return this
            // reused HUD for it.
            if (hud.Unit != null)
            {
                hudsByUnitID.Remove(hud.Unit.ID);
            }

            // If no controller has been set beforehand, the HUD keeps whatever controller it
            // already had.
            if (hudController != null)
            {
                hud.SetController(hudController);
            }

            hud.SetUnit(unit);
            hud.RefreshView();
            // Unlike ConfigureForSquad, which always shows its HUDs, this path lets the HUD keep
            // itself hidden.
            hud.SetVisible(!hud.ShouldRemainHidden);

            hudsByUnitID[unit.Unit.ID] = hud;
        }

        public void ConfigureForSquad(Squad squad)
        {
            if (!isInitialized) { Init(); }

            // Clears every earlier binding so that only the squad's current members end up mapped.
            RemoveAll();

            for (int i = 0; i < maxNumUnits; i++)
            {
                var unit = squad.GetUnitAtIndex(i);
                // Empty formation slots are skipped, so their clones keep whatever visibility
                // RemoveAll or Init left them with.
                if (unit == null)
                {
                    continue;
                }

                huds[i].SetUnit(unit);
                huds[i].RefreshView();
                huds[i].SetVisible(true);

                hudsByUnitID[unit.ID] = huds[i];
            }
        }

        public bool HasHUD(string unitID)
        {
            return hudsByUnitID.ContainsKey(unitID);
        }

        public CombatUnitHUDController GetHUD(string unitID)
        {
            CombatUnitHUDController hud;
            // TryGetValue leaves hud null when the ID is unknown, so callers get null rather than
            // an exception.
            hudsByUnitID.TryGetValue(unitID, out hud);
            return hud;
        }

        public IEnumerable<CombatUnitHUDController> GetAllHUDs()
        {
            // Returns the dictionary's live value view, so adding or removing units while a caller
            // enumerates it throws InvalidOperationException.
            return hudsByUnitID.Values;
        }

        public void RemoveCombatUnit(string unitID)
        {
            CombatUnitHUDController hud;
            if (hudsByUnitID.TryGetValue(unitID, out hud))
            {
                hudsByUnitID.Remove(unitID);
                // The cast picks the CombatUnit overload of SetUnit, since a bare null would match
                // more than one overload.
                hud.SetUnit((Engine.Combat.CombatUnit)null);
                hud.SetVisible(false);
            }
        }

        public void RemoveAll()
        {
            foreach (var hud in hudsByUnitID.Values)
            {
                hud.SetUnit((Engine.Combat.CombatUnit)null);
                hud.SetVisible(false);
            }

            // Clearing happens after the loop because removing entries while enumerating Values
            // would throw.
            hudsByUnitID.Clear();
        }

        public void UpdateHUDHealthBars()
        {
            foreach (var hud in hudsByUnitID.Values)
            {
                hud.RefreshHealth();
                hud.RefreshShield();
                hud.RefreshArmor();
                hud.RefreshEnergy();
            }
        }

        public void EnableAllHUDInteractable(bool isInteractable)
        {
            foreach (var hud in hudsByUnitID.Values)
            {
                hud.EnableInteractable(isInteractable);
            }
        }

        public void ShowSquadFocus(bool doShow)
        {
            if (!isInitialized) { Init(); }

            squadFocusPanel.SetVisible(doShow);
        }

        public void SetSquadFocus(int current, int max, int reserved)
        {
            if (!isInitialized) { Init(); }

            // Stored before display so that EnableSquadFocusPreview(false, ...) can restore them.
            squadFocusCurrent = current;
            squadFocusMax = max;
            squadFocusReserved = reserved;

            ShowSquadFocusValues(current, max, reserved);
        }

        public void EnableSquadFocusPreview(bool doShow, int previewCurrent, int previewMax, int previewReserved)
        {
            if (!isInitialized) { Init(); }

            if (doShow)
            {
                ShowSquadFocusValues(previewCurrent, previewMax, previewReserved);
            }
            else
            {
                // Turning the preview off ignores the preview arguments and redraws the stored
                // values.
                ShowSquadFocusValues(squadFocusCurrent, squadFocusMax, squadFocusReserved);
            }
        }

        public void PlayNewSquadPointAcquiredAnimation()
        {
            PlayNewSquadPointsAcquiredAnimation(1);
        }

        public void PlayNewSquadPointsAcquiredAnimation(int amount)
        {
            if (!isInitialized) { Init(); }

            squadFocusGainedText.text = "+" + Tools.GetPooledStringFromInt(amount);
            squadFocusGainedPanel.SetVisible(true);

            // Unity refuses to start coroutines on an inactive object. When the panel is inactive,
            // the gained panel therefore stays shown and nothing in this class hides it. Each call
            // starts its own timer, so an earlier call's hide can close a panel that a later call
            // has just reopened.
            if (gameObject.activeInHierarchy)
            {
                StartCoroutine(DoHideSquadFocusGained());
            }
        }

        private void ShowSquadFocusValues(int current, int max, int reserved)
        {
            // Shows spendable focus over the maximum: current 5, reserved 2 and max 8 read "3/8".
            squadFocusText.text = Tools.GetPooledStringFromInt(current - reserved) + "/" + Tools.GetPooledStringFromInt(max);
        }

        private IEnumerator DoHideSquadFocusGained()
        {
            yield return Tools.GetPooledWaitForSeconds(squadFocusGainedShowTime);

            squadFocusGainedPanel.SetVisible(false);
        }
    }
}
