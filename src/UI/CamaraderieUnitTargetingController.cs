/*
 * Places six target cells at the camping world positions of the squad slots and maps each living
 * squad unit to the cell for its slot. For target selection, it shows only the cells whose unit is
 * among the state's potential targets and highlights the current target group. While awaiting an
 * action, it shows the cells of all living units. When the button group highlight moves onto a
 * cell, the target group containing that cell's unit is raised through OnNewTargetHighlighted.
 */
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnitTargetingController : AnimatingPanel
    {
        #region Events

        /// <summary>
        /// Starts with an empty handler, so the highlight callback can raise it with no
        /// subscribers.
        /// </summary>
        public event Action<ITargetGroup> OnNewTargetHighlighted = (a) => { };

        #endregion

        #region Properties

        public NavigableButtonGroup ButtonGroup => buttonGroup;

        #endregion

        #region Private Fields

        [HeaderAttribute("Targeting Controller")]
        [SerializeField] private CamaraderieUnitTargetingCell targetTemplate;
        [SerializeField] private NavigableButtonGroup buttonGroup;

        /// <summary>
        /// Index order follows the slots: 0 front top, 1 front middle, 2 front bottom, 3 back top,
        /// 4 back middle, 5 back bottom.
        /// </summary>
        private List<CamaraderieUnitTargetingCell> targets = new List<CamaraderieUnitTargetingCell>();
        /// <summary>
        /// Holds only units that are present and have health above zero, so dead or empty slots
        /// cannot be navigated to or highlighted.
        /// </summary>
        private Dictionary<Unit, CamaraderieUnitTargetingCell> unitButtonPairs = new Dictionary<Unit, CamaraderieUnitTargetingCell>();
        /// <summary>
        /// Set only by ConfigureForSelectingTargetState. It keeps its old value while awaiting an
        /// action.
        /// </summary>
        private ISelectingTargetState selectTargetGameState;

        #endregion

        #region Init

        protected override void Init()
        {
            targetTemplate.gameObject.SetActive(false);
            // Steps the position enum, cast to int, up to and including 5. InitButtons reads
            // targets[0] through targets[5], so this loop has to produce at least six cells.
            for(Engine.Combat.Position defaultCampingPosition = Engine.Combat.Position.A1; (int)defaultCampingPosition <= 5; defaultCampingPosition++)
            {
                Vector3 campPos = WorldContextController.GetWorldPosition(PositionContext.Camping, defaultCampingPosition);
                CamaraderieUnitTargetingCell targetCell = Instantiate(targetTemplate, targetTemplate.transform.parent);
                targetCell.Transform.position = campPos;
                // Cells start hidden. The two Configure methods decide which ones appear.
                targetCell.SetVisible(false);

                targets.Add(targetCell);
            }

            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

            base.Init();
        }

        #endregion

        public void ConfigureForSelectingTargetState(ISelectingTargetState gameState)
        {
            if(!isInitialized)
            {
                Init();
            }

            // The state is stored before the visibility pass because IsUnitPotentialTarget reads
            // it. Units are mapped before highlighting because highlighting looks cells up by
            // unit. Passing null first clears every highlight, since the non-null path only turns
            // highlights on.
            this.selectTargetGameState = gameState;
            InitButtons();
            EnableButtonsOfPotentialTargets();
            ShowHighlightForTargetGroup(null);
            ShowHighlightForTargetGroup(gameState.CurrentTarget);
        }

        public void ConfigureForAwaitingActionState(IAwaitingActionState gameState)
        {
            if(!isInitialized)
            {
                Init();
            }

            InitButtons();
            foreach(CamaraderieUnitTargetingCell cell in targets)
            {
                // cell.Unit was just set by InitButtons. Cells for empty slots or units with no
                // health stay hidden.
                cell.SetVisible(cell.Unit != null && cell.Unit.CurrentHealth > 0.0f);
            }
        }

        public void NavigateButtonGroupToTarget(ITargetGroup group)
        {
            // Only the group's first unit is looked up. If that unit has no cell because it is
            // dead or absent, the navigation does not move.
            if(unitButtonPairs.ContainsKey(group.Units[0]))
            {
                buttonGroup.NavigateTo(unitButtonPairs[group.Units[0]]);
            }
        }

        #region Buttons

        private void InitButtons()
        {
            // Cleared each time so units that have died or left the squad lose their cells.
            unitButtonPairs.Clear();

            // slots must be 0 = FTU, 1 = FMU, 2 = FBU, 3 = BTU, 4 = BMU, 5 = BBU
            Squad squad = Game.PlayerSquad;

            if(squad.FrontTopUnit != null && squad.FrontTopUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.FrontTopUnit] = targets[0];
            }
            if(squad.FrontMiddleUnit != null && squad.FrontMiddleUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.FrontMiddleUnit] = targets[1];
            }
            if(squad.FrontBottomUnit != null && squad.FrontBottomUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.FrontBottomUnit] = targets[2];
            }
            if(squad.BackTopUnit != null && squad.BackTopUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.BackTopUnit] = targets[3];
            }
            if(squad.BackMiddleUnit != null && squad.BackMiddleUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.BackMiddleUnit] = targets[4];
            }
            if(squad.BackBottomUnit != null && squad.BackBottomUnit.CurrentHealth > 0.0f)
            {
                unitButtonPairs[squad.BackBottomUnit] = targets[5];
            }

            // Every cell gets its slot's unit even when that unit is null or dead, so callers
            // filter on health themselves.
            targets[0].SetUnit(squad.FrontTopUnit);
            targets[1].SetUnit(squad.FrontMiddleUnit);
            targets[2].SetUnit(squad.FrontBottomUnit);
            targets[3].SetUnit(squad.BackTopUnit);
            targets[4].SetUnit(squad.BackMiddleUnit);
            targets[5].SetUnit(squad.BackBottomUnit);
        }

        private void EnableButtonsOfPotentialTargets()
        {
            Squad squad = Game.PlayerSquad;

            targets[0].SetVisible(IsUnitPotentialTarget(squad.FrontTopUnit));
            targets[1].SetVisible(IsUnitPotentialTarget(squad.FrontMiddleUnit));
            targets[2].SetVisible(IsUnitPotentialTarget(squad.FrontBottomUnit));
            targets[3].SetVisible(IsUnitPotentialTarget(squad.BackTopUnit));
            targets[4].SetVisible(IsUnitPotentialTarget(squad.BackMiddleUnit));
            targets[5].SetVisible(IsUnitPotentialTarget(squad.BackBottomUnit));
        }

        private void ShowAllButtons(bool doShow)
        {
            for(int i = 0, imax = targets.Count; i < imax; ++i)
            {
                targets[i].SetVisible(doShow);
            }
        }

        /// <summary>
        /// Null turns off every highlight. A group only turns highlights on, so earlier highlights
        /// stay lit unless cleared with null first.
        /// </summary>
        private void ShowHighlightForTargetGroup(ITargetGroup group)
        {
            if(group == null)
            {
                foreach(CamaraderieUnitTargetingCell cell in targets)
                {
                    cell.EnableTargetingHighlight(false);
                }
                return;
            }

            foreach(Unit unit in group.Units)
            {
                if(unitButtonPairs.ContainsKey(unit))
                {
                    unitButtonPairs[unit].EnableTargetingHighlight(true);
                }
            }
        }

        /// <summary>
        /// True only for a present, living unit that appears in any of the state's potential target
        /// groups.
        /// </summary>
        private bool IsUnitPotentialTarget(Unit unit)
        {
            if(unit != null)
            {
                foreach(ITargetGroup group in selectTargetGameState.PotentialTargets)
                {
                    foreach(Unit someUnit in group.Units)
                    {
                        if(someUnit == unit && someUnit.CurrentHealth > 0.0f)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first potential group that contains the unit, without checking health. It
        /// returns null with no selecting state or no match.
        /// </summary>
        private ITargetGroup GetTargetGroupWithUnit(Unit unit)
        {
            if(unit != null && selectTargetGameState != null)
            {
                foreach(ITargetGroup group in selectTargetGameState.PotentialTargets)
                {
                    foreach(Unit someUnit in group.Units)
                    {
                        if(someUnit == unit)
                        {
                            return group;
                        }
                    }
                }
            }
            return null;
        }

        #endregion

        #region Button Callbacks

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldButton, NavigableButton newButton)
        {
            if(newButton != null)
            {
                CamaraderieUnitTargetingCell newTarget = newButton as CamaraderieUnitTargetingCell;
                // Highlights on buttons that are not target cells, or on cells without a unit,
                // raise nothing. The raised group can be null when no potential group holds the
                // unit.
                if(newTarget != null && newTarget.Unit != null)
                {
                    OnNewTargetHighlighted(GetTargetGroupWithUnit(newTarget.Unit));
                }
            }
        }

        #endregion
    }
}
