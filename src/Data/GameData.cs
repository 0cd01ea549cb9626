/*
 * Keeps the game's static content tables in one process-wide instance, reached through the static
 * Instance property after Initialize has run. Initialize creates the instance if needed and fills
 * it from a Loader. InitializeWithLoader calls the loader's Prepare, then LoadData assigns each
 * loader property to the matching property here, then the loader asset is unloaded with
 * Resources.UnloadAsset. Most tables are dictionaries keyed by string; a few are lists,
 * dictionaries of lists or a single object. Every property has a private setter, so LoadData is
 * the only place that assigns them.
 */
using System.Collections.Generic;
using UnityEngine;

using static Peltetix.SRRW.Engine.Unit;

namespace Peltetix.SRRW.Data
{
  /// <summary>
  /// Declares no constructor, so the implicit public one exists. A GameData made with new would
  /// stay empty, because loading is private and reached only through Initialize.
  /// </summary>
  public sealed class GameData
  {
    /// <summary>
    /// Null until the first Initialize call. It is assigned before loading begins, so if loading
    /// throws, Instance is already set with unassigned tables, and the parameterless Initialize
    /// will then return it without trying again.
    /// </summary>
    public static GameData Instance { get; private set; }

    /// <summary>
    /// A single rules object, not a table. Its RetreatResourceRewardModifier is built when Unity
    /// deserializes it.
    /// </summary>
    public GameRulesData GameRulesData { get; private set; }

    /// <summary>
    /// A list rather than a dictionary, so entries keep the loader's order and are found by
    /// iterating, not by id.
    /// </summary>
    public List<GameUpdateData> GameUpdateData { get; private set; }

    /// <summary>
    /// Tables like this map a string key to one entry. A missing key makes the indexer throw
    /// KeyNotFoundException, so callers that may miss should use TryGetValue. The setters are
    /// private, but the dictionaries themselves are mutable, so adding or removing entries changes
    /// them for every user of Instance.
    /// </summary>
    public Dictionary<string, UnitData> UnitData { get; private set; }
    public Dictionary<string, UnitClassData> UnitClassData { get; private set; }
    /// <summary>
    /// The LocalizedStringData tables are separate dictionaries from the data beside them. LoadData
    /// fills each one on its own, so nothing in this class ties their keys together.
    /// </summary>
    public Dictionary<string, LocalizedStringData> UnitStringData { get; private set; }

    public Dictionary<string, PowerData> PowerData { get; private set; }
    public Dictionary<string, LocalizedStringData> PowerStringData { get; private set; }
    public Dictionary<string, PowerCategoryData> PowerCategoryData { get; private set; }

    public Dictionary<string, ComboData> ComboData { get; private set; }
    
    public Dictionary<string, VulnerabilityData> VulnerabilityData { get; private set; }

    public Dictionary<string, EffectData> EffectData { get; private set; }
    public Dictionary<string, EffectCategoryData> EffectCategoryData { get; private set; }
    public Dictionary<string, LocalizedStringData> EffectStringData { get; private set; }

    public Dictionary<string, TraitData> TraitData { get; private set; }
    public Dictionary<string, TraitCategoryData> TraitCategoryData { get; private set; }
    public Dictionary<string, LocalizedStringData> TraitStringData { get; private set; }

    public Dictionary<string, SkillData> SkillData { get; private set; }
    public Dictionary<string, LocalizedStringData> SkillStringData { get; private set; }

    public Dictionary<string, EquipmentData> EquipmentData { get; private set; }
    public Dictionary<string, EquipmentQualityData> EquipmentQualityData { get; private set; }
    public Dictionary<string, LocalizedStringData> EquipmentStringData { get; private set; }
    public Dictionary<string, EquipmentSlotData> EquipmentSlotData { get; private set; }

    public Dictionary<string, UnitModifierData> UnitModifierData { get; private set; }
    public Dictionary<string, PowerModifierData> PowerModifierData { get; private set; }
    public Dictionary<string, LocalizedStringData> ModifierStringData { get; private set; }

    public Dictionary<string, ElementalTypeData> ElementalTypeData { get; private set; }
    public Dictionary<string, LocalizedStringData> ElementalStringData { get; private set; }

