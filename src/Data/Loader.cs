/*
 * Holds the game's JSON data files as Unity TextAssets and turns them into typed lookups for the
 * rest of the game. Prepare copies each asset's text into a matching string field. Each data
 * property then reads one of those strings, wraps it so JsonUtility can parse a top-level array,
 * and builds a new dictionary, grouped dictionary, nested dictionary or list from the parsed
 * elements. Apart from the raw strings nothing is kept between calls, so each property access
 * parses its file again. Prepare has to run before any data property is read; UnitColorPalettes is
 * the one exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// Created as an asset from the editor's Create menu. Its inspector fields are filled with one
    /// TextAsset per data table and one palette asset. At runtime the instance is read through the
    /// properties further down, and Prepare must be called on it first.
    /// </summary>
    [CreateAssetMenu(fileName = "DataLoader", menuName = "DataLoader")]
    public class Loader : ScriptableObject
    {
        #region TEXT ASSETS

        /// <summary>
        /// Each field holds one JSON file whose top-level value is an array of elements. The Header
        /// and Space attributes only group the fields in the inspector. Every field must be
        /// assigned, because Prepare reads .text from all of them with no null check, and an empty
        /// slot throws there.
        /// </summary>
        [Header("Text Assets")]

        [SerializeField] TextAsset achievementData = default;
        [SerializeField] TextAsset adversaryBadgeData = default;
        /// <summary>
        /// Rows are grouped by their group value rather than keyed by id, so several rows may share
        /// an id-like value and all of them are kept.
        /// </summary>
        [SerializeField] TextAsset adversaryChatterData = default;
        [SerializeField] TextAsset adversaryData = default;
        /// <summary>
        /// First and last name rows are grouped by their type value, so each type maps to a list of
        /// candidates in file order.
        /// </summary>
        [SerializeField] TextAsset adversaryFirstNameData = default;
        [SerializeField] TextAsset adversaryLastNameData = default;
        /// <summary>
        /// Rows are grouped by id and each group is sorted by hierarchyStage, so one id is expected
        /// to appear on several rows, one per stage.
        /// </summary>
        [SerializeField] TextAsset adversaryProgressionData = default;
        [SerializeField] TextAsset adversaryRankData = default;
        [SerializeField] TextAsset adversaryStringData = default;
        [SerializeField] TextAsset adversaryTemplateData = default;
        /// <summary>
        /// Unlike most id-keyed tables, rows here are grouped by id, so repeated ids are all kept
        /// in file order instead of overwriting each other.
        /// </summary>
        [SerializeField] TextAsset adversaryTierData = default;
        [SerializeField] TextAsset adversaryTraitData = default;
        [Space(8)]

        [SerializeField] TextAsset baseDialogueData = default;
        [Space(8)]

        [SerializeField] TextAsset camaraderieCardData = default;
        [SerializeField] TextAsset camaraderieCardReactionData = default;
        [SerializeField] TextAsset camaraderieCardTypeData = default;
        [SerializeField] TextAsset camaraderieManeuverConditionData = default;
        [SerializeField] TextAsset camaraderieManeuverData = default;
        [SerializeField] TextAsset camaraderieStringData = default;
        /// <summary>
        /// Read as a plain list in file order with no key, so duplicate rows are all returned.
        /// </summary>
        [SerializeField] TextAsset camaraderieUnlockData = default;
        [SerializeField] TextAsset comboData = default;
        [Space(8)]

        [SerializeField] TextAsset dialogueStringData = default;
        [SerializeField] TextAsset dialogueTextData = default;
        [SerializeField] TextAsset difficultyData = default;
        /// <summary>
        /// Read as a plain list in file order, while the difficulty table next to it is keyed by
        /// id.
        /// </summary>
        [SerializeField] TextAsset difficultyTraitData = default;
        [Space(8)]

        [SerializeField] TextAsset effectCategoryData = default;
        [SerializeField] TextAsset effectData = default;
        [SerializeField] TextAsset effectStringData = default;
        [SerializeField] TextAsset elementalStringData = default;
        [SerializeField] TextAsset elementalTypeData = default;
        /// <summary>
        /// Parsed with the same SquadData element type as playerSquadData, but it goes into its own
        /// dictionary, so the same id may appear in both files.
        /// </summary>
        [SerializeField] TextAsset enemySquadData = default;
        [SerializeField] TextAsset enemySquadTierData = default;
        [SerializeField] TextAsset energyEffectData = default;
        [SerializeField] TextAsset energyTypeData = default;
        [SerializeField] TextAsset equipmentData = default;
        [SerializeField] TextAsset equipmentQualityData = default;
        [SerializeField] TextAsset equipmentSlotData = default;
        [SerializeField] TextAsset equipmentStringData = default;
        /// <summary>
        /// Read as a plain list, so file order is the order callers see.
        /// </summary>
        [SerializeField] TextAsset eraData = default;
        [SerializeField] TextAsset eraStringData = default;
        /// <summary>
        /// Rows are addressed by eventID and then optionID, so a pair of the two must be unique; a
        /// repeated pair keeps only the later row.
        /// </summary>
        [SerializeField] TextAsset eventOptionData = default;
        [SerializeField] TextAsset eventStageData = default;
        [SerializeField] TextAsset eventStringData = default;
        [Space(8)]

        [SerializeField] TextAsset gameRulesData = default;
        /// <summary>
        /// Read as a plain list in file order with no key.
        /// </summary>
        [SerializeField] TextAsset gameUpdateData = default;
        [Space(8)]

        [SerializeField] TextAsset heroBadgeData = default;
        /// <summary>
        /// Grouped by the group value; each group's lines stay in file order and are not sorted.
        /// </summary>
        [SerializeField] TextAsset heroChatterData = default;
        [SerializeField] TextAsset heroPerkData = default;
        [SerializeField] TextAsset heroPerkStringData = default;
        [Space(8)]

        [SerializeField] TextAsset mapAssemblyData = default;
        [SerializeField] TextAsset mapData = default;
        [SerializeField] TextAsset mapDoorData = default;
        [SerializeField] TextAsset mapSquadBehaviourData = default;
        [SerializeField] TextAsset mapStringData = default;
        [SerializeField] TextAsset mapTaskData = default;
        [SerializeField] TextAsset merchantData = default;
        [SerializeField] TextAsset metaProgressionUnlockData = default;
        [SerializeField] TextAsset metaPurchasedUnlockData = default;
        [SerializeField] TextAsset metaUnlockStringData = default;
        [SerializeField] TextAsset missionData = default;
        [SerializeField] TextAsset missionLogicData = default;
        [SerializeField] TextAsset missionObjectiveData = default;
        [SerializeField] TextAsset missionStringData = default;
        [SerializeField] TextAsset missionTriggerData = default;
        [SerializeField] TextAsset modifierStringData = default;
        [Space(8)]

        [SerializeField] TextAsset planetData = default;
        [SerializeField] TextAsset planetSetData = default;
        /// <summary>
        /// Feeds both PlayerSquadData and the sorted PlayerSquadList, so the sortingOrder and id
        /// values here decide the list order.
        /// </summary>
        [SerializeField] TextAsset playerSquadData = default;
        [SerializeField] TextAsset powerCategoryData = default;
        [SerializeField] TextAsset powerData = default;
        [SerializeField] TextAsset powerModifierData = default;
        [SerializeField] TextAsset powerStringData = default;
        [Space(8)]

        [SerializeField] TextAsset questData = default;
        /// <summary>
        /// Grouped by questID and sorted by step within each quest, so rows for one quest may be
        /// written in any order in the file.
        /// </summary>
        [SerializeField] TextAsset questStepData = default;
        [Space(8)]

        [SerializeField] TextAsset rebelBuildingData = default;
        [SerializeField] TextAsset resourceTypeData = default;
        [SerializeField] TextAsset rewardData = default;
        /// <summary>
        /// Grouped by the group value, each group a list in file order.
        /// </summary>
        [SerializeField] TextAsset rewardGenerationData = default;
        [Space(8)]

        [SerializeField] TextAsset scaledEffectData = default;
        [SerializeField] TextAsset skillData = default;
        [SerializeField] TextAsset skillStringData = default;
        [SerializeField] TextAsset squadPerkData = default;
        [SerializeField] TextAsset squadPerkStringData = default;
        [SerializeField] TextAsset squadStringData = default;
        [SerializeField] TextAsset squadTraitData = default;
        [Space(8)]

        [SerializeField] TextAsset tagGroupData = default;
        [SerializeField] TextAsset targetingLogicData = default;
        [SerializeField] TextAsset traitCategoryData = default;
        [SerializeField] TextAsset traitData = default;
        [SerializeField] TextAsset traitStringData = default;
        [SerializeField] TextAsset tutorialData = default;
        [SerializeField] TextAsset tutorialStringData = default;
        [Space(8)]

        [SerializeField] TextAsset uiStringData = default;
        [SerializeField] TextAsset unitClassData = default;
        [SerializeField] TextAsset unitCombatActionData = default;
        [SerializeField] TextAsset unitData = default;
        [SerializeField] TextAsset unitModifierData = default;
        [SerializeField] TextAsset unitStringData = default;
        /// <summary>
        /// Read as a plain list in file order; its localized text lives in updateNotesStringData,
        /// keyed by id.
        /// </summary>
        [SerializeField] TextAsset updateNotesData = default;
        [SerializeField] TextAsset updateNotesStringData = default;
        [Space(8)]

        [SerializeField] TextAsset vulnerabilityData = default;

        #endregion

        #region COLOUR PALETTES

        /// <summary>
        /// The palette asset is handed out as-is by UnitColorPalettes and is not touched by
        /// Prepare.
        /// </summary>
        [Header("Colour Palettes")]

        [SerializeField] ColorPaletteData unitColorPalettes = default;

        #endregion

        #region Text Caches

        /// <summary>
        /// Plain string copies of the TextAsset contents, filled only by Prepare. NonSerialized
        /// keeps Unity from saving them into the asset. They therefore start out null on a newly
        /// loaded instance and stay null until Prepare runs. Every data property reads from these
        /// strings, never from the TextAssets directly.
        /// </summary>
        [NonSerialized] string achievementDataText;
        [NonSerialized] string adversaryBadgeDataText;
        [NonSerialized] string adversaryChatterDataText;
        [NonSerialized] string adversaryDataText;
        [NonSerialized] string adversaryFirstNameDataText;
        [NonSerialized] string adversaryLastNameDataText;
        [NonSerialized] string adversaryProgressionDataText;
        [NonSerialized] string adversaryRankDataText;
        [NonSerialized] string adversaryStringDataText;
        [NonSerialized] string adversaryTemplateDataText;
        [NonSerialized] string adversaryTierDataText;
        [NonSerialized] string adversaryTraitDataText;

        [NonSerialized] string baseDialogueDataText;

        [NonSerialized] string camaraderieCardDataText;
        [NonSerialized] string camaraderieCardReactionDataText;
        [NonSerialized] string camaraderieCardTypeDataText;
        [NonSerialized] string camaraderieManeuverConditionDataText;
        [NonSerialized] string camaraderieManeuverDataText;
        [NonSerialized] string camaraderieStringDataText;
        [NonSerialized] string camaraderieUnlockDataText;
        [NonSerialized] string comboDataText;

        [NonSerialized] string dialogueStringDataText;
        [NonSerialized] string dialogueTextDataText;
        [NonSerialized] string difficultyDataText;
        [NonSerialized] string difficultyTraitDataText;

        [NonSerialized] string effectCategoryDataText;
        [NonSerialized] string effectDataText;
        [NonSerialized] string effectStringDataText;
        [NonSerialized] string elementalStringDataText;
        [NonSerialized] string elementalTypeDataText;
        [NonSerialized] string enemySquadDataText;
        [NonSerialized] string enemySquadTierDataText;
        [NonSerialized] string energyEffectDataText;
        [NonSerialized] string energyTypeDataText;
        [NonSerialized] string equipmentDataText;
        [NonSerialized] string equipmentQualityDataText;
        [NonSerialized] string equipmentSlotDataText;
        [NonSerialized] string equipmentStringDataText;
        [NonSerialized] string eraDataText;
        [NonSerialized] string eraStringDataText;
        [NonSerialized] string eventOptionDataText;
        [NonSerialized] string eventStageDataText;
        [NonSerialized] string eventStringDataText;

        [NonSerialized] string gameRulesDataText;
        [NonSerialized] string gameUpdateDataText;

        [NonSerialized] string heroBadgeDataText;
        [NonSerialized] string heroChatterDataText;
        [NonSerialized] string heroPerkDataText;
        [NonSerialized] string heroPerkStringDataText;

        [NonSerialized] string mapAssemblyDataText;
        [NonSerialized] string mapDataText;
        [NonSerialized] string mapDoorDataText;
        [NonSerialized] string mapSquadBehaviourDataText;
        [NonSerialized] string mapStringDataText;
        [NonSerialized] string mapTaskDataText;
        [NonSerialized] string merchantDataText;
        [NonSerialized] string metaProgressionUnlockDataText;
        [NonSerialized] string metaPurchasedUnlockDataText;
        [NonSerialized] string metaUnlockStringDataText;
        [NonSerialized] string missionDataText;
        [NonSerialized] string missionLogicDataText;
        [NonSerialized] string missionObjectiveDataText;
        [NonSerialized] string missionStringDataText;
        [NonSerialized] string missionTriggerDataText;
        [NonSerialized] string modifierStringDataText;
        [NonSerialized] string planetDataText;
        [NonSerialized] string planetSetDataText;
        [NonSerialized] string playerSquadDataText;
        [NonSerialized] string powerCategoryDataText;
        [NonSerialized] string powerDataText;
        [NonSerialized] string powerModifierDataText;
        [NonSerialized] string powerStringDataText;
        [NonSerialized] string questDataText;
        [NonSerialized] string questStepDataText;

        [NonSerialized] string rebelBuildingDataText;
        [NonSerialized] string resourceTypeDataText;
        [NonSerialized] string rewardDataText;
        [NonSerialized] string rewardGenerationDataText;
        [NonSerialized] string scaledEffectDataText;
        [NonSerialized] string skillDataText;
        [NonSerialized] string skillStringDataText;
        [NonSerialized] string squadPerkDataText;
        [NonSerialized] string squadPerkStringDataText;
        [NonSerialized] string squadStringDataText;
        [NonSerialized] string squadTraitDataText;

        [NonSerialized] string tagGroupDataText;
        [NonSerialized] string targetingLogicDataText;
        [NonSerialized] string traitCategoryDataText;
        [NonSerialized] string traitDataText;
        [NonSerialized] string traitStringDataText;
        [NonSerialized] string tutorialDataText;
        [NonSerialized] string tutorialStringDataText;

        [NonSerialized] string uiStringDataText;
        [NonSerialized] string unitClassDataText;
        [NonSerialized] string unitCombatActionDataText;
        [NonSerialized] string unitDataText;
        [NonSerialized] string unitModifierDataText;
        [NonSerialized] string unitStringDataText;
        [NonSerialized] string updateNotesDataText;
        [NonSerialized] string updateNotesStringDataText;

        [NonSerialized] string vulnerabilityDataText;

        #endregion

        #region Preparation

        /// <summary>
        /// Copies the text of every TextAsset field into its string field, one assignment per
        /// table, in no required order. Call it before reading any data property. The properties
        /// read only the string fields, and a null string concatenates as empty inside
        /// LoadJsonData's wrapper, which leaves no array to parse. Calling it again overwrites each
        /// string with the asset's current text. An unassigned TextAsset throws at its own line, so
        /// every string after that line stays unset.
        /// </summary>
        public void Prepare()
        {
            achievementDataText = achievementData.text;
            adversaryBadgeDataText = adversaryBadgeData.text;
            adversaryChatterDataText = adversaryChatterData.text;
            adversaryDataText = adversaryData.text;
            adversaryFirstNameDataText = adversaryFirstNameData.text;
            adversaryLastNameDataText = adversaryLastNameData.text;
            adversaryProgressionDataText = adversaryProgressionData.text;
            adversaryRankDataText = adversaryRankData.text;
            adversaryStringDataText = adversaryStringData.text;
            adversaryTemplateDataText = adversaryTemplateData.text;
            adversaryTierDataText = adversaryTierData.text;
            adversaryTraitDataText = adversaryTraitData.text;

            baseDialogueDataText = baseDialogueData.text;

            camaraderieCardDataText = camaraderieCardData.text;
            camaraderieCardReactionDataText = camaraderieCardReactionData.text;
            camaraderieCardTypeDataText = camaraderieCardTypeData.text;
            camaraderieManeuverConditionDataText = camaraderieManeuverConditionData.text;
            camaraderieManeuverDataText = camaraderieManeuverData.text;
            camaraderieStringDataText = camaraderieStringData.text;
            camaraderieUnlockDataText = camaraderieUnlockData.text;
            comboDataText = comboData.text;

            dialogueStringDataText = dialogueStringData.text;
            dialogueTextDataText = dialogueTextData.text;
            difficultyDataText = difficultyData.text;
            difficultyTraitDataText = difficultyTraitData.text;

            effectCategoryDataText = effectCategoryData.text;
            effectDataText = effectData.text;
            effectStringDataText = effectStringData.text;
            elementalStringDataText = elementalStringData.text;
            elementalTypeDataText = elementalTypeData.text;
            enemySquadDataText = enemySquadData.text;
            enemySquadTierDataText = enemySquadTierData.text;
            energyEffectDataText = energyEffectData.text;
            energyTypeDataText = energyTypeData.text;
            equipmentDataText = equipmentData.text;
            equipmentQualityDataText = equipmentQualityData.text;
            equipmentSlotDataText = equipmentSlotData.text;
            equipmentStringDataText = equipmentStringData.text;
            eraDataText = eraData.text;
            eraStringDataText = eraStringData.text;
            eventOptionDataText = eventOptionData.text;
            eventStageDataText = eventStageData.text;
            eventStringDataText = eventStringData.text;

            gameRulesDataText = gameRulesData.text;
            gameUpdateDataText = gameUpdateData.text;

            heroBadgeDataText = heroBadgeData.text;
            heroChatterDataText = heroChatterData.text;
            heroPerkDataText = heroPerkData.text;
            heroPerkStringDataText = heroPerkStringData.text;

            mapAssemblyDataText = mapAssemblyData.text;
            mapDataText = mapData.text;
            mapDoorDataText = mapDoorData.text;
            mapSquadBehaviourDataText = mapSquadBehaviourData.text;
            mapStringDataText = mapStringData.text;
            mapTaskDataText = mapTaskData.text;
            merchantDataText = merchantData.text;
            metaProgressionUnlockDataText = metaProgressionUnlockData.text;
            metaPurchasedUnlockDataText = metaPurchasedUnlockData.text;
            metaUnlockStringDataText = metaUnlockStringData.text;
            missionDataText = missionData.text;
            missionLogicDataText = missionLogicData.text;
            missionObjectiveDataText = missionObjectiveData.text;
            missionStringDataText = missionStringData.text;
            missionTriggerDataText = missionTriggerData.text;
            modifierStringDataText = modifierStringData.text;
            planetDataText = planetData.text;
            planetSetDataText = planetSetData.text;
            playerSquadDataText = playerSquadData.text;
            powerCategoryDataText = powerCategoryData.text;
            powerDataText = powerData.text;
            powerModifierDataText = powerModifierData.text;
            powerStringDataText = powerStringData.text;
            questDataText = questData.text;
            questStepDataText = questStepData.text;

            rebelBuildingDataText = rebelBuildingData.text;
            resourceTypeDataText = resourceTypeData.text;
            rewardDataText = rewardData.text;
            rewardGenerationDataText = rewardGenerationData.text;
            scaledEffectDataText = scaledEffectData.text;
            skillDataText = skillData.text;
            skillStringDataText = skillStringData.text;
            squadPerkDataText = squadPerkData.text;
            squadPerkStringDataText = squadPerkStringData.text;
            squadStringDataText = squadStringData.text;
            squadTraitDataText = squadTraitData.text;

            tagGroupDataText = tagGroupData.text;
            targetingLogicDataText = targetingLogicData.text;
            traitCategoryDataText = traitCategoryData.text;
            traitDataText = traitData.text;
            traitStringDataText = traitStringData.text;
            tutorialDataText = tutorialData.text;
            tutorialStringDataText = tutorialStringData.text;

            uiStringDataText = uiStringData.text;
            unitClassDataText = unitClassData.text;
            unitCombatActionDataText = unitCombatActionData.text;
            unitDataText = unitData.text;
            unitModifierDataText = unitModifierData.text;
            unitStringDataText = unitStringData.text;
            updateNotesDataText = updateNotesData.text;
            updateNotesStringDataText = updateNotesStringData.text;

            vulnerabilityDataText = vulnerabilityData.text;
        }

        #endregion

        #region Squads

        /// <summary>
        /// Player squads sorted by sortingOrder, with ties broken by comparing ids. Example: squads
        /// (id "b", order 1), (id "a", order 1), (id "c", order 0) come out as c, a, b.
        /// </summary>
        public List<SquadData> PlayerSquadList
        {
            get
            {
                // Copies the values of a freshly parsed dictionary into a new list, so sorting it
                // changes no state shared with other callers.
                List<SquadData> list = new List<SquadData>(PlayerSquadData.Values);
                list.Sort((x, y) => {
                    // Ids are compared only when sortingOrder is equal. The string comparison uses
                    // the default CompareTo, which is culture-sensitive.
                    if (x.sortingOrder != y.sortingOrder)
                        return x.sortingOrder.CompareTo(y.sortingOrder);
                    else
                        return x.id.CompareTo(y.id);
                });
                return list;
            }
        }
        /// <summary>
        /// Units whose isPlayerUnit flag is set. No sort is applied, so the order follows the
        /// dictionary's enumeration and not any field of the units.
        /// </summary>
        public List<UnitData> PlayerUnitList
        {
            get
            {
                List<UnitData> list = new List<UnitData>();
                // The UnitData property is evaluated once for the loop, so the file is parsed once
                // per access of this property.
                foreach (KeyValuePair<string, UnitData> pair in UnitData)
                {
                    if (pair.Value.isPlayerUnit)
                        list.Add(pair.Value);
                }

                return list;
            }
        }

        #endregion
        #region LOAD DATA (non-cacheable)

        /// <summary>
        /// Returns the first element of the rules file rather than a collection. A file holding an
        /// empty array throws an index-out-of-range exception here. Each access parses the file
        /// again and gives a new object.
        /// </summary>
        public GameRulesData GameRulesData
        {
            get => LoadJsonData<GameRulesData>(gameRulesDataText)[0];
        }

        #endregion
        #region LOAD DATA

        /// <summary>
        /// Like the other list properties, this parses the file on every access and returns the
        /// elements in file order.
        /// </summary>
        public List<GameUpdateData> GameUpdateData
        {
            get => GetCachedDataList<GameUpdateData>(gameUpdateDataText);
        }

        /// <summary>
        /// Each dictionary property below calls GetCachedData on its string field. That call parses
        /// the whole file and keys each element by its id, and it returns a new dictionary with new
        /// element objects on every access. Callers that look up many entries should keep the
        /// result in a local rather than reading the property inside a loop. Changes made to a
        /// returned dictionary are not seen by later reads.
        /// </summary>
        public Dictionary<string, UnitData> UnitData
        {
            get => GetCachedData<UnitData>(unitDataText);
        }
        public Dictionary<string, UnitClassData> UnitClassData
        {
            get => GetCachedData<UnitClassData>(unitClassDataText);
        }
        /// <summary>
        /// Many separate files share the LocalizedStringData element type. Each one is parsed into
        /// its own dictionary, so an id used in two string files does not clash between them.
        /// </summary>
        public Dictionary<string, LocalizedStringData> UnitStringData
        {
            get => GetCachedData<LocalizedStringData>(unitStringDataText);
        }

        public Dictionary<string, PowerData> PowerData
        {
            get => GetCachedData<PowerData>(powerDataText);
        }
        public Dictionary<string, LocalizedStringData> PowerStringData
        {
            get => GetCachedData<LocalizedStringData>(powerStringDataText);
        }
        public Dictionary<string, PowerCategoryData> PowerCategoryData
        {
            get => GetCachedData<PowerCategoryData>(powerCategoryDataText);
        }

        public Dictionary<string, ComboData> ComboData
        {
            get => GetCachedData<ComboData>(comboDataText);
        }

        public Dictionary<string, VulnerabilityData> VulnerabilityData
        {
            get => GetCachedData<VulnerabilityData>(vulnerabilityDataText);
        }

        public Dictionary<string, EffectData> EffectData
        {
            get => GetCachedData<EffectData>(effectDataText);
        }
        public Dictionary<string, EffectCategoryData> EffectCategoryData
        {
            get => GetCachedData<EffectCategoryData>(effectCategoryDataText);
        }
        public Dictionary<string, LocalizedStringData> EffectStringData
        {
            get => GetCachedData<LocalizedStringData>(effectStringDataText);
        }

        public Dictionary<string, TraitData> TraitData
        {
            get => GetCachedData<TraitData>(traitDataText);
        }
        public Dictionary<string, TraitCategoryData> TraitCategoryData
        {
            get => GetCachedData<TraitCategoryData>(traitCategoryDataText);
        }
        public Dictionary<string, LocalizedStringData> TraitStringData
        {
            get => GetCachedData<LocalizedStringData>(traitStringDataText);
        }

        public Dictionary<string, SkillData> SkillData
        {
            get => GetCachedData<SkillData>(skillDataText);
        }
        public Dictionary<string, LocalizedStringData> SkillStringData
        {
            get => GetCachedData<LocalizedStringData>(skillStringDataText);
        }

        public Dictionary<string, EquipmentData> EquipmentData
        {
            get => GetCachedData<EquipmentData>(equipmentDataText);
        }
        public Dictionary<string, EquipmentQualityData> EquipmentQualityData
        {
            get => GetCachedData<EquipmentQualityData>(equipmentQualityDataText);
        }
        public Dictionary<string, LocalizedStringData> EquipmentStringData
        {
            get => GetCachedData<LocalizedStringData>(equipmentStringDataText);
        }
        public Dictionary<string, EquipmentSlotData> EquipmentSlotData
        {
            get => GetCachedData<EquipmentSlotData>(equipmentSlotDataText);
        }

        public Dictionary<string, UnitModifierData> UnitModifierData
        {
            get => GetCachedData<UnitModifierData>(unitModifierDataText);
        }
        public Dictionary<string, PowerModifierData> PowerModifierData
        {
            get => GetCachedData<PowerModifierData>(powerModifierDataText);
        }
        public Dictionary<string, LocalizedStringData> ModifierStringData
        {
            get => GetCachedData<LocalizedStringData>(modifierStringDataText);
        }

        public Dictionary<string, ElementalTypeData> ElementalTypeData
        {
            get => GetCachedData<ElementalTypeData>(elementalTypeDataText);
        }
        public Dictionary<string, LocalizedStringData> ElementalStringData
        {
            get => GetCachedData<LocalizedStringData>(elementalStringDataText);
        }

        public Dictionary<string, EnergyTypeData> EnergyTypeData
        {
            get => GetCachedData<EnergyTypeData>(energyTypeDataText);
        }
        public Dictionary<string, EnergyEffectData> EnergyEffectData
        {
            get => GetCachedData<EnergyEffectData>(energyEffectDataText);
        }

        public Dictionary<string, ScaledEffectData> ScaledEffectData
        {
            get => GetCachedData<ScaledEffectData>(scaledEffectDataText);
        }

        public Dictionary<string, UnitCombatActionData> UnitCombatActionData
        {
            get => GetCachedData<UnitCombatActionData>(unitCombatActionDataText);
        }

        public Dictionary<string, ResourceTypeData> ResourceTypeData
        {
            get => GetCachedData<ResourceTypeData>(resourceTypeDataText);
        }

        public Dictionary<string, TagGroupData> TagGroupData
        {
            get => GetCachedData<TagGroupData>(tagGroupDataText);
        }

        public Dictionary<string, TutorialData> TutorialData
        {
            get => GetCachedData<TutorialData>(tutorialDataText);
        }
        public Dictionary<string, LocalizedStringData> TutorialStringData
        {
            get => GetCachedData<LocalizedStringData>(tutorialStringDataText);
        }

        public Dictionary<string, MapData> MapData
        {
            get => GetCachedData<MapData>(mapDataText);
        }
        public Dictionary<string, MapDoorData> MapDoorData
        {
            get => GetCachedData<MapDoorData>(mapDoorDataText);
        }
        public Dictionary<string, MapTaskData> MapTaskData
        {
            get => GetCachedData<MapTaskData>(mapTaskDataText);
        }
        public Dictionary<string, MapSquadBehaviourData> MapSquadBehaviourData
        {
            get => GetCachedData<MapSquadBehaviourData>(mapSquadBehaviourDataText);
        }
        public Dictionary<string, MapAssemblyData> MapAssemblyData
        {
            get => GetCachedData<MapAssemblyData>(mapAssemblyDataText);
        }
        public Dictionary<string, LocalizedStringData> MapStringData
        {
            get => GetCachedData<LocalizedStringData>(mapStringDataText);
        }

        public Dictionary<string, EventStageData> EventStageData
        {
            get => GetCachedData<EventStageData>(eventStageDataText);
        }
        public Dictionary<string, Dictionary<string, EventOptionData>> EventOptionData
        {
            // Passing two key functions picks the nested overload. The result is a dictionary of
            // eventID to a dictionary of optionID to option. Example: rows (e1, o1), (e1, o2) and
            // (e2, o1) give e1 → {o1, o2} and e2 → {o1}.
            get => GetCachedData<EventOptionData>(eventOptionDataText, (d) => d.eventID, (d) => d.optionID);
        }
        public Dictionary<string, LocalizedStringData> EventStringData
        {
            get => GetCachedData<LocalizedStringData>(eventStringDataText);
        }

        public Dictionary<string, PlanetSetData> PlanetSetData
        {
            get => GetCachedData<PlanetSetData>(planetSetDataText);
        }
        public Dictionary<string, PlanetData> PlanetData
        {
            get => GetCachedData<PlanetData>(planetDataText);
        }

        public Dictionary<string, MissionData> MissionData
        {
            get => GetCachedData<MissionData>(missionDataText);
        }
        public Dictionary<string, MissionObjectiveData> MissionObjectiveData
        {
            get => GetCachedData<MissionObjectiveData>(missionObjectiveDataText);
        }
        public Dictionary<string, MissionTriggerData> MissionTriggerData
        {
            get => GetCachedData<MissionTriggerData>(missionTriggerDataText);
        }
        public Dictionary<string, MissionLogicData> MissionLogicData
        {
            get => GetCachedData<MissionLogicData>(missionLogicDataText);
        }
        public Dictionary<string, LocalizedStringData> MissionStringData
        {
            get => GetCachedData<LocalizedStringData>(missionStringDataText);
        }

        public Dictionary<string, QuestData> QuestData
        {
            get => GetCachedData<QuestData>(questDataText);
        }
        public Dictionary<string, List<QuestStepData>> QuestStepData
        {
            // A key function plus a comparison picks the grouping overload with sorting. Example:
            // rows (q1, step 2), (q1, step 1) and (q2, step 1) give q1 → [step 1, step 2] and q2 →
            // [step 1].
            get => GetCachedData<QuestStepData>(questStepDataText, (d) => d.questID, (x, y) => x.step.CompareTo(y.step));
        }

        public Dictionary<string, TargetingLogicData> TargetingLogicData
        {
            get => GetCachedData<TargetingLogicData>(targetingLogicDataText);
        }

        public Dictionary<string, MerchantData> MerchantData
        {
            get => GetCachedData<MerchantData>(merchantDataText);
        }

        /// <summary>
        /// Player and enemy squads parse to the same SquadData type but come from different files,
        /// so each has its own id space.
        /// </summary>
        public Dictionary<string, SquadData> PlayerSquadData
        {
            get => GetCachedData<SquadData>(playerSquadDataText);
        }
        public Dictionary<string, SquadData> EnemySquadData
        {
            get => GetCachedData<SquadData>(enemySquadDataText);
        }
        public Dictionary<string, EnemySquadTierData> EnemySquadTierData
        {
            get => GetCachedData<EnemySquadTierData>(enemySquadTierDataText);
        }
        public Dictionary<string, LocalizedStringData> SquadStringData
        {
            get => GetCachedData<LocalizedStringData>(squadStringDataText);
        }
        public Dictionary<string, SquadTraitData> SquadTraitData
        {
            get => GetCachedData<SquadTraitData>(squadTraitDataText);
        }
        public Dictionary<string, SquadPerkData> SquadPerkData
        {
            get => GetCachedData<SquadPerkData>(squadPerkDataText);
        }
        public Dictionary<string, LocalizedStringData> SquadPerkStringData
        {
            get => GetCachedData<LocalizedStringData>(squadPerkStringDataText);
        }

        public Dictionary<string, HeroBadgeData> HeroBadgeData
        {
            get => GetCachedData<HeroBadgeData>(heroBadgeDataText);
        }
        public Dictionary<string, List<HeroChatterData>> HeroChatterData
        {
            // A single key function picks the grouping overload with no comparison, so each group
            // keeps file order.
            get => GetCachedData<HeroChatterData>(heroChatterDataText, (d) => d.group);
        }
        public Dictionary<string, HeroPerkData> HeroPerkData
        {
            get => GetCachedData<HeroPerkData>(heroPerkDataText);
        }
        public Dictionary<string, LocalizedStringData> HeroPerkStringData
        {
            get => GetCachedData<LocalizedStringData>(heroPerkStringDataText);
        }

        public Dictionary<string, CamaraderieCardData> CamaraderieCardData
        {
            get => GetCachedData<CamaraderieCardData>(camaraderieCardDataText);
        }
        public Dictionary<string, CamaraderieCardTypeData> CamaraderieCardTypeData
        {
            get => GetCachedData<CamaraderieCardTypeData>(camaraderieCardTypeDataText);
        }
        public Dictionary<string, CamaraderieCardReactionData> CamaraderieCardReactionData
        {
            get => GetCachedData<CamaraderieCardReactionData>(camaraderieCardReactionDataText);
        }
        public Dictionary<string, CamaraderieManeuverData> CamaraderieManeuverData
        {
            get => GetCachedData<CamaraderieManeuverData>(camaraderieManeuverDataText);
        }
        public Dictionary<string, CamaraderieManeuverConditionData> CamaraderieManeuverConditionData
        {
            get => GetCachedData<CamaraderieManeuverConditionData>(camaraderieManeuverConditionDataText);
        }
        public List<CamaraderieUnlockData> CamaraderieUnlockData
        {
            // A plain list, not keyed, so duplicate rows survive and order matches the file.
            get => GetCachedDataList<CamaraderieUnlockData>(camaraderieUnlockDataText);
        }
        public Dictionary<string, LocalizedStringData> CamaraderieStringData
        {
            get => GetCachedData<LocalizedStringData>(camaraderieStringDataText);
        }

        public Dictionary<string, RewardData> RewardData
        {
            get => GetCachedData<RewardData>(rewardDataText);
        }
        public Dictionary<string, List<RewardGenerationData>> RewardGenerationData
        {
            // Grouped by the group value. Each list is in file order because no comparison is
            // passed.
            get => GetCachedData<RewardGenerationData>(rewardGenerationDataText, (d) => d.group);
        }

        public Dictionary<string, AdversaryData> AdversaryData
        {
            get => GetCachedData<AdversaryData>(adversaryDataText);
        }
        public Dictionary<string, List<AdversaryFirstNameData>> AdversaryFirstNameData
        {
            get => GetCachedData<AdversaryFirstNameData>(adversaryFirstNameDataText, (d) => d.type);
        }
        public Dictionary<string, List<AdversaryLastNameData>> AdversaryLastNameData
        {
            get => GetCachedData<AdversaryLastNameData>(adversaryLastNameDataText, (d) => d.type);
        }
        public Dictionary<string, List<AdversaryTierData>> AdversaryTierData
        {
            // Grouped by id, so tiers that share an id end up together in one list in file order
            // rather than the last one winning.
            get => GetCachedData<AdversaryTierData>(adversaryTierDataText, (d) => d.id);
        }
        public Dictionary<string, List<AdversaryProgressionData>> AdversaryProgressionData
        {
            // Sorted within each id by hierarchyStage. Rows with equal stages may come out in
            // either order, since List.Sort is not stable.
            get => GetCachedData<AdversaryProgressionData>(adversaryProgressionDataText, (d) => d.id, (x, y) => x.hierarchyStage.CompareTo(y.hierarchyStage));
        }
        public Dictionary<string, AdversaryTraitData> AdversaryTraitData
        {
            get => GetCachedData<AdversaryTraitData>(adversaryTraitDataText);
        }
        public Dictionary<string, AdversaryTemplateData> AdversaryTemplateData
        {
            get => GetCachedData<AdversaryTemplateData>(adversaryTemplateDataText);
        }
        public Dictionary<string, AdversaryRankData> AdversaryRankData
        {
            get => GetCachedData<AdversaryRankData>(adversaryRankDataText);
        }
        public Dictionary<string, AdversaryBadgeData> AdversaryBadgeData
        {
            get => GetCachedData<AdversaryBadgeData>(adversaryBadgeDataText);
        }
        public Dictionary<string, List<AdversaryChatterData>> AdversaryChatterData
        {
            get => GetCachedData<AdversaryChatterData>(adversaryChatterDataText, (d) => d.group);
        }
        public Dictionary<string, LocalizedStringData> AdversaryStringData
        {
            get => GetCachedData<LocalizedStringData>(adversaryStringDataText);
        }

        public List<EraData> EraData
        {
            // A plain list in file order. Any order the caller relies on has to come from the file
            // itself.
            get => GetCachedDataList<EraData>(eraDataText);
        }
        public Dictionary<string, LocalizedStringData> EraStringData
        {
            get => GetCachedData<LocalizedStringData>(eraStringDataText);
        }

        public Dictionary<string, MetaProgressionUnlockData> MetaProgressionUnlockData
        {
            get => GetCachedData<MetaProgressionUnlockData>(metaProgressionUnlockDataText);
        }
        public Dictionary<string, MetaPurchasedUnlockData> MetaPurchasedUnlockData
        {
            get => GetCachedData<MetaPurchasedUnlockData>(metaPurchasedUnlockDataText);
        }
        public Dictionary<string, LocalizedStringData> MetaUnlockStringData
        {
            get => GetCachedData<LocalizedStringData>(metaUnlockStringDataText);
        }

        public Dictionary<string, LocalizedStringData> UIStringData
        {
            get => GetCachedData<LocalizedStringData>(uiStringDataText);
        }

        public Dictionary<string, BaseDialogueData> BaseDialogueData
        {
            get => GetCachedData<BaseDialogueData>(baseDialogueDataText);
        }
        public Dictionary<string, DialogueTextData> DialogueTextData
        {
            get => GetCachedData<DialogueTextData>(dialogueTextDataText);
        }
        public Dictionary<string, LocalizedStringData> DialogueStringData
        {
            get => GetCachedData<LocalizedStringData>(dialogueStringDataText);
        }

        public Dictionary<string, RebelBuildingData> RebelBuildingData
        {
            get => GetCachedData<RebelBuildingData>(rebelBuildingDataText);
        }

        public Dictionary<string, AchievementData> AchievementData
        {
            get => GetCachedData<AchievementData>(achievementDataText);
        }

        public Dictionary<string, DifficultyData> DifficultyData
        {
            get => GetCachedData<DifficultyData>(difficultyDataText);
        }
        public List<DifficultyTraitData> DifficultyTraitData
        {
            // A plain list. Unlike DifficultyData, rows are not keyed, so duplicates are all kept.
            get => GetCachedDataList<DifficultyTraitData>(difficultyTraitDataText);
        }

        public List<UpdateNoteData> UpdateNoteData
        {
            // Built from updateNotesDataText. Its string table is read separately through
            // UpdateNoteStringData.
            get => GetCachedDataList<UpdateNoteData>(updateNotesDataText);
        }
        public Dictionary<string, LocalizedStringData> UpdateNoteStringData
        {
            get => GetCachedData<LocalizedStringData>(updateNotesStringDataText);
        }

        /// <summary>
        /// Returns the serialized palette reference directly, with no parsing. This is the only
        /// accessor that works before Prepare.
        /// </summary>
        public ColorPaletteData UnitColorPalettes => unitColorPalettes;


        #endregion
        #region TOOLS

        /// <summary>
        /// Parses the text and keys each element by its id. Elements are visited in file order and
        /// written with the indexer, not Add, so a repeated id does not throw and the later element
        /// replaces the earlier one. Example: rows (id "x", A) and (id "x", B) leave only B under
        /// "x". An array of zero elements gives an empty dictionary.
        /// </summary>
        Dictionary<string, T> GetCachedData<T>(string textData) where T : GameElementData
        {
            Dictionary<string, T> cache = new Dictionary<string, T>();
            T[] data = LoadJsonData<T>(textData);

            for (int i = 0, max = data.Length; i < max; ++i)
            {
                cache[data[i].id] = data[i];
            }
            return cache;
        }

        /// <summary>
        /// Builds a two-level lookup. The first function picks the outer key and the second the
        /// inner key. An inner dictionary is created the first time its outer key appears.
        /// </summary>
        Dictionary<string, Dictionary<string, T>> GetCachedData<T>(string textData, Func<T, string> firstID, Func<T, string> secondID) where T : GameElementData
        {
            Dictionary<string, Dictionary<string, T>> cache = new Dictionary<string, Dictionary<string, T>>();
            T[] data = LoadJsonData<T>(textData);

            for (int i = 0, max = data.Length; i < max; ++i)
            {
                string first = firstID(data[i]);
                // The check is needed because indexing a missing outer key would throw before the
                // inner write.
                if (!cache.ContainsKey(first))
                {
                    cache[first] = new Dictionary<string, T>();
                }

                string second = secondID(data[i]);
                // A repeated pair of outer and inner keys overwrites the earlier element, as in
                // the single-key overload.
                cache[first][second] = data[i];
            }
            return cache;
        }

        /// <summary>
        /// Returns the parsed elements in file order as a new list. This overload has no
        /// GameElementData constraint, so T need not carry an id.
        /// </summary>
        List<T> GetCachedDataList<T>(string textData)
        {
            List<T> cache = new List<T>();
            T[] data = LoadJsonData<T>(textData);

            for (int i = 0, max = data.Length; i < max; ++i)
            {
                cache.Add(data[i]);
            }
            return cache;
        }

        /// <summary>
        /// Groups elements by the key that the given function returns and keeps every element, so
        /// no row is lost to a repeated key. Lists are filled in file order. When a comparison is
        /// given, each list is then sorted on its own. This overload has no GameElementData
        /// constraint either.
        /// </summary>
        Dictionary<string, List<T>> GetCachedData<T>(string textData, Func<T, string> predicate, Comparison<T> comparer = null)
        {
            Dictionary<string, List<T>> cache = new Dictionary<string, List<T>>();
            T[] data = LoadJsonData<T>(textData);

            for (int i = 0, max = data.Length; i < max; ++i)
            {
                string key = predicate(data[i]);
                // A group's list is created the first time its key is seen; later elements with
                // that key are appended to it.
                if (!cache.ContainsKey(key))
                {
                    cache[key] = new List<T>();
                }
                cache[key].Add(data[i]);
            }

            // Sorting happens only after every element is placed, so each group is sorted exactly
            // once.
            if (comparer != null)
            {
                foreach (var list in cache)
                {
                    // List.Sort is not stable, so elements the comparison treats as equal may not
                    // keep their file order.
                    list.Value.Sort(comparer);
                }
            }
            return cache;
        }

        /// <summary>
        /// JsonUtility cannot parse a top-level JSON array, so the file text is embedded as the
        /// value of an "array" field and parsed as an ArrayData wrapper. Example: the text
        /// [{"id":"a"},{"id":"b"}] becomes { "array": [{"id":"a"},{"id":"b"}] } and yields a
        /// two-element array.
        /// </summary>
        T[] LoadJsonData<T>(string dataFile)
        {
            // The file must hold exactly one JSON array. Any other top-level value breaks the
            // wrapper object the parser expects.
            ArrayData<T> arrayData = JsonUtility.FromJson<ArrayData<T>>("{ \"array\": " + dataFile + " }");
            return arrayData.array;
        }


        /// <summary>
        /// Wrapper type used only by LoadJsonData. Its field name has to match the "array" key
        /// written into the wrapper text.
        /// </summary>
        class ArrayData<T>
        {
            public T[] array = new T[] { };
        }

        #endregion
    }
}
