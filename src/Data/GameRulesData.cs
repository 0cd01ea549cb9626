/*
 * Holds the game-wide rule settings as one Unity-serialized object. It covers starting difficulty
 * and resources, combat tuning values, resource type ids, squad focus and camaraderie limits,
 * success, failure and revive events, retreat settings, planet set ids, adversary settings and
 * tutorial ids. GameData keeps the single loaded instance in its GameRulesData property. After
 * deserialization it builds RetreatResourceRewardModifier from its string array; nothing else is
 * derived.
 */
using System;
using UnityEngine;
using static Peltetix.SRRW.Engine.ResourceCollection;

namespace Peltetix.SRRW.Data
{
  /// <summary>
  /// Serializable, so Unity's serializer fills the public fields. The private-set property below is
  /// not among them.
  /// </summary>
  [Serializable]
  public class GameRulesData : GameElementData, ISerializationCallbackReceiver
  {
    public bool safeLoading;

    public string startingDifficulty;
    /// <summary>
    /// Stored as raw strings. Unlike retreatResourceRewardModifier, this class does not parse them.
    /// </summary>
    public string[] startingResources;

    public string analyticsTechResourceID;
    public string analyticsDNAResourceID;
    public string analyticsCreditsResourceID;
    public string analyticsPrestigeResourceID;

    public string squadLeaderUnitID;
    public string[] squadLeaderColorPalettes;

    public bool displayUnitIntelHUD;

    public float unconsciousInterruptModifier;

    public float firstStrikeDamageBonus;
    public bool allowCriticalHitsOnInterrupt;

    public bool skipCanteenOnFirstGameFail;

    public string effectOnInterrupt;

    public float combatTimeScale;

    public string combatPlaceholderPower;

    public float equipmentResaleValuePercent;

    public string unitResourceType;

    public string equipmentResourceType;
    public string skillResourceType;
    public string metaPurchasedUnlockResourceType;
    public string metaProgressionUnlockResourceType;
    public string heroPerkUpgradeResourceType;

    public int equipmentPromotionDemotionThreshold;
    public float equipmentPromotionPercentModifier;
    public float equipmentDemotionPercentModifier;

    public string squadFocusResourceType;

    public int baseInitialSquadFocus;
    public int baseSquadFocusLimit;
    public int squadFocusGainedOnTimeDamageThreshold;
    public int baseCamaraderiePoints;
    public int maxAffectionLevelBetweenUnits;

    public string postCamaraderieGameEvent;

    public string gameSuccessEvent;
    public string gameSuccessEventRebelBase;
    public string gameSuccessEventRebelBaseSubsequent;

    public string gameFailEvent;

    public float reviveCostModifier;
    public float reviveHealthModifier;
    public string[] reviveTraits;
    public string firstReviveEvent;
    public string reviveTraitForChatter;

    public int retreatTurns;
    public int retreatWarmup;
    public string[] retreatCost;

    public string tutorialPlanetSetID;
    public string nonTutorialPlanetSetID;
    public string skipToRebelBasePlanetSetID;
    public string testingPlanetSetID;
    public string defaultPlanetSetID;

    public int activeMajorQuestLimit;

    public string initialTopAdversaryRank;
    public string[] overlordAdversarySequence;

    public int baseAdversaryResurrectionChance;
    public int baseAdversaryRetreatThreshold;
    public string[] retreatResourceRewardModifier;
    /// <summary>
    /// Built by the Modifier constructor from retreatResourceRewardModifier on every
    /// deserialization. OnBeforeSerialize copies nothing back, so change the string array, not this
    /// object, to change what is saved.
    /// </summary>
    public Modifier RetreatResourceRewardModifier { get; private set; }
    public bool hideTopRankUntilRevealed;

    public int maxCapturedHeroesPercent;
    public int maxCapturedHeroesAbsolute;

    public string defaultInitialMapSquadBehaviour;
    public string fallbackMapSquadBehaviour;

    public int initialGameProgress;

    public string[] playerUnitClasses;
    public string[] fakeLabEquipment;

    public int maxBaseDialogues;

    public string adversaryKilledPlayerUnitChatter;
    public string adversaryCombatDefeatChatter;
    public string adversaryCombatVictoryChatter;
    public string adversarySchedulesRetreatChatter;

    public string[] adversaryResurrectionCutscenes;
    public string[] adversaryResurrectionBadges;

    public string tutorialComboPower;
    public string tutorialCamaraderieGame;
    public string tutorialHierarchy;
    public string tutorialCanteen;
    public string tutorialRebelBase;
    public string tutorialUpgrades;
    public string tutorialMissionSelect;
    public string tutorialPlanetSelect;
    public string tutorialLevelUp;
    public string tutorialMerchant;
    public string tutorialProgenySquadSelect;
    public string tutorialFirstGameWinRebelBase;
    public string tutorialFrontBackCombat;

    public void OnAfterDeserialize()
    {
      // A new Modifier replaces the old one each time Unity deserializes, so an earlier instance
      // held elsewhere is no longer the one this property returns.
      RetreatResourceRewardModifier = new Modifier(retreatResourceRewardModifier);
    }

    /// <summary>
    /// Left empty because every saved value already lives in the public fields.
    /// </summary>
    public void OnBeforeSerialize() { }
  }
}