    public Dictionary<string, EnergyTypeData> EnergyTypeData { get; private set; }
    public Dictionary<string, EnergyEffectData> EnergyEffectData { get; private set; }

    public Dictionary<string, ScaledEffectData> ScaledEffectData { get; private set; }

    public Dictionary<string, UnitCombatActionData> UnitCombatActionData { get; private set; }

    public Dictionary<string, ResourceTypeData> ResourceTypeData { get; private set; }

    public Dictionary<string, TagGroupData> TagGroupData { get; private set; }

    public Dictionary<string, TutorialData> TutorialData { get; private set; }
    public Dictionary<string, LocalizedStringData> TutorialStringData { get; private set; }

    public Dictionary<string, MapData> MapData { get; private set; }
    public Dictionary<string, MapDoorData> MapDoorData { get; private set; }
    public Dictionary<string, MapTaskData> MapTaskData { get; private set; }
    public Dictionary<string, MapSquadBehaviourData> MapSquadBehaviourData { get; private set; }
    public Dictionary<string, MapAssemblyData> MapAssemblyData { get; private set; }
    public Dictionary<string, LocalizedStringData> MapStringData { get; private set; }

    public Dictionary<string, EventStageData> EventStageData { get; private set; }
    /// <summary>
    /// Two levels of string keys: the outer lookup yields a dictionary of EventOptionData entries,
    /// which is then indexed again. Either level throws on a missing key through the indexer.
    /// </summary>
    public Dictionary<string, Dictionary<string, EventOptionData>> EventOptionData { get; private set; }
    public Dictionary<string, LocalizedStringData> EventStringData { get; private set; }
    
    public Dictionary<string, PlanetSetData> PlanetSetData { get; private set; }
    public Dictionary<string, PlanetData> PlanetData { get; private set; }

    public Dictionary<string, MissionData> MissionData { get; private set; }
    public Dictionary<string, MissionObjectiveData> MissionObjectiveData { get; private set; }
    public Dictionary<string, MissionTriggerData> MissionTriggerData { get; private set; }
    public Dictionary<string, MissionLogicData> MissionLogicData { get; private set; }
    public Dictionary<string, LocalizedStringData> MissionStringData { get; private set; }

    public Dictionary<string, QuestData> QuestData { get; private set; }
    /// <summary>
    /// One key maps to a list, so several QuestStepData entries are grouped under it in whatever
    /// order the loader built. The same shape recurs for the chatter, reward generation and
    /// adversary name, tier, progression and chatter tables.
    /// </summary>
    public Dictionary<string, List<QuestStepData>> QuestStepData { get; private set; }

    public Dictionary<string, TargetingLogicData> TargetingLogicData { get; private set; }

    public Dictionary<string, MerchantData> MerchantData { get; private set; }

    public Dictionary<string, SquadData> PlayerSquadData { get; private set; }
    public Dictionary<string, SquadData> EnemySquadData { get; private set; }
    public Dictionary<string, EnemySquadTierData> EnemySquadTierData { get; private set; }

    public Dictionary<string, LocalizedStringData> SquadStringData { get; private set; }
    public Dictionary<string, SquadTraitData> SquadTraitData { get; private set; }

    public Dictionary<string, SquadPerkData> SquadPerkData { get; private set; }
    public Dictionary<string, LocalizedStringData> SquadPerkStringData { get; private set; }

    public Dictionary<string, HeroBadgeData> HeroBadgeData { get; private set; }
    /// <summary>
    /// HeroChatterData entries get a fresh GUID id on every deserialization, so their ids change
    /// between loads and only the key here groups them.
    /// </summary>
    public Dictionary<string, List<HeroChatterData>> HeroChatterData { get; private set; }
    public Dictionary<string, HeroPerkData> HeroPerkData { get; private set; }
    public Dictionary<string, LocalizedStringData> HeroPerkStringData { get; private set; }

