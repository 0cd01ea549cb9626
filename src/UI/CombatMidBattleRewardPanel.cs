/*
 * Builds a mid-battle reward panel from a ResourceRewardsEvent: one resource cell for each
 * displayed resource type whose combined gain is positive, and one description row for each health
 * threshold of each rewarded unit. Both pools are cleared at the start of every Configure, so
 * repeated calls replace rows rather than adding to them. PlayAnimation waits 1 s, starts the
 * visible resource cells' animations, waits 2 s more and then hides the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using static Peltetix.SRRW.UI.ControllerSupport;
using Rewired;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
  public class CombatMidBattleRewardPanel : AnimatingPanel
  {
    [Header("Mid Battle Reward Panel")]
    [SerializeField] private ObjectPool resourceCellPool = null;
    [SerializeField] private ObjectPool rewardDescriptionPool = null;

    /// <summary>
    /// These receive the out results for each unit in turn and are overwritten on every iteration
    /// of the unit loop.
    /// </summary>
    private IReadOnlyList<ResourceCollection.ReadOnlyCollection> resourceAmounts = null;
    private IReadOnlyList<int> healthThresholds = null;

    protected override void Init()
    {
      base.Init();
    }

    public void Configure(ResourceRewardsEvent rewardsEvent)
    {
      if (!isInitialized)
      {
        Init();
      }

      resourceCellPool.Clear<CombatMidBattleRewardCell>();
      rewardDescriptionPool.Clear<BasicInfoCell>();

      var combinedResourceAmounts = rewardsEvent.GetCombinedResourceAmounts();

      foreach (var resourceType in Game.GetAllResourceTypes())
      {
        // Resource types with no UI type are never listed, even when they were gained.
        if (resourceType.GetUIType() == ResourceType.UIType.None)
        {
          continue;
        }

        var delta = combinedResourceAmounts[resourceType];

        // Only positive gains get a cell. The cell is given the player's current amount and the
        // delta, and its animation shows their sum.
        if (delta > 0)
        {
          var current = Game.PlayerResources[resourceType];
          resourceCellPool.Obtain<CombatMidBattleRewardCell>().Configure(resourceType, current, delta);
        }
      }

      foreach (var unit in rewardsEvent.Units)
      {
        rewardsEvent.GetResourceAmountsAndThresholdsForUnit(unit, out resourceAmounts, out healthThresholds);

        foreach (var healthThreshold in healthThresholds)
        {
          var cell = rewardDescriptionPool.Obtain<BasicInfoCell>();
          // A threshold above 0 is formatted into the description; 0 or less uses the "unit
          // eliminated" wording instead.
          var description = healthThreshold > 0
            ? string.Format(Game.GetUIString("combatMidBattleRewardPanelDescription"), healthThreshold)
            : string.Format(Game.GetUIString("combatMidBattleRewardPanelDescriptionUnitEliminated"));
          // Uses the full name when the first name is non-blank after trimming, otherwise the
          // class name; a first name of "  " falls back to the class name.
          var unitName = !string.IsNullOrEmpty(unit.Unit.FirstName.Trim()) ? unit.Unit.FullName : unit.Unit.UnitClassName;

          cell.SetView(unitName, description);
        }
      }
    }

    public void PlayAnimation()
    {
      // An inactive panel starts nothing, so it also never reaches the SetVisible(false) at the
      // end.
      if (gameObject.activeInHierarchy)
      {
        StartCoroutine(DoPlayAnimation());
      }
    }

    private IEnumerator DoPlayAnimation()
    {
      yield return Tools.GetPooledWaitForSeconds(1f);

      var resourceCells = resourceCellPool.GetAllObtainedObjects<CombatMidBattleRewardCell>();

      foreach (var resourceCell in resourceCells)
      {
        // Each cell runs its own coroutine, so all cells animate together without waiting for each
        // other. The 2 s wait below covers their roughly 0.9 s sequence (0.2 + 0.5 + 0.2).
        if (resourceCell.IsVisible)
        {
          resourceCell.PlayAnimation();
        }
      }

      yield return Tools.GetPooledWaitForSeconds(2f);

      SetVisible(false);
    }
  }
}
