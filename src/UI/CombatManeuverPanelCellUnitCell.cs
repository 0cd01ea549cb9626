/*
 * Shows one unit slot of a maneuver panel: a portrait or an unknown marker, an optional kill
 * marker, and requirement displays (power category, icon plus text, kill-enemy count, text only).
 * HideAllSubcomponents turns off the four requirement roots, and each Show method turns on only
 * its own root, so the roots left visible are the ones shown since the last reset. Data that is
 * not revealed is replaced with grey colours or a localized "unknown" string rather than left out.
 * Every public method initializes the panel on first use, so the cell can be filled before it has
 * otherwise started.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using static Peltetix.SRRW.UI.ControllerSupport;
using Rewired;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
  public class CombatManeuverPanelCellUnitCell : AnimatingPanel
  {
    [Header("Unit Cell")]
    [SerializeField] private UnitPortrait unitPortrait = null;
    [SerializeField] private GameObject unknownUnitIndicator = null;
    [SerializeField] private GameObject killUnitIndicator = null;
    [SerializeField, Space(8f)] private GameObject powerCategoryRoot = null;
    [SerializeField] private Image powerCategoryBG = null;
    [SerializeField] private Image powerCategoryIcon = null;
    [SerializeField] private GameObject unknownPowerCategoryIndicator = null;
    [SerializeField, Space(8f)] private GameObject requirementIconAndTextRoot = null;
    [SerializeField] private Image requirementIcon = null;
    [SerializeField] private TextMeshProUGUI requirementText = null;
    [SerializeField, Space(8f)] private GameObject killEnemyIndicatorsRoot = null;
    [SerializeField] private GameObject[] killEnemyIndicators = null;
    [SerializeField, Space(8f)] private GameObject textOnlyRequirementRoot = null;
    [SerializeField] private TextMeshProUGUI textOnlyRequirementText = null;

    /// <summary>
    /// Only the four optional roots are hidden; the portrait, unknownUnitIndicator and
    /// killUnitIndicator keep whatever state ShowUnitPortrait last gave them.
    /// </summary>
    public void HideAllSubcomponents()
    {
      if (!isInitialized)
      {
        Init();
      }

      powerCategoryRoot.SetActive(false);
      requirementIconAndTextRoot.SetActive(false);
      killEnemyIndicatorsRoot.SetActive(false);
      textOnlyRequirementRoot.SetActive(false);
    }

    public void ShowUnitPortrait(Unit unit, bool mustBeKilled, bool isRevealed)
    {
      if (!isInitialized)
      {
        Init();
      }

      unitPortrait.TargetGraphic.enabled = (unit != null && isRevealed);

      if (unit != null)
      {
        unitPortrait.SetPortrait(unit);
      }

      killUnitIndicator.SetActive(mustBeKilled);
      unknownUnitIndicator.SetActive(!unitPortrait.TargetGraphic.enabled);
    }

    public void ShowPowerCategoryIcon(PowerCategoryData powerCategoryData, bool isRevealed)
    {
      if (!isInitialized)
      {
        Init();
      }

      powerCategoryRoot.SetActive(true);
      Color powerCategoryColour;
      ColorUtility.TryParseHtmlString(powerCategoryData.colour, out powerCategoryColour);
      // When not revealed, the background is grey whatever colour string the category holds.
      powerCategoryBG.color = isRevealed ? powerCategoryColour : Color.grey;
      var sprite = GameController.UIAtlasController.GetPowerCategorySprite(powerCategoryData.sprite);
      powerCategoryIcon.sprite = sprite;
      // The icon is hidden when unrevealed or when the atlas lookup returns null. The unknown
      // marker below depends only on isRevealed, so a revealed category with a missing sprite
      // shows its coloured background with no icon and no marker.
      powerCategoryIcon.enabled = (isRevealed && sprite != null);
      unknownPowerCategoryIndicator.SetActive(!isRevealed);
    }

    public void ShowRequirementIconAndText(Sprite icon, Color iconColour, string text, bool isRevealed)
    {
      if (!isInitialized)
      {
        Init();
      }

      requirementIconAndTextRoot.SetActive(true);
      // The icon object shows only when an icon is given and revealed. Sprite and colour are still
      // assigned, so a later reveal needs only a fresh call.
      requirementIcon.gameObject.SetActive(icon != null && isRevealed);
      requirementIcon.sprite = icon;
      requirementIcon.color = iconColour;
      // Unrevealed requirements show a localized placeholder instead of the real text.
      requirementText.text = isRevealed ? text : Game.GetUIString("camaraderieManeuverPanelRequirementUnknown");
    }

    public void ShowKillEnemiesRequirement(int enemiesToKill)
    {
      if (!isInitialized)
      {
        Init();
      }

      requirementIconAndTextRoot.SetActive(true);
      killEnemyIndicatorsRoot.SetActive(true);
      // The kill requirement reuses the icon-and-text root but swaps the icon for the row of kill
      // indicators; requirementText is shared with ShowRequirementIconAndText.
      requirementIcon.gameObject.SetActive(false);

      // The first enemiesToKill indicators are turned on. With 5 indicators and enemiesToKill = 3,
      // indicators 0 to 2 show and 3 and 4 hide. A count above the array length lights all of
      // them, and zero or less lights none.
      for (int i = 0, count = killEnemyIndicators.Length; i < count; i++)
      {
        killEnemyIndicators[i].SetActive(i < enemiesToKill);
      }

      // The singular string is used only for exactly 1, so 0 takes the plural form.
      requirementText.text = enemiesToKill == 1
        ? string.Format(Game.GetUIString("camaraderieManeuverPanelRequirementKillEnemySingular"), enemiesToKill)
        : string.Format(Game.GetUIString("camaraderieManeuverPanelRequirementKillEnemyPlural"), enemiesToKill);
    }

    public void ShowTextOnlyRequirement(string text, bool isRevealed)
    {
      if (!isInitialized)
      {
        Init();
      }

      textOnlyRequirementRoot.SetActive(true);
      // Unrevealed text falls back to the same placeholder string as ShowRequirementIconAndText.
      textOnlyRequirementText.text = isRevealed ? text : Game.GetUIString("camaraderieManeuverPanelRequirementUnknown");
    }
  }
}