    public Dictionary<string, CamaraderieCardData> CamaraderieCardData { get; private set; }
    public Dictionary<string, CamaraderieCardTypeData> CamaraderieCardTypeData { get; private set; }
    public Dictionary<string, CamaraderieCardReactionData> CamaraderieCardReactionData { get; private set; }
    public Dictionary<string, CamaraderieManeuverData> CamaraderieManeuverData { get; private set; }
    public Dictionary<string, CamaraderieManeuverConditionData> CamaraderieManeuverConditionData { get; private set; }
    /// <summary>
    /// Unlike the other camaraderie tables, this one is a list, searched by iterating rather than
    /// by key.
    /// </summary>
    public List<CamaraderieUnlockData> CamaraderieUnlockData { get; private set; }
    public Dictionary<string, LocalizedStringData> CamaraderieStringData { get; private set; }

    public Dictionary<string, RewardData> RewardData { get; private set; }
    public Dictionary<string, List<RewardGenerationData>> RewardGenerationData { get; private set; }

    public Dictionary<string, AdversaryData> AdversaryData { get; private set; }

    public Dictionary<string, List<AdversaryFirstNameData>> AdversaryFirstNameData { get; private set; }
    public Dictionary<string, List<AdversaryLastNameData>> AdversaryLastNameData { get; private set; }

    public Dictionary<string, List<AdversaryTierData>> AdversaryTierData { get; private set; }
    public Dictionary<string, List<AdversaryProgressionData>> AdversaryProgressionData { get; private set; }
    public Dictionary<string, AdversaryTraitData> AdversaryTraitData { get; private set; }
    public Dictionary<string, AdversaryTemplateData> AdversaryTemplateData { get; private set; }
    public Dictionary<string, AdversaryRankData> AdversaryRankData { get; private set; }
    public Dictionary<string, AdversaryBadgeData> AdversaryBadgeData { get; private set; }

    public Dictionary<string, List<AdversaryChatterData>> AdversaryChatterData { get; private set; }
    public Dictionary<string, LocalizedStringData> AdversaryStringData { get; private set; }

    /// <summary>
    /// A list, so eras keep the loader's order. Their strings sit in the keyed table next to it.
    /// </summary>
    public List<EraData> EraData { get; private set; }
    public Dictionary<string, LocalizedStringData> EraStringData { get; private set; }

    public Dictionary<string, MetaProgressionUnlockData> MetaProgressionUnlockData { get; private set; }
    public Dictionary<string, MetaPurchasedUnlockData> MetaPurchasedUnlockData { get; private set; }
    public Dictionary<string, LocalizedStringData> MetaUnlockStringData { get; private set; }

    public Dictionary<string, LocalizedStringData> UIStringData { get; private set; }

    public Dictionary<string, BaseDialogueData> BaseDialogueData { get; private set; }
    public Dictionary<string, DialogueTextData> DialogueTextData { get; private set; }
    public Dictionary<string, LocalizedStringData> DialogueStringData { get; private set; }

    public Dictionary<string, RebelBuildingData> RebelBuildingData { get; private set; }

    public Dictionary<string, AchievementData> AchievementData { get; private set; }

    public Dictionary<string, DifficultyData> DifficultyData { get; private set; }
    /// <summary>
    /// A list, so unlike DifficultyData it has no key lookup.
    /// </summary>
    public List<DifficultyTraitData> DifficultyTraitData { get; private set; }

    public List<UpdateNoteData> UpdateNoteData { get; private set; }
    public Dictionary<string, LocalizedStringData> UpdateNoteStringData { get; private set; }

    /// <summary>
    /// A single ColorPaletteData object rather than a table.
    /// </summary>
    public ColorPaletteData UnitColorPalettes { get; private set; }

    /// <summary>
    /// Player squads and units are also kept here as lists, next to the keyed PlayerSquadData and
    /// UnitData. LoadData takes both forms straight from the loader, so this class does not keep
    /// them in step.
    /// </summary>
    public List<SquadData> PlayerSquadList { get; private set; }
    public List<UnitData> PlayerUnitList { get; private set; }

    /// <summary>
    /// Parameterless form. On the first call only, it creates the instance and loads it from the
    /// resource asset named DataLoader. Later calls return the existing instance without reloading.
    /// </summary>
    public static GameData Initialize()
    {
      if (Instance == null)
      {
        Instance = new GameData();
        // Resources.Load returns null when no Loader asset has that name, and the Prepare call in
        // InitializeWithLoader would then throw a NullReferenceException.
        Instance.InitializeWithLoader(Resources.Load<Loader>("DataLoader"));
      }

      return Instance;
    }

