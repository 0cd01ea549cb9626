/*
 * Holds one selectable option of an event as Unity-serialized data: its text and image, the
 * conditions that gate it, and the effects it sets off, all as plain strings, string arrays,
 * numbers and flags. After Unity deserializes it, OnAfterDeserialize builds the entry id from the
 * event and option ids and parses healingContext into the HealingContext enum. Nothing is written
 * back before serialization. GameData keeps these entries in its two-level EventOptionData
 * dictionary.
 */
using System;
using UnityEngine;
using static Peltetix.SRRW.Engine.EventStage;

namespace Peltetix.SRRW.Data
{
  [Serializable]
  public class EventOptionData : GameElementData, ISerializationCallbackReceiver
  {
    public string eventID;
    public string optionID;
    public string optionText;
    public string optionImage;

    public float selectionChance;

    // Conditions.
    public bool hidden;
    public bool requiresEmptyPositionInSquad;

    public string operation;

    public string operationTaskEffectLabel;
    public string operationTaskEffectState;
    public string operationSquadEffectLabel;
    public string[] operationTraitsAddedToEnemy;

    public string operationSquadEffectState;

    public string[] resourceExchange;
    public string[] resourceCost;

    public string[] forbiddenMissionTriggerIDs;
    public string[] requiredUnitIDs;
    public string[] forbiddenUnitIDs;  
    public string[] forbiddenIfUnitClassesLocked;
    public string[] forbiddenIfUnitClassesRestrictedByOverlord;

    public string[] requiredUnitTags;
    public string[] requiredSquadTraits;

    public string[] equipmentRequired;
    public bool equipmentExhausted;

    public string[] dismissUnits;

    public string healingContext;
    /// <summary>
    /// An auto-property, so Unity's serializer skips it. It holds a value only after
    /// OnAfterDeserialize has run, and changes to it are not saved because OnBeforeSerialize copies
    /// nothing back.
    /// </summary>
    public Engine.EventStage.HealingContext HealingContext { get; private set; }
    public float healGroupPercentage;
    public float healUnitPercentage;
    public bool resurrectPlayerSquad;

    public string unlockCombo;

    public string multiOptionTargetingLogic;

    public string[] rewards;
    public string[] rewardGenerationGroups;
    public string[] multipleChoiceRewardGenerationGroups;

    public int timeCost;
    public bool resolveTask;
    public string[] addTasksToMap;

    public string triggerEvent;

    public string[] triggerMissionLogic;
    public string triggerMerchant;
    public string triggerCombat;
    public string triggerCombatAgainstAdversaryRank;
    public bool triggerCamaraderieGame;

    public string triggerCinematic;
    public bool suppressCinematicWithChatter;
    public string cinematicOverrideSourceTaskWithTargetingLogic;
    public string cinematicTargetID;
    public bool cinematicTargetFromMissionLogic;
    public bool cinematicTargetFromMultiOption;
    public string cinematicTargetAllTasksWithTargetingLogic;
    public string[] cinematicTaskList;

    public bool travelThroughDoor;
    public bool targetBlockingTask;

    public string playerCombatEffect;
    public string enemyCombatEffect;

    public bool lookAtTask;

    public bool beginLoadingMap;
    public bool finishLoadingMap;

    public bool hidePlayer;
    public bool revealPlayer;

    public bool beginPrologue;
    public bool endPrologue;

    public string[] combatAction;
    public bool combatCancelPower;
    public string[] combatReplacePower;

    public string showTutorialTakeover;

    public bool isCloseOption;

    public string grantAchievementID;

    public void OnAfterDeserialize()
    {
      // Joins the two ids with no separator, so eventID "intro" and optionID "_a" give id
      // "intro_a". C# treats a null part as empty, so a null optionID leaves id equal to eventID.
      id = eventID + optionID;
      // Parses the serialized string through the ToEnum extension, passing HealingContext.None as
      // the default argument. The string field stays what gets saved.
      HealingContext = healingContext.ToEnum(Engine.EventStage.HealingContext.None);
    }

    /// <summary>
    /// Left empty because the derived HealingContext is rebuilt on every load, so nothing needs
    /// converting back.
    /// </summary>
    public void OnBeforeSerialize() { }
  }
}
