/*
 * Defines the typed save collections and the unit-related save records that SRRWGameSave uses to
 * turn runtime game elements into serializable data and back. Each Saved...Collection subclass
 * binds one runtime element type to its save-record type by giving the base Initialize two
 * factories: one builds a fresh runtime element from the save's context, the other builds an empty
 * save record bound to the save. The unit records store references as strings. Links to other
 * saved elements go through the owning save's collections (units, squads, combos, adversaries,
 * camaraderieCards), while static game data such as effects, powers, traits and hero perks is
 * stored by ID and looked up through save.context.Game on load. UnitSave also owns nested
 * sub-saves, and its Initialize passes the save down to them.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {
	public partial class SRRWGameSave {
		#region Saved GameElementCollections
		public partial class SavedMerchantCollection :
			SavedGameElementCollection<Merchant, MerchantSave> {
			/// <summary>
			/// Both lambdas capture the save variable, so save.context is read each time a factory
			/// runs, not when Initialize is called. Unlike the other collections here, this class
			/// declares no constructor, so Initialize has to be called on it directly.
			/// </summary>
			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Merchant(save.context),
					() => new MerchantSave(save));
			}
		}

		[Serializable]
		public class SavedMissionCollection :
			SavedGameElementCollection<Mission, MissionSave> {
			/// <summary>
			/// The constructor calls Initialize at once, so the factories are set as soon as the
			/// collection exists. Initialize stays public so it can be run again with a save later.
			/// </summary>
			public SavedMissionCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Mission(save.context),
					() => new MissionSave(save));
			}
		}

		[Serializable]
		public class SavedPlanetSetCollection :
			SavedGameElementCollection<PlanetSet, PlanetSetSave> {
			public SavedPlanetSetCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new PlanetSet(save.context),
					() => new PlanetSetSave(save));
			}
		}

		[Serializable]
		public class SavedPlanetCollection :
			SavedGameElementCollection<Planet, PlanetSave> {
			public SavedPlanetCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Planet(save.context),
					() => new PlanetSave(save));
			}
		}

		[Serializable]
		public class SavedMissionObjectiveCollection :
			SavedGameElementCollection<MissionObjective, MissionObjectiveSave> {
			public SavedMissionObjectiveCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new MissionObjective(save.context),
					() => new MissionObjectiveSave(save));
			}
		}

		[Serializable]
		public class SavedMissionTriggerCollection :
			SavedGameElementCollection<MissionTrigger, MissionTriggerSave> {
			public SavedMissionTriggerCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new MissionTrigger(save.context),
					() => new MissionTriggerSave(save));
			}
		}

		[Serializable]
		public class SavedMissionLogicCollection :
			SavedGameElementCollection<MissionLogic, MissionLogicSave> {
			public SavedMissionLogicCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new MissionLogic(save.context),
					() => new MissionLogicSave(save));
			}
		}

		[Serializable]
		public class SavedQuestCollection :
			SavedGameElementCollection<Quest, QuestSave> {
			public SavedQuestCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Quest(save.context),
					() => new QuestSave(save));
			}
		}

		[Serializable]
		public class SavedCombatCollection :
			SavedGameElementCollection<Combat, CombatSave> {
			public SavedCombatCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Combat(save.context),
					() => new CombatSave(save));
			}
		}

		[Serializable]
		public class SavedSquadTraitCollection :
			SavedGameElementCollection<SquadTrait, SquadTraitSave> {
			public SavedSquadTraitCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new SquadTrait(save.context),
					() => new SquadTraitSave(save));
			}
		}


		/// <summary>
		/// The pattern is the same as for the other collections; only the runtime types come from
		/// the nested Camaraderie namespace.
		/// </summary>
		[Serializable]
		public class SavedCamaraderieGameCollection :
			SavedGameElementCollection<Camaraderie.CamaraderieGame, CamaraderieGameSave> {
			public SavedCamaraderieGameCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Camaraderie.CamaraderieGame(save.context),
					() => new CamaraderieGameSave(save));
			}
		}

		[Serializable]
		public class SavedCamaraderieCardCollection :
			SavedGameElementCollection<Camaraderie.CamaraderieCard, CamaraderieCardSave> {
			public SavedCamaraderieCardCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Camaraderie.CamaraderieCard(save.context),
					() => new CamaraderieCardSave(save));
			}
		}

		[Serializable]
		public class SavedCamaraderieUnlockCollection :
			SavedGameElementCollection<Camaraderie.CamaraderieUnlock, CamaraderieUnlockSave> {
			public SavedCamaraderieUnlockCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Camaraderie.CamaraderieUnlock(save.context),
					() => new CamaraderieUnlockSave(save));
			}
		}

		[Serializable]
		public class SavedAdversaryCollection :
			SavedGameElementCollection<Adversary.Adversary, AdversarySave> {
			public SavedAdversaryCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new Adversary.Adversary(save.context),
					() => new AdversarySave(save));
			}
		}

		[Serializable]
		public class SavedDialogueTextCollection :
			SavedGameElementCollection<DialogueText, DialogueTextSave> {
			public SavedDialogueTextCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new DialogueText(save.context),
					() => new DialogueTextSave(save));
			}
		}

		#endregion

		/// <summary>
		/// This collection sits outside the region but follows the same two-factory pattern as the
		/// collections above.
		/// </summary>
		[Serializable]
		public class SavedGameResultsCollection :
			SavedGameElementCollection<GameResults, GameResultsSave> {
			public SavedGameResultsCollection(SRRWGameSave save) {
				Initialize(save);
			}

			public void Initialize(SRRWGameSave save) {
				base.Initialize(save, () => new GameResults(save.context),
					() => new GameResultsSave(save));
			}
		}

		/// <summary>
		/// Links one unit to one effect. The unit is kept as the key returned by save.units.Save,
		/// and the effect as its ID, which is resolved through the game on load.
		/// </summary>
		[Serializable]
		public class UnitEffectSave : GameElementSave {
			[SerializeField]
			string unit;
			[SerializeField]
			string effect;

			public UnitEffectSave(SRRWGameSave save) : base(save) {

			}

			/// <summary>
			/// Resolves the key through save.units, the same collection SaveUnit used to produce
			/// it.
			/// </summary>
			public Unit LoadUnit() {
				return save.units.Load(unit);
			}

			public Effect LoadEffect() {
				return save.context.Game.GetEffect(effect);
			}

			public void SaveUnit(Unit unit) {
				this.unit = save.units.Save(unit);
			}

			/// <summary>
			/// effect.ID is read without a null check, so passing null throws
			/// NullReferenceException.
			/// </summary>
			public void SaveEffect(Effect effect) {
				this.effect = effect.ID;
			}
		}

		/// <summary>
		/// Holds three links. The unit and the combo are keys into the save's units and combos
		/// collections, while the power is a game-data ID resolved by GetPower.
		/// </summary>
		[Serializable]
		public class UnitPowerSave : GameElementSave {
			[SerializeField]
			string unit;
			[SerializeField]
			string power;
			[SerializeField]
			string combo;

			public UnitPowerSave(SRRWGameSave save) : base(save) {

			}

			public Unit LoadUnit() {
				return save.units.Load(unit);
			}

			public Power LoadPower() {
				return save.context.Game.GetPower(power);
			}

			/// <summary>
			/// Resolves the key through save.combos, the same collection SaveCombo used to write
			/// it.
			/// </summary>
			public Combo LoadCombo() {
				return save.combos.Load(combo);
			}

			public void SaveUnit(Unit unit) {
				this.unit = save.units.Save(unit);
			}

			public void SavePower(Power power) {
				this.power = power.ID;
			}

			public void SaveCombo(Combo combo) {
				this.combo = save.combos.Save(combo);
			}
		}

		/// <summary>
		/// Save record for a single unit. Scalar state is copied as is, element references are
		/// stored as keys into the save's collections, and game data is stored as IDs.
		/// </summary>
		[Serializable]
		public class UnitSave : GameElementSave {
			/// <summary>
			/// This is a bare ID. Whether it is resolved as adversary data or as unit data depends
			/// on the adversary field, as shown in LoadUnitData.
			/// </summary>
			[SerializeField]
			string unitData;
			[SerializeField]
			string squad;
			[SerializeField]
			string adversaryTemplateData;
			[SerializeField]
			string adversary;
			[SerializeField]
			string firstName;
			[SerializeField]
			string lastName;
			[SerializeField]
			int currentHealth;
			[SerializeField]
			int currentArmor;
			[SerializeField]
			int currentShield;
			[SerializeField]
			float currentEnergy;
			[SerializeField]
			float mostHealthPercentLost;
			/// <summary>
			/// Each entry is a nested save record that the Initialize override rebinds to the save.
			/// </summary>
			[SerializeField]
			List<ResourceCollectionSave> pendingCombatResourceRewardAmounts;
			[SerializeField]
			List<int> pendingCombatResourceRewardThresholds;
			[SerializeField]
			int currentLevel;
			[SerializeField]
			bool inCombat;
			[SerializeField]
			List<string> effects;
			[SerializeField]
			List<string> traits;
			[SerializeField]
			List<string> heroPerks;
			[SerializeField]
			EquipmentInventorySave inventory;
			[SerializeField]
			List<string> camaraderieCards;
			[SerializeField]
			List<string> unlockedCombos;
			[SerializeField]
			string alternativeMapAnimation;

			/// <summary>
			/// Only the inventory and the reward-amount list are allocated here. The other list
			/// fields stay unset until their Save method assigns them or deserialization fills
			/// them.
			/// </summary>
			public UnitSave(SRRWGameSave save) : base(save) {
				// allocate sub-saves
				inventory = new EquipmentInventorySave(save);
				pendingCombatResourceRewardAmounts = new List<ResourceCollectionSave>();
			}

			/// <summary>
			/// Runs base.Initialize first, then passes the save to the inventory and to every
			/// pending reward record, so that nested records resolve against the same save.
			/// </summary>
			public override void Initialize(SRRWGameSave save) {
				base.Initialize(save);
				inventory.Initialize(save);
				foreach (ResourceCollectionSave pending in
					pendingCombatResourceRewardAmounts) {
					pending.Initialize(save);
				}
			}

			public Squad LoadSquad() {
				return save.squads.Load(squad);
			}

			public AdversaryTemplateData LoadAdversaryTemplateData() {
				// A null or empty key returns null. This matches SaveAdversaryTemplateData, which
				// stores null when it is given null.
				if (string.IsNullOrEmpty(adversaryTemplateData)) {
					return null;
				} else {
					return save.context.Game.GetAdversaryTemplateData(adversaryTemplateData);
				}
			}

			public Adversary.Adversary LoadAdversary() {
				return save.adversaries.Load(adversary);
			}

			public string LoadFirstName() {
				return firstName;
			}

			public string LoadLastName() {
				return lastName;
			}

			public int LoadCurrentHealth() {
				return currentHealth;
			}

			public int LoadCurrentArmor() {
				return currentArmor;
			}

			public int LoadCurrentShield() {
				return currentShield;
			}

			public float LoadCurrentEnergy() {
				return currentEnergy;
			}

			public float LoadMostHealthPercentLost() {
				return mostHealthPercentLost;
			}

			/// <summary>
			/// Returns a copy, so edits made by the caller do not reach the stored list. If the
			/// field is null, the List constructor throws ArgumentNullException.
			/// </summary>
			public List<int> LoadPendingCombatResourceRewardThresholds() {
				return new List<int>(pendingCombatResourceRewardThresholds);
			}

			public int LoadCurrentLevel() {
				return currentLevel;
			}

			public bool LoadInCombat() {
				return inCombat;
			}

			/// <summary>
			/// Effects and traits go through the inherited Load helper with the save's unitEffects
			/// and unitTraits collections, which are the same collections SaveEffects and
			/// SaveTraits pass to Save.
			/// </summary>
			public GameElementCollection<UnitEffect> LoadEffects() {
				return Load<UnitEffect, UnitEffectSave>(effects, save.unitEffects);
			}

			public GameElementCollection<UnitTrait> LoadTraits() {
				return Load<UnitTrait, UnitTraitSave>(traits, save.unitTraits);
			}

			/// <summary>
			/// The size is passed straight to the inventory sub-save; it is not stored in this
			/// record.
			/// </summary>
			public EquipmentInventory LoadInventory(int size) {
				return inventory.Load(size);
			}

			public GameElementCollection<Camaraderie.CamaraderieCard> LoadCamaraderieCards() {
				return save.camaraderieCards.Load(camaraderieCards);
			}

			public GameElementCollection<Combo> LoadUnlockedCombos() {
				return save.combos.Load(unlockedCombos);
			}

			public string LoadAlternativeMapAnimation() {
				return alternativeMapAnimation;
			}

			/// <summary>
			/// Which lookup is used depends on the adversary link. If the adversary key resolves to
			/// a non-null Adversary, unitData is looked up with GetAdversaryData; otherwise it is
			/// looked up with GetUnitData. For example, a record saved with SaveAdversary(null)
			/// takes the GetUnitData branch, provided save.adversaries.Load returns null for that
			/// stored key.
			/// </summary>
			public UnitData LoadUnitData() {
				if (LoadAdversary() != null) {
					return save.context.Game.GetAdversaryData(unitData);
				} else {
					return save.context.Game.GetUnitData(unitData);
				}
			}

			/// <summary>
			/// Loads each stored record in order and returns its ReadOnly view, so the list has
			/// exactly one entry per saved amount.
			/// </summary>
			public List<ResourceCollection.ReadOnlyCollection> LoadPendingCombatResourceRewardAmounts() {
				List<ResourceCollection.ReadOnlyCollection> retValue =
					new List<ResourceCollection.ReadOnlyCollection>();
				foreach (ResourceCollectionSave _s in pendingCombatResourceRewardAmounts) {
					retValue.Add(_s.Load().ReadOnly);
				}
				return retValue;
			}

			/// <summary>
			/// Resolves each stored ID in turn through GetHeroPerkData, keeping the saved order. A
			/// null heroPerks list makes the foreach throw NullReferenceException.
			/// </summary>
			public List<HeroPerkData> LoadHeroPerks() {
				List<HeroPerkData> retValue =
					new List<HeroPerkData>();
				foreach (string _id in heroPerks) {
					retValue.Add(save.context.Game.GetHeroPerkData(_id));
				}
				return retValue;
			}

			/// <summary>
			/// Only the id is kept. A null argument throws NullReferenceException.
			/// </summary>
			public void SaveUnitData(UnitData unitData) {
				this.unitData = unitData.id;
			}

			public void SaveSquad(Squad squad) {
				this.squad = save.squads.Save(squad);
			}

			/// <summary>
			/// A null template is stored as null, which LoadAdversaryTemplateData maps back to
			/// null.
			/// </summary>
			public void SaveAdversaryTemplateData(AdversaryTemplateData adversaryTemplateData) {
				this.adversaryTemplateData =
					adversaryTemplateData != null ? adversaryTemplateData.id : null;
			}

			public void SaveAdversary(Adversary.Adversary adversary) {
				this.adversary = save.adversaries.Save(adversary);
			}

			public void SaveFirstName(string firstName) {
				this.firstName = firstName;
			}

			public void SaveLastName(string lastName) {
				this.lastName = lastName;
			}

			public void SaveCurrentHealth(int currentHealth) {
				this.currentHealth = currentHealth;
			}

			public void SaveCurrentArmor(int currentArmor) {
				this.currentArmor = currentArmor;
			}

			public void SaveCurrentShield(int currentShield) {
				this.currentShield = currentShield;
			}

			public void SaveCurrentEnergy(float currentEnergy) {
				this.currentEnergy = currentEnergy;
			}

			/// <summary>
			/// The argument is stored unchanged into mostHealthPercentLost, and
			/// LoadMostHealthPercentLost returns it as is.
			/// </summary>
			public void SaveMostHealthPercentLost(float lowestHealthReached) {
				mostHealthPercentLost = lowestHealthReached;
			}

			public void SavePendingCombatResourceRewardThresholds(
				List<int> pendingCombatResourceRewardThresholds
			) {
				// Copies the list, so later changes to the caller's list do not alter what gets
				// saved.
				this.pendingCombatResourceRewardThresholds =
					new List<int>(pendingCombatResourceRewardThresholds);
			}

			public void SaveCurrentLevel(int currentLevel) {
				this.currentLevel = currentLevel;
			}

			public void SaveInCombat(bool inCombat) {
				this.inCombat = inCombat;
			}

			public void SaveEffects(GameElementCollection<UnitEffect> effects) {
				this.effects = Save<UnitEffect, UnitEffectSave>(effects, save.unitEffects);
			}

			public void SaveTraits(GameElementCollection<UnitTrait> traits) {
				this.traits = Save<UnitTrait, UnitTraitSave>(traits, save.unitTraits);
			}

			public void SaveInventory(EquipmentInventory inventory) {
				this.inventory.Save(inventory);
			}

			public void SaveCamaraderieCards(GameElementCollection<Camaraderie.CamaraderieCard>
				camaraderieCards) {
				this.camaraderieCards = save.camaraderieCards.Save(camaraderieCards);
			}

			public void SaveUnlockedCombos(GameElementCollection<Combo> unlockedCombos) {
				this.unlockedCombos = save.combos.Save(unlockedCombos);
			}

			public void SaveAlternativeMapAnimation(string alternativeMapAnimation) {
				this.alternativeMapAnimation = alternativeMapAnimation;
			}

			/// <summary>
			/// Appends to the existing list instead of replacing it. Saving two amounts and then
			/// three on the same record leaves five entries, and
			/// LoadPendingCombatResourceRewardAmounts returns all five.
			/// </summary>
			public void SavePendingCombatResourceRewardAmounts(
				List<ResourceCollection.ReadOnlyCollection> pendingCombatResourceRewardAmounts
			) {
				foreach (ResourceCollection.ReadOnlyCollection _rc in
					pendingCombatResourceRewardAmounts) {
					// Each new record is built with this save, so it is bound the same way the
					// Initialize override binds deserialized ones.
					ResourceCollectionSave rcs = new ResourceCollectionSave(save);
					rcs.Save(_rc);
					this.pendingCombatResourceRewardAmounts.Add(rcs);
				}
			}

			/// <summary>
			/// Unlike the reward amounts, this method replaces the whole list on every call, so
			/// only the perks from the latest call are kept, in the given order.
			/// </summary>
			public void SaveHeroPerks(List<HeroPerkData> heroPerks) {
				this.heroPerks = new List<string>();
				foreach (HeroPerkData _data in heroPerks) {
					this.heroPerks.Add(_data.id);
				}
			}
		}

		/// <summary>
		/// Links a unit to a trait and stores the trait's priority and its elapsed counters. The
		/// unit is a key into save.units, and the trait is a game-data ID.
		/// </summary>
		[Serializable]
		public class UnitTraitSave : GameElementSave {
			[SerializeField]
			string unit;
			[SerializeField]
			string trait;
			[SerializeField]
			UnitTrait.TraitPriority priority;
			[SerializeField]
			bool isAdversaryTrait;
			/// <summary>
			/// The three elapsed counters are plain integers, copied in and out without any checks
			/// or conversion.
			/// </summary>
			[SerializeField]
			int elapsedHours;
			[SerializeField]
			int elapsedCombats;
			[SerializeField]
			int elapsedMissions;

			public UnitTraitSave(SRRWGameSave save) : base(save) {

			}

			public Unit LoadUnit() {
				return save.units.Load(unit);
			}

			/// <summary>
			/// Resolves the stored ID through GetTrait, matching SaveTrait, which stores trait.ID.
			/// </summary>
			public Trait LoadTrait() {
				return save.context.Game.GetTrait(trait);
			}

			public UnitTrait.TraitPriority LoadPriority() {
				return priority;
			}

			public int LoadElapsedHours() {
				return elapsedHours;
			}

			public int LoadElapsedCombats() {
				return elapsedCombats;
			}

			public int LoadElapsedMissions() {
				return elapsedMissions;
			}

			public void SaveUnit(Unit unit) {
				this.unit = save.units.Save(unit);
			}

			/// <summary>
			/// trait.ID is read without a null check, so passing null throws
			/// NullReferenceException.
			/// </summary>
			public void SaveTrait(Trait trait) {
				this.trait = trait.ID;
			}

			public void SavePriority(UnitTrait.TraitPriority priority) {
				this.priority = priority;
			}

			public void SaveElapsedHours(int elapsedHours) {
				this.elapsedHours = elapsedHours;
			}

			public void SaveElapsedCombats(int elapsedCombats) {
				this.elapsedCombats = elapsedCombats;
			}

			public void SaveElapsedMissions(int elapsedMissions) {
				this.elapsedMissions = elapsedMissions;
			}
		}
	}
}