    /// <summary>
    /// Explicit-loader form. It reuses any existing instance and always reloads it, replacing every
    /// table reference, so everyone reading Instance sees the new loader's data. Code that cached a
    /// table reference earlier keeps the old table.
    /// </summary>
    public static GameData Initialize(Loader newDataLoader)
    {
      if (Instance == null)
      {
        Instance = new GameData();
      }

      Instance.InitializeWithLoader(newDataLoader);

      return Instance;
    }

    /// <summary>
    /// The order matters: Prepare runs before any loader property is read, and the asset is
    /// unloaded only after LoadData has read them all.
    /// </summary>
    private void InitializeWithLoader(Loader dataLoader)
    {
      dataLoader.Prepare();
      LoadData(dataLoader);
      // Unloads through Unity's resource system. This happens to a loader passed in by the caller
      // too, not only to the one loaded by name.
      Resources.UnloadAsset(dataLoader);
    }

    /// <summary>
    /// Assigns each loader property to the GameData property of the same name. The assignments do
    /// not depend on each other, so their order has no effect. A new table needs a property above,
    /// a matching loader property and an assignment here, or it stays null.
    /// </summary>
    private void LoadData(Loader dataLoader)
    {
      // The two log lines bracket the assignments, so a start message with no finish message means
      // an exception was thrown partway through.
      Debug.Log("Started loading data...");

      GameRulesData = dataLoader.GameRulesData;
      GameUpdateData = dataLoader.GameUpdateData;

      UnitData = dataLoader.UnitData;
      UnitClassData = dataLoader.UnitClassData;
      UnitStringData = dataLoader.UnitStringData;

      PowerData = dataLoader.PowerData;
      PowerStringData = dataLoader.PowerStringData;
      PowerCategoryData = dataLoader.PowerCategoryData;

      ComboData = dataLoader.ComboData;
      VulnerabilityData = dataLoader.VulnerabilityData;

      EffectData = dataLoader.EffectData;
      EffectCategoryData = dataLoader.EffectCategoryData;
      EffectStringData = dataLoader.EffectStringData;

      TraitData = dataLoader.TraitData;
      TraitCategoryData = dataLoader.TraitCategoryData;
      TraitStringData = dataLoader.TraitStringData;

      SkillData = dataLoader.SkillData;
      SkillStringData = dataLoader.SkillStringData;

      EquipmentData = dataLoader.EquipmentData;
      EquipmentQualityData = dataLoader.EquipmentQualityData;
      EquipmentStringData = dataLoader.EquipmentStringData;
      EquipmentSlotData = dataLoader.EquipmentSlotData;

      UnitModifierData = dataLoader.UnitModifierData;
      PowerModifierData = dataLoader.PowerModifierData;
      ModifierStringData = dataLoader.ModifierStringData;

      ElementalTypeData = dataLoader.ElementalTypeData;
      ElementalStringData = dataLoader.ElementalStringData;

      EnergyTypeData = dataLoader.EnergyTypeData;
      EnergyEffectData = dataLoader.EnergyEffectData;

      ScaledEffectData = dataLoader.ScaledEffectData;

      UnitCombatActionData = dataLoader.UnitCombatActionData;

      ResourceTypeData = dataLoader.ResourceTypeData;

      TagGroupData = dataLoader.TagGroupData;

      TutorialData = dataLoader.TutorialData;
      TutorialStringData = dataLoader.TutorialStringData;

      MapData = dataLoader.MapData;
      MapDoorData = dataLoader.MapDoorData;
      MapTaskData = dataLoader.MapTaskData;
      MapSquadBehaviourData = dataLoader.MapSquadBehaviourData;
      MapAssemblyData = dataLoader.MapAssemblyData;
      MapStringData = dataLoader.MapStringData;

      EventStageData = dataLoader.EventStageData;
      EventOptionData = dataLoader.EventOptionData;
      EventStringData = dataLoader.EventStringData;

      PlanetSetData = dataLoader.PlanetSetData;
      PlanetData = dataLoader.PlanetData;

      MissionData = dataLoader.MissionData;
      MissionObjectiveData = dataLoader.MissionObjectiveData;
      MissionTriggerData = dataLoader.MissionTriggerData;
      MissionLogicData = dataLoader.MissionLogicData;
      MissionStringData = dataLoader.MissionStringData;

      QuestData = dataLoader.QuestData;
      QuestStepData = dataLoader.QuestStepData;

      TargetingLogicData = dataLoader.TargetingLogicData;

      MerchantData = dataLoader.MerchantData;

      PlayerSquadData = dataLoader.PlayerSquadData;
      EnemySquadData = dataLoader.EnemySquadData;
      EnemySquadTierData = dataLoader.EnemySquadTierData;
      SquadStringData = dataLoader.SquadStringData;
      SquadTraitData = dataLoader.SquadTraitData;

      SquadPerkData = dataLoader.SquadPerkData;
      SquadPerkStringData = dataLoader.SquadPerkStringData;

      HeroBadgeData = dataLoader.HeroBadgeData;
      HeroChatterData = dataLoader.HeroChatterData;
      HeroPerkData = dataLoader.HeroPerkData;
      HeroPerkStringData = dataLoader.HeroPerkStringData;

      CamaraderieCardData = dataLoader.CamaraderieCardData;
      CamaraderieCardTypeData = dataLoader.CamaraderieCardTypeData;
      CamaraderieCardReactionData = dataLoader.CamaraderieCardReactionData;
      CamaraderieManeuverData = dataLoader.CamaraderieManeuverData;
      CamaraderieManeuverConditionData = dataLoader.CamaraderieManeuverConditionData;
      CamaraderieUnlockData = dataLoader.CamaraderieUnlockData;
      CamaraderieStringData = dataLoader.CamaraderieStringData;

      RewardData = dataLoader.RewardData;
      RewardGenerationData = dataLoader.RewardGenerationData;

      AdversaryData = dataLoader.AdversaryData;

      AdversaryFirstNameData = dataLoader.AdversaryFirstNameData;
      AdversaryLastNameData = dataLoader.AdversaryLastNameData;

      AdversaryTierData = dataLoader.AdversaryTierData;
      AdversaryProgressionData = dataLoader.AdversaryProgressionData;
      AdversaryTraitData = dataLoader.AdversaryTraitData;
      AdversaryTemplateData = dataLoader.AdversaryTemplateData;
      AdversaryRankData = dataLoader.AdversaryRankData;
      AdversaryBadgeData = dataLoader.AdversaryBadgeData;

      AdversaryChatterData = dataLoader.AdversaryChatterData;
      AdversaryStringData = dataLoader.AdversaryStringData;

      EraData = dataLoader.EraData;
      EraStringData = dataLoader.EraStringData;

      MetaProgressionUnlockData = dataLoader.MetaProgressionUnlockData;
      MetaPurchasedUnlockData = dataLoader.MetaPurchasedUnlockData;
      MetaUnlockStringData = dataLoader.MetaUnlockStringData;
      UIStringData = dataLoader.UIStringData;

      BaseDialogueData = dataLoader.BaseDialogueData;
      DialogueTextData = dataLoader.DialogueTextData;
      DialogueStringData = dataLoader.DialogueStringData;

      RebelBuildingData = dataLoader.RebelBuildingData;

      AchievementData = dataLoader.AchievementData;

      DifficultyData = dataLoader.DifficultyData;
      DifficultyTraitData = dataLoader.DifficultyTraitData;

      UpdateNoteData = dataLoader.UpdateNoteData;
      UpdateNoteStringData = dataLoader.UpdateNoteStringData;

      // Unlike the keyed tables above, these three are a single object and two lists.
      // PlayerUnitList is assigned before PlayerSquadList, the reverse of their declaration order,
      // which changes nothing.
      UnitColorPalettes = dataLoader.UnitColorPalettes;

      PlayerUnitList = dataLoader.PlayerUnitList;
      PlayerSquadList = dataLoader.PlayerSquadList;

      Debug.Log("Finished loading data!");
    }
  }
}
