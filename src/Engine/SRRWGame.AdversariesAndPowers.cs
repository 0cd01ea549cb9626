/*
 * Resolves string IDs into game data records and shared runtime objects, and runs overlord
 * selection and map task flow on top of them. Most lookups check a gameData dictionary and return
 * null when the key is absent. Localized-string lookups return the ID itself when absent, and a
 * few getters index directly and expect the key to exist. Powers, vulnerabilities, effects,
 * traits, skills, elemental types, modifiers and resource types are built from their data on first
 * request and stored in per-kind caches, so later requests share one instance. Map tasks pass
 * through currentPerformingTask: PerformTask stores the task, and CheckCurrentPerformingTask moves
 * the player onto the linked map once no logical event or combat stands in the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine.Adversary;
using UnityEngine;
using UnityEngine.Assertions;
using Random = UnityEngine.Random;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGame : IGameContext
    {
        #region Adversary

        /// <summary>
        /// Returns null for an unknown ID instead of throwing; GenerateAdversary and
        /// GetOverlordAdversaryData both depend on that null to detect missing data.
        /// </summary>
        public AdversaryData GetAdversaryData(string id)
        {
            if (!gameData.AdversaryData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryData[id];
        }

        /// <summary>
        /// Names are grouped by type, and each call picks through RandomElement, so repeated calls
        /// for the same type can return different entries; an unknown type gives null.
        /// </summary>
        public AdversaryFirstNameData GetRandomAdversaryFirstName(string type)
        {
            if (!gameData.AdversaryFirstNameData.ContainsKey(type)) {
                return null;
            }

            return gameData.AdversaryFirstNameData[type].RandomElement();
        }

        public AdversaryLastNameData GetRandomAdversaryLastName(string type)
        {
            if (!gameData.AdversaryLastNameData.ContainsKey(type)) {
                return null;
            }

            return gameData.AdversaryLastNameData[type].RandomElement();
        }

        /// <summary>
        /// Callers receive the tier list held in gameData itself, not a copy.
        /// </summary>
        public List<AdversaryTierData> GetAdversaryTierData(string id)
        {
            if (!gameData.AdversaryTierData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryTierData[id];
        }

        /// <summary>
        /// Picks the progression entry whose stage is the highest one not above hierarchyStage.
        /// With stages [1, 3, 5]: stage 3 matches exactly, stage 4 returns the stage-3 entry, stage
        /// 7 returns the stage-5 entry, and stage 0 returns null. For stage 0 no error is logged,
        /// because the early return skips the log below.
        /// </summary>
        public AdversaryProgressionData GetAdversaryProgressionDataForHierarchyStage(string id, int hierarchyStage)
        {
            if (gameData.AdversaryProgressionData.ContainsKey(id)) {
                var progression = gameData.AdversaryProgressionData[id];

                // The scan assumes entries are ordered by ascending hierarchyStage; the first
                // entry above the requested stage ends the search.
                for (var i = 0; i < progression.Count; i++) {
                    if (hierarchyStage == progression[i].hierarchyStage) {
                        return progression[i];
                    }

                    // Stepping back one entry gives the nearest lower stage; when even the first
                    // entry is above the request there is nothing lower, so null is returned.
                    if (hierarchyStage < progression[i].hierarchyStage) {
                        return i > 0 ? progression[i - 1] : null;
                    }
                }

                // Reached when the requested stage is above every entry, so the last (highest)
                // stage applies.
                if (progression.Count > 0) {
                    return progression[progression.Count - 1];
                }
            }

            // Only an unknown ID or an empty progression list falls through to this log.
            Debug.LogErrorFormat("No progression data found for progression {0} at hierarchy stage {1}.", id, hierarchyStage);
            return null;
        }

        public AdversaryTraitData GetAdversaryTraitData(string id)
        {
            // A null or empty ID is rejected before the dictionary is touched.
            if (string.IsNullOrEmpty(id) || !gameData.AdversaryTraitData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryTraitData[id];
        }

        public AdversaryTemplateData GetAdversaryTemplateData(string id)
        {
            if (!gameData.AdversaryTemplateData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryTemplateData[id];
        }

        public AdversaryRankData GetAdversaryRankData(string id)
        {
            if (!gameData.AdversaryRankData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryRankData[id];
        }

        public AdversaryBadgeData GetAdversaryBadgeData(string id)
        {
            if (!gameData.AdversaryBadgeData.ContainsKey(id)) {
                return null;
            }

            return gameData.AdversaryBadgeData[id];
        }

        public List<AdversaryChatterData> GetAdversaryChatterData(string id)
        {
            // Missing IDs and empty chatter lists both come back as null, so callers only need one
            // null check before using the list.
            if (string.IsNullOrEmpty(id) || !gameData.AdversaryChatterData.ContainsKey(id)) {
                return null;
            }

            if (gameData.AdversaryChatterData[id].Count > 0) {
                return gameData.AdversaryChatterData[id];
            }

            return null;
        }

        public IAdversary GetAdversaryForMission(MissionData mission)
        {
            // Delegates to the selected planet of the current planet set; both must be set when
            // this is called.
            return CurrentPlanetSet.SelectedPlanet.GetAdversaryForMission(mission);
        }

        /// <summary>
        /// Three outcomes: an empty string for a null or empty ID, the raw ID when no localized
        /// entry exists, and otherwise the localized text.
        /// </summary>
        public string GetAdversaryString(string id)
        {
            if (string.IsNullOrEmpty(id)) {
                return string.Empty;
            }

            if (!gameData.AdversaryStringData.ContainsKey(id)) {
                return id;
            }

            return gameData.AdversaryStringData[id].GetLocalizedString();
        }

        /// <summary>
        /// Builds a new Adversary on every call with no caching; the revealed flag and the optional
        /// hero unit ID go straight to the constructor.
        /// </summary>
        public Adversary.Adversary GenerateAdversary(string id, bool beginsRevealed, string heroUnitID = null)
        {
            var adversaryData = GetAdversaryData(id);

            if (adversaryData == null)
            {
                Debug.LogErrorFormat("No adversary data found for {0}.", id);
                return null;
            }

            var adversary = new Adversary.Adversary(this, adversaryData, beginsRevealed, heroUnitID);

            return adversary;
        }

        /// <summary>
        /// The adversary supplies the squad for the tier. The squad is added to activeEnemySquads
        /// before OnEnemySquadAdded fires, so handlers already see it in the list. The adversary
        /// argument must not be null.
        /// </summary>
        public Squad GenerateAdversarySquad(Adversary.Adversary adversary, int tier)
        {
            var squad = adversary.GetSquadForTier(tier);
            
            activeEnemySquads.Add(squad);
            
            OnEnemySquadAdded(squad);
            
            return squad;
        }

        public IEnumerable<Adversary.Adversary> GetGeneratedAdversaries()
        {
            // Adversaries are found through the active enemy squads; squads without an adversary
            // are skipped. Because of the "as" cast, an adversary of another IAdversary type is
            // yielded as null.
            foreach (var squad in Game.ActiveEnemySquads) {
                if (squad.Adversary != null) {
                    yield return squad.Adversary as Adversary.Adversary;
                }
            }
        }

        /// <summary>
        /// Lazily walks the chain of planet sets through NextPlanetSet, starting at the current
        /// one. A set with a selected planet contributes only that planet's mission adversaries; a
        /// set with none contributes every planet's.
        /// </summary>
        public IEnumerable<Adversary.Adversary> GetAllMissionAdversaries()
        {
            var current = CurrentPlanetSet;
            
            while (current != null) {
                if (current.SelectedPlanet != null) {
                    foreach (var adv in current.SelectedPlanet.GetAllMissionAdversaries()) {
                        yield return adv;
                    }
                } else {
                    foreach (var planet in current.Planets) {
                        foreach (var adv in planet.GetAllMissionAdversaries()) {
                            yield return adv;
                        }
                    }
                }
                
                current = current.NextPlanetSet;
            }
        }

        #endregion

        #region Hero

        public HeroBadgeData GetHeroBadgeData(string id)
        {
            if (!gameData.HeroBadgeData.ContainsKey(id)) {
                return null;
            }

            return gameData.HeroBadgeData[id];
        }

        /// <summary>
        /// Like the adversary chatter lookup, an empty list is reported as null; unlike it, there
        /// is no null or empty ID check before the dictionary lookup.
        /// </summary>
        public List<HeroChatterData> GetHeroChatterData(string id)
        {
            if (!gameData.HeroChatterData.ContainsKey(id)) {
                return null;
            }

            if (gameData.HeroChatterData[id].Count > 0) {
                return gameData.HeroChatterData[id];
            }

            return null;
        }

        #endregion

        #region Overlord

        /// <summary>
        /// The ID is chosen once and kept until SetNextOverlord clears it, so a random pick stays
        /// stable across calls. While overlordIndex is inside the fixed sequence, that entry is
        /// used. With a three-entry sequence, indexes 0 to 2 take sequence entries and index 3
        /// onward draws from the top rank's candidates.
        /// </summary>
        public string GetOrGenerateOverlordID()
        {
            if (string.IsNullOrEmpty(overlordID)) {
                var index = overlordIndex;
                var arr = Rules.overlordAdversarySequence;
	            
                if (index < arr.Length) {
                    overlordID = arr[index];
                } else {
                    // The cast assumes the hierarchy's top rank is an AdversaryHierarchyRank.
                    var rank = AdversaryHierarchy.TopRank as AdversaryHierarchyRank;
                    overlordID = rank.AdversaryRankData.candidateAdversaries.RandomElement();
                }
            }

            return overlordID;
        }

        public AdversaryData GetOverlordAdversaryData()
        {
            // Calling this may choose and store the overlord ID as a side effect.
            return GetAdversaryData(GetOrGenerateOverlordID());
        }

        public bool IsUnitRestrictedByOverlord(UnitData unitData)
        {
            // The one-argument overloads resolve the current overlord each call; the two-argument
            // forms take the overlord data from the caller.
            return IsUnitRestrictedByOverlord(unitData, GetOverlordAdversaryData()); 
        }

        public bool IsUnitRestrictedByOverlord(UnitData unitData, AdversaryData overlordData)
        {
            return IsUnitClassRestrictedByOverlord(unitData.unitClass, overlordData);
        }
        
        public bool IsUnitClassRestrictedByOverlord(string unitClassID)
        {
            return IsUnitClassRestrictedByOverlord(unitClassID, GetOverlordAdversaryData()); 
        }
        
        /// <summary>
        /// A unit class is restricted only when the overlord names a restricted class and the
        /// resolved class data has exactly that ID. No restriction set, or an unknown class ID,
        /// gives false. overlordData must not be null.
        /// </summary>
        public bool IsUnitClassRestrictedByOverlord(string unitClassID, AdversaryData overlordData)
        {
            var restrictedClass = overlordData.overlordRestrictedUnitClass;
            
            if (string.IsNullOrEmpty(restrictedClass)) {
                return false;
            }
            
            var unitClassData = GetUnitClassData(unitClassID);
            
            return unitClassData != null && unitClassData.id == restrictedClass;
        }

        /// <summary>
        /// The index stops at the sequence length, which keeps GetOrGenerateOverlordID on the
        /// random branch from then on. Clearing overlordID makes the next lookup choose again. Both
        /// flags are raised for the new overlord.
        /// </summary>
        private void SetNextOverlord()
        {
            if (overlordIndex < Rules.overlordAdversarySequence.Length) {
                overlordIndex++;
            }
            
            overlordID = null;
            
            showOverlordBaseDialogue = true;
            startWithOverlordMission = true;
        }
        
        #endregion
        
        #region Game Success

        public string GetGameSuccessEventRebelBase()
        {
            // An overlordIndex of 0 or 1 uses the first rebel base event; from index 2 on, the
            // subsequent event is used.
            if (overlordIndex <= 1) {
                return Game.Rules.gameSuccessEventRebelBase;
            }
            
            return Game.Rules.gameSuccessEventRebelBaseSubsequent;
        }

        public bool ShouldStartRebelBaseInCanteen()
        {
            return shouldStartRebelBaseInCanteen;
        }
        
        #endregion
        
        #region Powers

        public bool HasPower(string powerID)
        {
            // True if the power is already cached or defined in data; null or empty IDs are false.
            if (string.IsNullOrEmpty(powerID)) {
                return false;
            }
	        
            return powers.ContainsKey(powerID) || gameData.PowerData.ContainsKey(powerID);
        }

        /// <summary>
        /// First request builds the Power from data and caches it; later requests return that same
        /// instance. The instance is stored before Load runs, so if Load asks for the same ID again
        /// it gets the cached object instead of a second one. Unknown IDs return null without
        /// caching anything.
        /// </summary>
        public Power GetPower(string powerID)
        {
            if (string.IsNullOrEmpty(powerID)) {
                return null;
            }
            
            if (!powers.ContainsKey(powerID)) {
                if (!gameData.PowerData.ContainsKey(powerID)) {
                    return null;
                }
		        
                var data = gameData.PowerData[powerID];
                var power = new Power(this, data);
		        
                powers[powerID] = power;
		        
                power.Load();
            }
	        
            return powers[powerID];
        }

        public string GetPowerString(string id)
        {
            // Falls back to the raw ID when no localized entry exists.
            if (!gameData.PowerStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.PowerStringData[id].GetLocalizedString();
            }
        }

        public bool HasPowerCategory(string powerCategoryID)
        {
            // Only checks data; power categories have no runtime cache.
            return !string.IsNullOrEmpty(powerCategoryID) && gameData.PowerCategoryData.ContainsKey(powerCategoryID);
        }

        public PowerCategoryData GetPowerCategory(string powerCategoryID)
        {
            if (string.IsNullOrEmpty(powerCategoryID) || !gameData.PowerCategoryData.ContainsKey(powerCategoryID)) {
                return null;
            }

            return gameData.PowerCategoryData[powerCategoryID];
        }

        public ComboData GetComboData(string comboID)
        {
            if (string.IsNullOrEmpty(comboID) || !gameData.ComboData.ContainsKey(comboID)) {
                return null;
            }

            return gameData.ComboData[comboID];
        }

        #endregion
        
        #region Vulnerabilities
        
        /// <summary>
        /// Same rule as powers: true if cached or present in vulnerability data.
        /// </summary>
        public bool HasVulnerability(string vulnerabilityID)
        {
            if (string.IsNullOrEmpty(vulnerabilityID)) {
                return false;
            }
	        
            return vulnerabilities.ContainsKey(vulnerabilityID) || gameData.VulnerabilityData.ContainsKey(vulnerabilityID);
        }

        /// <summary>
        /// Built, cached and then loaded on first use, with the same order and null results as
        /// GetPower.
        /// </summary>
        public Vulnerability GetVulnerability(string vulnerabilityID)
        {
            if (string.IsNullOrEmpty(vulnerabilityID)) {
                return null;
            }
            
            if (!vulnerabilities.ContainsKey(vulnerabilityID)) {
                if (!gameData.VulnerabilityData.ContainsKey(vulnerabilityID)) {
                    return null;
                }
		        
                var data = gameData.VulnerabilityData[vulnerabilityID];
                var vulnerability = new Vulnerability(this, data);
		        
                vulnerabilities[vulnerabilityID] = vulnerability;
		        
                vulnerability.Load();
            }
	        
            return vulnerabilities[vulnerabilityID];
        }

        #endregion

        #region Effects

        /// <summary>
        /// True if the effect is cached or defined in effect data; null or empty IDs are false.
        /// </summary>
        public bool HasEffect(string effectID)
        {
            if (string.IsNullOrEmpty(effectID)) {
                return false;
            }
	        
            return effects.ContainsKey(effectID) || gameData.EffectData.ContainsKey(effectID);
        }

        /// <summary>
        /// Same lazy build-cache-Load sequence as powers; unknown effect IDs return null.
        /// </summary>
        public Effect GetEffect(string effectID)
        {
            if (string.IsNullOrEmpty(effectID)) {
                return null;
            }
            
            if (!effects.ContainsKey(effectID)) {
                if (!gameData.EffectData.ContainsKey(effectID)) {
                    return null;
                }
		        
                var data = gameData.EffectData[effectID];
                var effect = new Effect(this, data);
		        
                effects[effectID] = effect;
		        
                effect.Load();
            }
	        
            return effects[effectID];
        }

        public EffectCategoryData GetEffectCategory(string effectCategoryID)
        {
            if (string.IsNullOrEmpty(effectCategoryID) || !gameData.EffectCategoryData.ContainsKey(effectCategoryID)) {
                return null;
            }

            return gameData.EffectCategoryData[effectCategoryID];
        }

        public string GetEffectString(string id)
        {
            // Falls back to the raw ID when no localized effect text exists.
            if (!gameData.EffectStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.EffectStringData[id].GetLocalizedString();
            }
        }

        /// <summary>
        /// No null check on the ID before the dictionary lookup.
        /// </summary>
        public ScaledEffectData GetScaledEffectData(string id)
        {
            if (!gameData.ScaledEffectData.ContainsKey(id)) {
                return null;
            }

            return gameData.ScaledEffectData[id];
        }

        #endregion
        
        #region Traits

        public bool HasTrait(string traitID)
        {
            if (string.IsNullOrEmpty(traitID)) {
                return false;
            }
	        
            return traits.ContainsKey(traitID) || gameData.TraitData.ContainsKey(traitID);
        }

        /// <summary>
        /// Same lazy caching as powers, except that an unknown trait ID is logged as an error
        /// before null is returned.
        /// </summary>
        public Trait GetTrait(string traitID)
        {
            if (string.IsNullOrEmpty(traitID)) {
                return null;
            }
            
            if (!traits.ContainsKey(traitID)) {
                if (!gameData.TraitData.ContainsKey(traitID)) {
                    Debug.LogErrorFormat("The trait {0} does not exist.", traitID);
                    
                    return null;
                }
		        
                var data = gameData.TraitData[traitID];
                var trait = new Trait(this, data);

                traits[traitID] = trait;

                trait.Load();
            }
	        
            return traits[traitID];
        }

        /// <summary>
        /// Each trait goes through GetTrait, so enumerating to the end fills the trait cache and
        /// runs Load for every trait not yet built.
        /// </summary>
        public IEnumerable<Trait> GetAllTraits()
        {
            foreach (var kv in gameData.TraitData) {
                yield return GetTrait(kv.Key);
            }
        }

        /// <summary>
        /// Checks data only; trait categories are not cached.
        /// </summary>
        public bool HasTraitCategoryData(string id)
        {
            if (string.IsNullOrEmpty(id)) {
                return false;
            }
            
            return gameData.TraitCategoryData.ContainsKey(id);
        }
        
        public TraitCategoryData GetTraitCategoryData(string id)
        {
            if (string.IsNullOrEmpty(id) || !gameData.TraitCategoryData.ContainsKey(id)) {
                return null;
            } else {
                return gameData.TraitCategoryData[id];
            }
        }

        public string GetTraitString(string id)
        {
            if (!gameData.TraitStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.TraitStringData[id].GetLocalizedString();
            }
        }
        
        /// <summary>
        /// The list is built once from the data's values and reused. Entries added to
        /// gameData.AdversaryTraitData later do not appear. Each call wraps the list in a new
        /// read-only view.
        /// </summary>
        public IReadOnlyList<AdversaryTraitData> GetAllAdversaryTraits()
        {
            if (adversaryTraitData == null) {
                adversaryTraitData = new List<AdversaryTraitData>(gameData.AdversaryTraitData.Values);
            }
            
            return adversaryTraitData.AsReadOnly();
        }

        #endregion

        #region Skills

        public bool HasSkill(string skillID)
        {
            if (string.IsNullOrEmpty(skillID)) {
                return false;
            }
	        
            return skills.ContainsKey(skillID) || gameData.SkillData.ContainsKey(skillID);
        }

        /// <summary>
        /// Same lazy build-cache-Load sequence as powers; unknown skill IDs return null.
        /// </summary>
        public Skill GetSkill(string skillID)
        {
            if (string.IsNullOrEmpty(skillID)) {
                return null;
            }
            
            if (!skills.ContainsKey(skillID)) {
                if (!gameData.SkillData.ContainsKey(skillID)) {
                    return null;
                }
		        
                var data = gameData.SkillData[skillID];
                var skill = new Skill(this, data);

                skills[skillID] = skill;

                skill.Load();
            }
	        
            return skills[skillID];
        }
        
        public string GetSkillString(string id)
        {
            if (!gameData.SkillStringData.ContainsKey(id)) {
                return id;
            }
            
            return gameData.SkillStringData[id].GetLocalizedString();
        }

        #endregion

        #region Equipment

        /// <summary>
        /// Rejects null or empty IDs; HasEquipmentData below does not.
        /// </summary>
        public bool HasEquipment(string equipmentID)
        {
            return !string.IsNullOrEmpty(equipmentID) && gameData.EquipmentData.ContainsKey(equipmentID);
        }

        public bool HasEquipmentData(string equipmentID)
        {
            return gameData.EquipmentData.ContainsKey(equipmentID);
        }

        /// <summary>
        /// An unknown ID gives null rather than an exception.
        /// </summary>
        public EquipmentData GetEquipmentData(string equipmentID)
        {
            if (!HasEquipmentData(equipmentID)) {
                return null;
            }

            return gameData.EquipmentData[equipmentID];
        }
        
        /// <summary>
        /// Generate a fresh Equipment with equipmentID.
        /// </summary>
        /// <param name="equipmentID">The ID of the equipment to create.</param>
        /// <returns></returns>
        public Equipment GenerateEquipment(string equipmentID)
        {
            // Unlike the cached lookups, every call creates a new Equipment instance, so callers
            // own what they get.
            if (!HasEquipment(equipmentID)) {
                return null;
            }

            var data = gameData.EquipmentData[equipmentID];
            var equipment = new Equipment(this, data);

            return equipment;
        }

        /// <summary>
        /// The encyclopedia is built once from the rules' fakeLabEquipment list and then reused;
        /// the same list object is returned on every call.
        /// </summary>
        public List<Equipment> GetEquipmentEncylopedia()
        {
            if (equipmentEncyclopedia == null) {
	            equipmentEncyclopedia = new List<Equipment>();

	            var arr = gameData.GameRulesData.fakeLabEquipment;
	            
	            for (var i = 0; i < arr.Length; i++) {
		            var equipment = GenerateEquipment(arr[i]);
		            
		            equipmentEncyclopedia.Add(equipment);
	            }
            }
            
            return equipmentEncyclopedia;
        }
        
        public EquipmentQualityData GetEquipmentQualityData(string id)
        {
            // No existence check: the ID must be present in equipment quality data.
            return gameData.EquipmentQualityData[id];
        }

        public string GetEquipmentString(string id)
        {
            if (!gameData.EquipmentStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.EquipmentStringData[id].GetLocalizedString();
            }
        }

        /// <summary>
        /// Checked in order: the equipment's required eras, then any recorded unlock state, then
        /// the data's startsUnlocked default. For example, an item allowed in the current era with
        /// no recorded state and startsUnlocked false is locked until unlockStates records true.
        /// The ID must be known, because the data is dereferenced without a null check.
        /// </summary>
        public bool IsEquipmentUnlocked(string equipmentID)
        {
            var data = GetEquipmentData(equipmentID);
            
            if (!IsRequiredEra(data.requiredEras)) {
                return false;
            }
            
            var states = unlockStates[UnlockType.Equipment];

            if (states.ContainsKey(equipmentID)) {
                return states[equipmentID];
            }
            
            return data.startsUnlocked;
        }
        
        /// <summary>
        /// Unlike GetEquipmentSlot, no null or empty check is done here.
        /// </summary>
        public bool HasEquipmentSlot(string equipmentSlotID)
        {
            return gameData.EquipmentSlotData.ContainsKey(equipmentSlotID);
        }
        
        public EquipmentSlotData GetEquipmentSlot(string equipmentSlotID)
        {
            if (string.IsNullOrEmpty(equipmentSlotID) || !gameData.EquipmentSlotData.ContainsKey(equipmentSlotID)) {
	            return null;
            }

            return gameData.EquipmentSlotData[equipmentSlotID];
        }
        #endregion

        #region Modifiers

        /// <summary>
        /// True if the modifier is cached or present in unit modifier data.
        /// </summary>
        public bool HasUnitModifier(string unitModifierID)
        {
            if (string.IsNullOrEmpty(unitModifierID)) {
                return false;
            }
	        
            return unitModifiers.ContainsKey(unitModifierID) || gameData.UnitModifierData.ContainsKey(unitModifierID);
        }

        /// <summary>
        /// Cached on first request like powers, but no Load call follows construction.
        /// </summary>
        public UnitModifier GetUnitModifier(string unitModifierID)
        {
            if (string.IsNullOrEmpty(unitModifierID)) {
                return null;
            }
            
            if (!unitModifiers.ContainsKey(unitModifierID)) {
                if (!gameData.UnitModifierData.ContainsKey(unitModifierID)) {
                    return null;
                }
		        
                var data = gameData.UnitModifierData[unitModifierID];
                var modifier = new UnitModifier(this, data);
		        
                unitModifiers[unitModifierID] = modifier;
            }
	        
            return unitModifiers[unitModifierID];
        }

        /// <summary>
        /// Instances are created directly here rather than through GetUnitModifier, but they go
        /// into the same cache, so both paths return the same objects afterwards.
        /// </summary>
        public IEnumerable<UnitModifier> GetAllUnitModifiers()
        {
            foreach (var kv in gameData.UnitModifierData) {
                if (!unitModifiers.ContainsKey(kv.Key)) {
                    unitModifiers[kv.Key] = new UnitModifier(this, kv.Value);
                }
                
                yield return unitModifiers[kv.Key];
            }
        }

        public bool HasPowerModifier(string powerModifierID)
        {
            if (string.IsNullOrEmpty(powerModifierID)) {
                return false;
            }
	        
            return powerModifiers.ContainsKey(powerModifierID) || gameData.PowerModifierData.ContainsKey(powerModifierID);
        }

        /// <summary>
        /// Lazily cached like unit modifiers, again without a Load call.
        /// </summary>
        public PowerModifier GetPowerModifier(string powerModifierID)
        {
            if (string.IsNullOrEmpty(powerModifierID)) {
                return null;
            }
            
            if (!powerModifiers.ContainsKey(powerModifierID)) {
                if (!gameData.PowerModifierData.ContainsKey(powerModifierID)) {
                    return null;
                }
		        
                var data = gameData.PowerModifierData[powerModifierID];
                var modifier = new PowerModifier(this, data);
		        
                powerModifiers[powerModifierID] = modifier;
            }
	        
            return powerModifiers[powerModifierID];
        }

        /// <summary>
        /// Fills the power modifier cache while enumerating, sharing instances with
        /// GetPowerModifier.
        /// </summary>
        public IEnumerable<PowerModifier> GetAllPowerModifiers()
        {
            foreach (var kv in gameData.PowerModifierData) {
                if (!powerModifiers.ContainsKey(kv.Key)) {
                    powerModifiers[kv.Key] = new PowerModifier(this, kv.Value);
                }
                
                yield return powerModifiers[kv.Key];
            }
        }

        public string GetModifierString(string id)
        {
            // Unknown modifier IDs come back unchanged.
            if (!gameData.ModifierStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.ModifierStringData[id].GetLocalizedString();
            }
        }

        #endregion
     
        #region Elemental
		
        public bool HasElementalType(string id)
        {
            // Null and empty IDs are rejected before either dictionary is checked.
            return !string.IsNullOrEmpty(id) && (elementalTypes.ContainsKey(id) || gameData.ElementalTypeData.ContainsKey(id));
        }
        
        /// <summary>
        /// Same lazy build-cache-Load sequence as powers, but there is no null or empty guard on
        /// the ID.
        /// </summary>
        public ElementalType GetElementalType(string id)
        {
            if (!elementalTypes.ContainsKey(id)) {
                if (!gameData.ElementalTypeData.ContainsKey(id)) {
                    return null;
                }
                
                var data = gameData.ElementalTypeData[id];
                
                var element = new ElementalType(this, data);
                
                elementalTypes[id] = element;
                
                element.Load();
            }
	        
            return elementalTypes[id];
        }
		
        public string GetElementalString(string id)
        {
            if (!gameData.ElementalStringData.ContainsKey(id)) {
                return id;
            }
			
            return gameData.ElementalStringData[id].GetLocalizedString();
        }

        /// <summary>
        /// Reads a flat array of alternating keys and values. The index starts at 1 and steps by 2,
        /// so pairs are (0,1), (2,3) and so on, and a trailing unpaired key is dropped. For
        /// ["fire","1.5","ice","x","wind"]: fire gets 1.5, ice gets 0 because "x" does not parse,
        /// and wind is skipped.
        /// </summary>
        public void ProcessElementalData(string[] data, Action<string, float> callback)
        {
            for (var i = 1; i < data.Length; i += 2) {
                var key = data[i - 1];
				
                // Parsing with the invariant culture reads "1.5" the same way whatever the system
                // locale's decimal separator is.
                if (float.TryParse(data[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) {
                    callback(key, f);
                } else {
                    callback(key, 0);
                }
            }
        }

        /// <summary>
        /// Same pairing rule as the numeric overload, but values are passed through as strings
        /// without parsing.
        /// </summary>
        public void ProcessElementalData(string[] data, Action<string, string> callback)
        {
            for (var i = 1; i < data.Length; i += 2) {
                var key = data[i - 1];
                var value = data[i];

                callback(key, value);
            }
        }
		
        #endregion
        
        #region Energy
        
        public EnergyTypeData GetEnergyTypeData(string id)
        {
            // Null, empty and unknown IDs all give null.
            if (string.IsNullOrEmpty(id) || !gameData.EnergyTypeData.ContainsKey(id)) {
                return null;
            }
            
            return gameData.EnergyTypeData[id];
        }
        
        public EnergyEffectData GetEnergyEffectData(string id)
        {
            if (string.IsNullOrEmpty(id) || !gameData.EnergyEffectData.ContainsKey(id)) {
                return null;
            }
            
            return gameData.EnergyEffectData[id];
        }

        #endregion

		#region Unit Combat Actions

        /// <summary>
        /// Whether a unit combat action with the given ID is defined in data.
        /// </summary>
		public bool HasUnitCombatAction(string id)
		{
            return !string.IsNullOrEmpty(id) && gameData.UnitCombatActionData.ContainsKey(id);
		}

        /// <summary>
        /// Fetch the data of a unit combat action with the given ID.
        /// </summary>
		public UnitCombatActionData GetUnitCombatAction(string id)
		{
		    if (!HasUnitCombatAction(id)) {
		        return null;
		    }

		    return gameData.UnitCombatActionData[id];
		}

		#endregion

        #region Resources

        /// <summary>
        /// There is no null or empty guard on the ID here.
        /// </summary>
        public bool HasResourceType(string resourceTypeID) {
            return resourceTypes.ContainsKey(resourceTypeID) || gameData.ResourceTypeData.ContainsKey(resourceTypeID);
        }

        /// <summary>
        /// Unlike the other lazy lookups, an unknown resource type throws a UnityException instead
        /// of returning null. Resource types are cached without a Load call.
        /// </summary>
        public ResourceType GetResourceType(string resourceTypeID) {
            if (!resourceTypes.ContainsKey(resourceTypeID)) {
                // Load the resource type data.
                if (!gameData.ResourceTypeData.ContainsKey(resourceTypeID)) {
                    throw new UnityException("Unknown resource type: " + resourceTypeID);
                }

                var data = gameData.ResourceTypeData[resourceTypeID];
                var resourceType = new ResourceType(data);
                resourceTypes[resourceTypeID] = resourceType;
            }

            return resourceTypes[resourceTypeID];
        }

        /// <summary>
        /// Enumerating every resource type fills the resource type cache through GetResourceType.
        /// </summary>
        public IEnumerable<ResourceType> GetAllResourceTypes() {
            foreach(var kv in gameData.ResourceTypeData) {
                yield return GetResourceType(kv.Key);
            }
        }

        #endregion

        #region Tutorial

		/// <summary>
		/// Null, empty and unknown IDs all give null.
		/// </summary>
		public TutorialData GetTutorialData(string id)
		{
		    if (string.IsNullOrEmpty(id)) {
		        return null;
		    }

		    if (!gameData.TutorialData.ContainsKey(id)) {
		        return null;
		    }

		    return gameData.TutorialData[id];
		}

        public string GetTutorialString(string id)
        {
            if (!gameData.TutorialStringData.ContainsKey(id)) {
                return id;
            }

            return gameData.TutorialStringData[id].GetLocalizedString();
        }

        #endregion

        #region Map

        /// <summary>
        /// Map, door and task getters index directly, so callers check the matching Has method
        /// first.
        /// </summary>
        public bool HasMap(string mapID)
        {
            return gameData.MapData.ContainsKey(mapID);
        }

        public MapData GetMapData(string mapID)
        {
            return gameData.MapData[mapID];
        }
        
        public bool HasMapDoor(string mapDoorID)
        {
            return gameData.MapDoorData.ContainsKey(mapDoorID);
        }

        public MapDoorData GetMapDoorData(string mapDoorID)
        {
            return gameData.MapDoorData[mapDoorID];
        }

        public bool HasMapTask(string mapTaskID)
        {
            return gameData.MapTaskData.ContainsKey(mapTaskID);
        }
        
        public MapTaskData GetMapTaskData(string mapTaskID)
        {
            return gameData.MapTaskData[mapTaskID];
        }

        public bool HasMapSquadBehaviour(string mapSquadBehaviourID)
        {
            return !string.IsNullOrEmpty(mapSquadBehaviourID) && gameData.MapSquadBehaviourData.ContainsKey(mapSquadBehaviourID);
        }

        public MapSquadBehaviourData GetMapSquadBehaviour(string mapSquadBehaviourID)
        {
            // An unknown behaviour ID falls back to the rules' fallback behaviour, so this never
            // returns null as long as that fallback entry exists.
            if (gameData.MapSquadBehaviourData.ContainsKey(mapSquadBehaviourID)) {
                return gameData.MapSquadBehaviourData[mapSquadBehaviourID];
            }
            
            return gameData.MapSquadBehaviourData[Rules.fallbackMapSquadBehaviour];
        }

        public MapAssemblyData GetMapAssemblyData(string id)
        {
            if (string.IsNullOrEmpty(id) || !gameData.MapAssemblyData.ContainsKey(id)) {
                return null;
            }

            return gameData.MapAssemblyData[id];
        }

        /// <summary>
        /// Check if this squad is allowed to travel through the door.
        /// </summary>
        public bool CanPlayerTravelThroughDoor(Map.MapDoor door,
                                               Map.MapArea destination,
                                               Map.MapDoor destinationDoor)
        {
            // Travel is allowed only when the player squad stands in the door's own area and the
            // destination belongs to the squad's current map; destinationDoor does not affect the
            // result.
            if (PlayerSquad.CurrentArea != door.MapArea) {
                return false;
            }

            if (!PlayerSquad.CurrentMap.Areas.Has(destination)) {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Step the squad through a door to another door.
        /// </summary>
        public void TravelThroughDoor(Map.MapDoor door,
                                      Map.MapArea destination,
                                      Map.MapDoor destinationDoor,
                                      Squad.DoorTravelType type = Squad.DoorTravelType.Normal)
        {
            // Travel is handed to the active mission's clock. This method does not call
            // CanPlayerTravelThroughDoor itself.
            ActiveMission.Clock.ProcessTravelThroughDoor(destination, door, destinationDoor, type);
        }
        
        public bool CanPlayerPerformTask(Map.MapTask task)
        {
            // Every task is currently performable.
            return true;
        }

        public void PerformTask(Map.MapTask task)
        {
            // The task is stored before the events fire so handlers and IsAwaitingMapLink see it.
            // If CheckCurrentPerformingTask cannot act yet, the task stays stored with its map
            // link still pending.
            currentPerformingTask = task;
            
            OnPlayerPerformingTask(task);
            OnPlayerPerformedTask(task);
            
            CheckCurrentPerformingTask();
        }
        
        public bool IsAwaitingMapLink()
        {
            return currentPerformingTask != null && currentPerformingTask.HasMapLink;
        }

        private void CheckCurrentPerformingTask()
        {
            // The map link is followed only when no logical event is running and no combat is
            // active; otherwise the task remains in currentPerformingTask.
            if (!EventDirector.HasLogicalEvent && !IsInCombat() && IsAwaitingMapLink()) {
                // The player is placed on the linked map first, so the pending tasks, mission
                // logic and event below apply to the new location.
                SpawnPlayerOntoMap(currentPerformingTask.MapLink, currentPerformingTask.MapLinkTask);
                
                foreach (var task in currentPerformingTask.MapLinkMapTasks) {
                    currentPerformingTask.MapLink.AddPendingTask(task, Game.PlayerSquad);
                }
                
                ActiveMission.ProcessMissionLogic(currentPerformingTask.MapLinkMissionLogic, PlayerSquad);
                
                var ev = GenerateEvent(currentPerformingTask.MapLinkEvent, EventStage.EventPriority.MapTask, leftSquad : PlayerSquad);

                if (ev != null) {
                    EventDirector.TriggerEvent(ev);
                }
                
                // The link's mission logic, tasks and event are cleared after use, so performing
                // the same task again does not replay them.
                if (currentPerformingTask.MapLinkMissionLogic != null) {
                    currentPerformingTask.MapLinkMissionLogic.Clear();
                }

                if (currentPerformingTask.MapLinkMapTasks != null) {
                    currentPerformingTask.MapLinkMapTasks.Clear();
                }

                currentPerformingTask.MapLinkEvent = null;
                // Clearing the current task ends the pending link, so IsAwaitingMapLink returns
                // false afterwards.
                currentPerformingTask = null;
            }
        }
        
        public void ResolveTask(Map.MapTask task)
        {
            // Blocks are lifted only when the task's blocking conditions are met; resolution below
            // runs either way.
            if (task.DoesSatisfyBlockingConditions()) {
                task.RemoveBlocks();
            }
            
            // Core and Area tasks resolve on their area, Door tasks on their door, and Layer tasks
            // on their parent task. Any other type skips dispatch but still reaches CleanUp.
            switch (task.MapTaskData.Type) {
                case Map.MapTask.TaskType.Core:
                case Map.MapTask.TaskType.Area:
                    task.MapArea.ResolveAreaTask(task);
                    break;
                case Map.MapTask.TaskType.Door:
                    task.MapDoor.ResolveDoorTask(task);
                    break;
                case Map.MapTask.TaskType.Layer:
                    task.MapParentTask.ResolveLayerTask(task);
                    break;
            }

            task.CleanUp();
        }

        public string GetMapString(string id)
        {
            if (!gameData.MapStringData.ContainsKey(id)) {
                return id;
            } else {
                return gameData.MapStringData[id].GetLocalizedString();
            }
        }

        public Map GetOrGenerateMap(string mapAssemblyID, string[] initialMissionLogic = null, QuestStepData questStepData = null)
        {
            // A map is built once per assembly ID. Later calls return the existing map and ignore
            // the mission logic and quest step arguments.
            if (!activeMaps.Has(mapAssemblyID)) {
                var data = GetMapAssemblyData(mapAssemblyID);
                var map = new Map(this, data, initialMissionLogic, questStepData);
                
                activeMaps.Add(map);
            }

            return activeMaps[mapAssemblyID];
        }

        #endregion

        #region Event

        public bool HasEvent(string eventID)
        {
            // Null, empty and unknown event IDs are all false; GetEventStageData indexes directly,
            // so check here first.
            return !string.IsNullOrEmpty(eventID) && gameData.EventStageData.ContainsKey(eventID);
        }

        public EventStageData GetEventStageData(string eventID)
        {
            return gameData.EventStageData[eventID];
        }

        public bool HasEventOptionData(string eventID)
        {
            return !string.IsNullOrEmpty(eventID) && gameData.EventOptionData.ContainsKey(eventID);
        }

        public bool HasEventOptionData(string eventID, string optionID)
        {
            // Checks the event first, then the option inside that event's nested option
            // dictionary, so an option ID under an unknown event is false rather than an
            // exception.
            return HasEventOptionData(eventID) && !string.IsNullOrEmpty(optionID) && gameData.EventOptionData[eventID].ContainsKey(optionID);
        }

        public EventOptionData GetEventOptionData(string eventID, string optionID)
        {
            return gameData.EventOptionData[eventID][optionID];
        }

        /// <summary>
        /// Returns the event's option dictionary held in gameData itself; the event ID must exist.
        /// </summary>
        public Dictionary<string, EventOptionData> GetAllEventOptionData(string eventID)
        {
            return gameData.EventOptionData[eventID];
        }

        #endregion
    }
}
