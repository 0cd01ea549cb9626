/*
 * Models a hero or enemy whose saved state (data, level, current health, armor, shield and energy,
 * traits, effects, hero perks, equipment, cards, combos and pending rewards) is kept apart from
 * everything derived from it. RecalculateValues rebuilds the derived state from the class data,
 * the level-up entries and every unit modifier: tags, stats through BuildStats, power modifiers by
 * category, resistances, immunities, conditional effect lists, effect subsets and flags, and the
 * power collection, then fits the current values to the new maximums. Most mutators call it at
 * once, while BeginChanges and FinishChanges keep a nesting counter so a batch recalculates only
 * once. A new unit is built with a data constructor and then Initialize; a saved one with the bare
 * constructor and then Load, and both recalculate before their current values are set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// A hero or an enemy: its data, level, current health/armor/shield/energy, powers, traits, effects,
    /// hero perks, equipment and camaraderie cards. The stats are the unit class's values changed by
    /// level ups, hero perks, equipment, traits and effects (in that order of modifier categories).
    /// </summary>
    public partial class Unit : GameElement
    {
        public enum Faction
        {
            None,
            Imperium,
            Tech,
            Gangster,
            Manufacturer
        }

        /// <summary>
        /// Stat values (or stat changes) shown by the UI.
        /// </summary>
        public struct UnitStatValues
        {
            public int maxHealth;
            public int maxShields;
            public int maxArmor;
            public int maxEnergy;
            public int damagePower;
            public int armorDamagePower;
            public int timeDamagePower;

            /// <summary>
            /// Field by field, so "new minus current" gives the change the UI shows; e.g. maxHealth
            /// 120 − 100 = 20, and a loss comes out negative.
            /// </summary>
            public static UnitStatValues operator -(UnitStatValues a, UnitStatValues b)
            {
                return new UnitStatValues
                {
                    maxHealth = a.maxHealth - b.maxHealth,
                    maxShields = a.maxShields - b.maxShields,
                    maxArmor = a.maxArmor - b.maxArmor,
                    maxEnergy = a.maxEnergy - b.maxEnergy,
                    damagePower = a.damagePower - b.damagePower,
                    armorDamagePower = a.armorDamagePower - b.armorDamagePower,
                    timeDamagePower = a.timeDamagePower - b.timeDamagePower,
                };
            }
        }

        /// <summary>
        /// What a unit gains on reaching a level.
        /// </summary>
        public class LevelUpgradeInfo
        {
            /// <summary>
            /// Always 2 or more when built by GetUpgradeInfoForLevel, since level 1 has no level-up
            /// entry.
            /// </summary>
            public int level;
            public float healthUpgrade;
            public float armorUpgrade;
            public float shieldUpgrade;
            public float energyUpgrade;
            public float damagePowerUpgrade;
            public float armorDamagePowerUpgrade;
            public float timeDamagePowerUpgrade;
            public List<Power> powers = new List<Power>();
            public List<Trait> traits = new List<Trait>();
            /// <summary>
            /// New card objects made for display only; GetUpgradeInfoForLevel never adds them to
            /// the unit's own cards.
            /// </summary>
            public List<Camaraderie.ICard> camaraderieCards = new List<Camaraderie.ICard>();
        }

        // The modifiable stats, rebuilt from data and modifiers.
        private class Stats
        {
            /// <summary>
            /// Each value starts from a float base and gathers modifiers by category; the unit's
            /// float properties read them back.
            /// </summary>
            public ModifiedValue maximumHealth, armorMax, shieldCap, maximumEnergy;
            public ModifiedValue damage, armorDamagePower, timeDamagePower;
            public ModifiedValue defense, healthDefense, armorDefense, shieldDefense, interruptDefense, criticalDefense;
            public ModifiedValue speed, initiative, armorWeaken;

            /// <summary>
            /// Rounds only the seven stats the UI compares, e.g. a maximum health of 99.6 becomes
            /// 100; defenses, speed and initiative are left out.
            /// </summary>
            public UnitStatValues ToStatValues()
            {
                return new UnitStatValues
                {
                    maxHealth = Mathf.RoundToInt(maximumHealth),
                    maxShields = Mathf.RoundToInt(shieldCap),
                    maxArmor = Mathf.RoundToInt(armorMax),
                    maxEnergy = Mathf.RoundToInt(maximumEnergy),
                    damagePower = Mathf.RoundToInt(damage),
                    armorDamagePower = Mathf.RoundToInt(armorDamagePower),
                    timeDamagePower = Mathf.RoundToInt(timeDamagePower),
                };
            }
        }

        /// <summary>
        /// Raised only by the CurrentHealth setter, with the previous and new value, and only when
        /// they differ; RecalculateValues writes the field directly and raises nothing.
        /// </summary>
        public event Action<Unit, float, float> OnCurrentHealthChanged;
        /// <summary>
        /// Raised only by the CurrentEnergy setter when the value really changes.
        /// </summary>
        public event Action<Unit, float, float> OnCurrentEnergyChanged;
        /// <summary>
        /// Raised by RecalculateValues when re-reading the class data gives a different energy type
        /// than before.
        /// </summary>
        public event Action<Unit, EnergyTypeData, EnergyTypeData> OnEnergyTypeChanged;
        /// <summary>
        /// Raised by RecalculatePowers for each power that was not in the previous collection.
        /// </summary>
        public event Action<UnitPower> OnPowerAdded;
        public event Action<UnitPower> OnPowerRemoved;
        /// <summary>
        /// Raised only when the setter receives a value different from the stored one.
        /// </summary>
        public event Action<string> OnAlternativeMapAnimationChanged;

        // Saved data
        private UnitData unitData;
        private Squad squad;
        private AdversaryTemplateData adversaryTemplateData;
        private Adversary.Adversary adversary;
        private string firstName;
        private string lastName;
        /// <summary>
        /// Kept as a whole number by the setter and saved rounded to an int.
        /// </summary>
        private float currentHealth;
        private float currentArmor;
        private float currentShield;
        private float currentEnergy;
        /// <summary>
        /// Largest share of maximum health lost so far, in percent (0 to 100); the CurrentHealth
        /// setter only ever raises it, and it decides which pending rewards are reached.
        /// </summary>
        private float mostHealthPercentLost;
        /// <summary>
        /// Parallel to the thresholds list below: entry i is paid once health has been down to
        /// threshold i percent, and both lists gain and lose entries together.
        /// </summary>
        private List<ResourceCollection.ReadOnlyCollection> pendingCombatResourceRewardAmounts = new List<ResourceCollection.ReadOnlyCollection>();
        private List<int> pendingCombatResourceRewardThresholds = new List<int>();
        /// <summary>
        /// The raw level, which can lie outside 1..MaximumLevel; CurrentLevel clamps it.
        /// </summary>
        private int currentLevel;
        /// <summary>
        /// While true, RecalculateValues doesn't raise current health, armor or shield when their
        /// maximums grow; it only clamps them.
        /// </summary>
        private bool inCombat;
        private GameElementCollection<UnitEffect> effects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitTrait> traits = new GameElementCollection<UnitTrait>();
        /// <summary>
        /// SetHeroPerk and Initialize each leave at most one entry here.
        /// </summary>
        private List<HeroPerkData> heroPerks = new List<HeroPerkData>();
        private EquipmentInventory equipment;
        private GameElementCollection<Camaraderie.CamaraderieCard> camaraderieCards = new GameElementCollection<Camaraderie.CamaraderieCard>();
        private GameElementCollection<Combo> unlockedCombos = new GameElementCollection<Combo>();
        private string alternativeMapAnimation;

        // Derived data
        private UnitClassData unitClassData;
        /// <summary>
        /// Null for a class without an energy type; MaximumEnergy is then 0 and energy changes are
        /// not rounded.
        /// </summary>
        private EnergyTypeData energyType;
        private string squadDefaultCombatAction;
        /// <summary>
        /// Null until the first recalculation that isn't deferred; AddTrait skips trait damage and
        /// healing while it is null.
        /// </summary>
        private Stats stats;
        /// <summary>
        /// Number of open BeginChanges calls; RecalculateValues does nothing while it is above 0.
        /// </summary>
        private int changeDepth;
        /// <summary>
        /// Rebuilt on each recalculation from the class tags, the unit data tags and the addTags of
        /// applying modifiers.
        /// </summary>
        private HashSet<string> tags = new HashSet<string>();
        private List<EquipmentSlotData> equipmentSlots = new List<EquipmentSlotData>();
        /// <summary>
        /// Keyed by power ID, so the unit holds at most one UnitPower per power.
        /// </summary>
        private GameElementCollection<UnitPower> powers = new GameElementCollection<UnitPower>(p => p.Power.ID);
        private List<Power> autoStartPowers = new List<Power>();
        private List<Power> autoEndPowers = new List<Power>();
        private List<Power> autoDeathPowers = new List<Power>();
        /// <summary>
        /// The four power modifier lists are rebuilt on each recalculation, one per category, so a
        /// source that is removed drops its modifiers.
        /// </summary>
        private List<PowerModifier> heroPerkPowerModifiers = new List<PowerModifier>();
        private List<PowerModifier> levelUpPowerModifiers = new List<PowerModifier>();
        private List<PowerModifier> equipmentPowerModifiers = new List<PowerModifier>();
        private List<PowerModifier> otherPowerModifiers = new List<PowerModifier>();
        /// <summary>
        /// Summed per elemental type ID from the class and every applying modifier.
        /// </summary>
        private Dictionary<string, float> elementalResistances = new Dictionary<string, float>();
        private HashSet<string> effectImmunities = new HashSet<string>();
        private HashSet<string> effectImmunitiesByTag = new HashSet<string>();
        private List<Effect> initialCombatEffects = new List<Effect>();
        /// <summary>
        /// These lists hold effect IDs collected from the applying modifiers; only the staggered
        /// list also starts with the class's own entries.
        /// </summary>
        private List<string> ifLowHealthEffects = new List<string>();
        private List<string> ifLowArmorEffects = new List<string>();
        private List<string> ifLowShieldsEffects = new List<string>();
        private List<string> ifAllyLowHealthEffects = new List<string>();
        private List<string> ifAllyLowArmorEffects = new List<string>();
        private List<string> ifAllyLowShieldsEffects = new List<string>();
        private List<string> ifAloneEffects = new List<string>();
        private List<string> ifInterruptedEffects = new List<string>();
        private List<string> ifStaggeredEffects = new List<string>();
        /// <summary>
        /// The class value plus each applying modifier's modPowersPerTurn.
        /// </summary>
        private int powersPerTurn;
        private int staggerMax;
        /// <summary>
        /// Sum over all current effects, reset to 0 on each recalculation.
        /// </summary>
        private float reflectDamage;
        private float reflectDamageReduction;
        /// <summary>
        /// These subsets of effects are rebuilt by RecalculateEffectValues; an effect can be in
        /// several of them.
        /// </summary>
        private GameElementCollection<UnitEffect> guardingEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> overwatchEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> returnFireEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> cancellableEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> armorGainingEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> energyDamageTransferEffects = new GameElementCollection<UnitEffect>();
        private GameElementCollection<UnitEffect> energyDamageAbsorptionEffects = new GameElementCollection<UnitEffect>();
        /// <summary>
        /// Each flag is true when any current effect sets it.
        /// </summary>
        private bool isImmuneToCriticalHit;
        private bool isRecoveryPrevented;
        private bool isImmuneToForceInterrupt;
        private bool isUntargetable;
        private bool isImmuneToRedirectTarget;
        private bool isImmuneToStaggerChange;

        #region Creation
        /// <summary>
        /// The ID joins the data ID with a new GUID, so two units made from the same data get
        /// different IDs. LoadData runs first because the fallback names come from the class data.
        /// </summary>
        public Unit(IGameContext context, UnitData unitData)
            : base(context, unitData.id + "_" + System.Guid.NewGuid())
        {
            this.unitData = unitData;
            LoadData();
            // A name left empty in the unit data falls back to the class's default name.
            firstName = !string.IsNullOrEmpty(unitData.firstName) ? unitData.GetLocalizedFirstName(this) : unitClassData.GetLocalizedDefaultFirstName(this);
            lastName = !string.IsNullOrEmpty(unitData.lastName) ? unitData.GetLocalizedLastName(this) : unitClassData.GetLocalizedDefaultLastName(this);
        }

        /// <summary>
        /// The adversary's data serves as the unit data, and the names are taken from the adversary
        /// as they stand.
        /// </summary>
        public Unit(IGameContext context, Adversary.Adversary adversary)
            : base(context, adversary.AdversaryData.id + "_" + System.Guid.NewGuid())
        {
            this.adversary = adversary;
            unitData = adversary.AdversaryData;
            adversaryTemplateData = adversary.Template;
            LoadData();
            firstName = adversary.FirstName;
            lastName = adversary.LastName;
        }

        /// <summary>
        /// Leaves every field unset (unitData and unitClassData are null), so Load must run before
        /// the unit is used.
        /// </summary>
        public Unit(IGameContext context)
            : base(context) { }

        /// <summary>
        /// Set up a newly generated unit at a level (0: the unit's initial level).
        /// </summary>
        public void Initialize(int initialLevel, bool isPlayerUnit)
        {
            // Opens a batch so the traits, cards and level rewards below cause one recalculation
            // at FinishChanges; stats is still null meanwhile, so AddTrait deals no trait damage
            // or healing here.
            BeginChanges();

            // Sized by the class's slot ID count, which can exceed EquipmentSlots when some IDs
            // are unknown to the game.
            equipment = new EquipmentInventory(this, unitClassData.equipmentSlots.Length);
            // A value of 0 or less takes the data's initial level, and the result is clamped to
            // 1..MaximumLevel; e.g. 7 with three level-up entries becomes 4.
            currentLevel = Mathf.Clamp(initialLevel > 0 ? initialLevel : unitData.initialLevel, 1, MaximumLevel);

            // Trait IDs the game doesn't know are skipped silently.
            foreach (var traitID in unitData.traits ?? new string[0])
            {
                if (Game.HasTrait(traitID))
                {
                    AddTrait(Game.GetTrait(traitID));
                }
            }
            AddCamaraderieCards(unitData.camaraderieCards);
            // Level 1 has no entry, so levels 2 up to the starting level are replayed; e.g.
            // starting at level 3 gains the traits and cards of levels 2 and 3. Their stats and
            // powers come from the recalculation instead.
            for (int level = 2; level <= currentLevel; level++)
            {
                GainLevelRewards(level);
            }

            if (isPlayerUnit)
            {
                // A hero starts with its class's starter perk.
                foreach (var group in Game.GetAllHeroPerkGroupsForUnitClass(unitClassData.id))
                {
                    // The Count check keeps only the first starter perk found across the groups;
                    // groups looked at later add none.
                    var heroPerk = Game.GetHeroPerkListForGroup(unitClassData.id, group).Find(p => p.starter);
                    if (heroPerk != null && heroPerks.Count == 0)
                    {
                        heroPerks.Add(heroPerk);
                        AddHeroPerkTraits(heroPerk);
                    }
                }
            }

            if (adversary != null)
            {
                // Needs the adversary's rank; reward thresholds are set once here and then travel
                // with the save.
                SetUpCombatResourceRewards();
            }

            // The single recalculation of the batch, followed by filling health, armor and shield
            // to their new maximums.
            FinishChanges(true);
            // Set after FinishChanges because MaximumEnergy needs the built stats; e.g. a start
            // amount of 12 with a maximum of 10 gives 10.
            currentEnergy = Mathf.Clamp(unitClassData.energyStartAmount, 0f, MaximumEnergy);
        }

        /// <summary>
        /// The order matters: the saved fields first, then LoadData (needs unitData), then the
        /// inventory (needs the class slot count), then a recalculation to build stats, and only
        /// then the saved current values. Those are written to the fields directly, so no change
        /// events fire and the recalculation's clamping and raising don't alter them.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            var unitSave = save as SRRWGameSave.UnitSave;
            squad = unitSave.LoadSquad();
            adversaryTemplateData = unitSave.LoadAdversaryTemplateData();
            adversary = unitSave.LoadAdversary();
            unitData = unitSave.LoadUnitData();
            firstName = unitSave.LoadFirstName();
            lastName = unitSave.LoadLastName();
            currentLevel = unitSave.LoadCurrentLevel();
            inCombat = unitSave.LoadInCombat();
            mostHealthPercentLost = unitSave.LoadMostHealthPercentLost();
            pendingCombatResourceRewardAmounts = unitSave.LoadPendingCombatResourceRewardAmounts();
            pendingCombatResourceRewardThresholds = unitSave.LoadPendingCombatResourceRewardThresholds();
            effects = unitSave.LoadEffects();
            traits = unitSave.LoadTraits();
            heroPerks = unitSave.LoadHeroPerks();
            camaraderieCards = unitSave.LoadCamaraderieCards();
            unlockedCombos = unitSave.LoadUnlockedCombos();
            alternativeMapAnimation = unitSave.LoadAlternativeMapAnimation();

            // Must follow the unit data load, since it looks up the class from unitData.
            LoadData();
            equipment = unitSave.LoadInventory(unitClassData.equipmentSlots.Length);
            // The loaded unit has no previous stats yet, so this only builds the derived data; the
            // current values it clamps are overwritten just below.
            RecalculateValues();

            currentHealth = unitSave.LoadCurrentHealth();
            currentArmor = unitSave.LoadCurrentArmor();
            currentShield = unitSave.LoadCurrentShield();
            currentEnergy = unitSave.LoadCurrentEnergy();
        }

        /// <summary>
        /// Only the saved fields are written; derived data comes back through Load's recalculation.
        /// Health, armor and shield are stored rounded to whole numbers, while energy keeps its
        /// fraction.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);

            var unitSave = save as SRRWGameSave.UnitSave;
            unitSave.SaveUnitData(unitData);
            unitSave.SaveSquad(squad);
            unitSave.SaveAdversaryTemplateData(adversaryTemplateData);
            unitSave.SaveAdversary(adversary);
            unitSave.SaveFirstName(firstName);
            unitSave.SaveLastName(lastName);
            unitSave.SaveCurrentHealth(Mathf.RoundToInt(currentHealth));
            unitSave.SaveCurrentArmor(Mathf.RoundToInt(currentArmor));
            unitSave.SaveCurrentShield(Mathf.RoundToInt(currentShield));
            unitSave.SaveCurrentEnergy(currentEnergy);
            unitSave.SaveMostHealthPercentLost(mostHealthPercentLost);
            unitSave.SavePendingCombatResourceRewardAmounts(pendingCombatResourceRewardAmounts);
            unitSave.SavePendingCombatResourceRewardThresholds(pendingCombatResourceRewardThresholds);
            unitSave.SaveCurrentLevel(currentLevel);
            unitSave.SaveInCombat(inCombat);
            unitSave.SaveEffects(effects);
            unitSave.SaveTraits(traits);
            unitSave.SaveHeroPerks(heroPerks);
            unitSave.SaveInventory(equipment);
            unitSave.SaveCamaraderieCards(camaraderieCards);
            unitSave.SaveUnlockedCombos(unlockedCombos);
            unitSave.SaveAlternativeMapAnimation(alternativeMapAnimation);
        }

        /// <summary>
        /// Resolves the class and energy type data from their IDs and rebuilds the slot list,
        /// skipping slot IDs the game doesn't know.
        /// </summary>
        private void LoadData()
        {
            unitClassData = Game.GetUnitClassData(unitData.unitClass);
            energyType = Game.GetEnergyTypeData(unitClassData.energyType);
            equipmentSlots.Clear();
            foreach (var slotID in unitClassData.equipmentSlots)
            {
                if (Game.HasEquipmentSlot(slotID))
                {
                    equipmentSlots.Add(Game.GetEquipmentSlot(slotID));
                }
            }
        }
        #endregion

        #region Identity
        public UnitData UnitData { get { return unitData; } }
        public UnitClassData UnitClassData { get { return unitClassData; } }
        public string UnitClassName { get { return unitClassData.GetLocalizedName(this); } }
        public Squad Squad { get { return squad; } set { squad = value; } }
        public Adversary.Adversary Adversary { get { return adversary; } }
        public string FirstName { get { return firstName; } set { firstName = value; } }
        public string LastName { get { return lastName; } set { lastName = value; } }
        public string FullName { get { return GetFullName(); } }
        /// <summary>
        /// An adversary's bio comes from the adversary, any other unit's from its data.
        /// </summary>
        public string Bio { get { return adversary != null ? adversary.Bio : unitData.GetLocalizedBio(this); } }
        public HashSet<string> Tags { get { return tags; } }
        public HashSet<string> PersonalityTags { get { return adversary != null ? adversary.PersonalityTags : unitData.PersonalityTags; } }
        public string ColorPalette { get { return unitData.colorPalette; } }
        public bool InCombat { get { return inCombat; } set { inCombat = value; } }
        public string SquadDefaultCombatAction { get { return squadDefaultCombatAction; } set { squadDefaultCombatAction = value; } }
        /// <summary>
        /// A new list on each call, empty when the class has none.
        /// </summary>
        public List<string> DefaultCombatActions { get { return new List<string>(unitClassData.defaultCombatAction ?? new string[0]); } }

        public string AlternativeMapAnimation
        {
            get { return alternativeMapAnimation; }
            // The event fires only when the value really changes.
            set
            {
                if (alternativeMapAnimation != value)
                {
                    alternativeMapAnimation = value;
                    OnAlternativeMapAnimationChanged?.Invoke(alternativeMapAnimation);
                }
            }
        }

        public Combat.Position CombatPosition
        {
            get
            {
                // A unit without a squad uses index 0.
                int index = squad != null ? squad.GetIndexOfUnit(this) : 0;
                // Units of the player squad use their index as the position; other squads are
                // offset from Z1, e.g. index 2 in an enemy squad gives Z1 + 2.
                return (Combat.Position)(squad == Game.PlayerSquad ? index : (int)Combat.Position.Z1 + index);
            }
        }

        public string GetFullName()
        {
            // The UI format string receives the first name and the last name as its two arguments.
            return string.Format(Game.GetUIString("unitLocalizedNameFormat"), firstName, lastName);
        }

        /// <summary>
        /// Rename the unit from the name typed by the player; returns the name as kept.
        /// </summary>
        public string SetFullName(string fullName)
        {
            // Splits at the first space into at most two parts, e.g. "Ada Mae Lin" gives first
            // name "Ada" and last name "Mae Lin"; a single word leaves the last name empty, and
            // null or blank input empties both.
            var parts = (fullName ?? string.Empty).Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            firstName = parts.Length > 0 ? parts[0] : string.Empty;
            lastName = parts.Length > 1 ? parts[1] : string.Empty;
            return GetFullName();
        }

        /// <summary>
        /// Priced in the game's unit resource type, built anew on each call.
        /// </summary>
        public ResourceCollection ResourceValue { get { return new ResourceCollection(Game.UnitResourceType, unitData.resourceValue); } }
        public int UnitResourceValue { get { return unitData.resourceValue; } }
        #endregion

        #region Stats
        // Health, armor and shield are whole points, as the combat reckons them and the save keeps them.
        public float CurrentHealth
        {
            get { return currentHealth; }
            set
            {
                var previous = currentHealth;
                // Clamped to 0..MaximumHealth and then rounded, e.g. 150.4 with a maximum of 200
                // stores 150.
                currentHealth = Mathf.Round(Mathf.Clamp(value, 0f, MaximumHealth));
                if (MaximumHealth > 0f)
                {
                    // Raises the record only: with a maximum of 200 and health at 150 it becomes
                    // at least 25. The guard avoids dividing by a zero maximum.
                    mostHealthPercentLost = Mathf.Max(mostHealthPercentLost, (1f - currentHealth / MaximumHealth) * 100f);
                }
                // Compared after rounding, so a change too small to move the whole number raises
                // no event.
                if (previous != currentHealth)
                {
                    OnCurrentHealthChanged?.Invoke(this, previous, currentHealth);
                }
            }
        }

        public float CurrentArmor
        {
            get { return currentArmor; }
            // Clamped and rounded like health, but raises no event and doesn't touch the
            // lost-health record.
            set { currentArmor = Mathf.Round(Mathf.Clamp(value, 0f, ArmorMax)); }
        }

        public float CurrentShield
        {
            get { return currentShield; }
            set { currentShield = Mathf.Round(Mathf.Clamp(value, 0f, ShieldCap)); }
        }

        public float CurrentEnergy
        {
            get { return currentEnergy; }
            set
            {
                var previous = currentEnergy;
                // Clamped but not rounded; ChangeEnergy rounds before it reaches here.
                currentEnergy = Mathf.Clamp(value, 0f, MaximumEnergy);
                if (previous != currentEnergy)
                {
                    OnCurrentEnergyChanged?.Invoke(this, previous, currentEnergy);
                }
            }
        }

        public float MaximumHealth { get { return stats.maximumHealth; } }
        /// <summary>
        /// Floored at 0 because armor-weakening effects subtract from the armor maximum in
        /// BuildStats and can drive it negative.
        /// </summary>
        public float ArmorMax { get { return Mathf.Max(stats.armorMax, 0f); } }
        public float ShieldCap { get { return stats.shieldCap; } }
        /// <summary>
        /// A unit without an energy type always has a maximum of 0, whatever its stats hold.
        /// </summary>
        public float MaximumEnergy { get { return energyType != null ? stats.maximumEnergy : 0f; } }
        public EnergyTypeData EnergyType { get { return energyType; } }
        public float Damage { get { return stats.damage; } }
        /// <summary>
        /// Same value as Damage: both read the damage stat.
        /// </summary>
        public float DamagePower { get { return stats.damage; } }
        public float ArmorDamagePower { get { return stats.armorDamagePower; } }
        public float TimeDamagePower { get { return stats.timeDamagePower; } }
        public float Defense { get { return stats.defense; } }
        public float HealthDefense { get { return stats.healthDefense; } }
        public float ArmorDefense { get { return stats.armorDefense; } }
        public float ShieldDefense { get { return stats.shieldDefense; } }
        public float InterruptDefense { get { return stats.interruptDefense; } }
        public float CriticalDefense { get { return stats.criticalDefense; } }
        public float Speed { get { return stats.speed; } }
        public float Initiative { get { return stats.initiative; } }
        public float ArmorWeaken { get { return stats.armorWeaken; } }
        public float ReflectDamage { get { return reflectDamage; } }
        public float ReflectDamageReduction { get { return reflectDamageReduction; } }
        public int PowersPerTurn { get { return powersPerTurn; } }
        /// <summary>
        /// Taken from the class data; StaggerMax instead includes the modifiers' changes.
        /// </summary>
        public int Stagger { get { return unitClassData.stagger; } }
        public int StaggerMax { get { return staggerMax; } }
        public bool EnergyCombatReset { get { return unitClassData.energyCombatReset; } }
        public float EnergyCombatResetPercent { get { return unitClassData.energyCombatResetPercent; } }
        public bool EnergyMissionReset { get { return unitClassData.energyMissionReset; } }
        public float EnergyMissionResetPercent { get { return unitClassData.energyMissionResetPercent; } }

        public ModifiedValue GetArmorMaxAsModifiedValue() { return stats.armorMax.DeepCopy(); }
        public ModifiedValue GetShieldCapAsModifiedValue() { return stats.shieldCap.DeepCopy(); }
        public ModifiedValue GetArmorWeakenAsModifiedValue() { return stats.armorWeaken.DeepCopy(); }
        public ModifiedValue GetHealthDefenseAsModifiedValue() { return stats.healthDefense.DeepCopy(); }
        public ModifiedValue GetArmorDefenseAsModifiedValue() { return stats.armorDefense.DeepCopy(); }
        public ModifiedValue GetShieldDefenseAsModifiedValue() { return stats.shieldDefense.DeepCopy(); }

        public float GetElementalResistance(ElementalType elementalType)
        {
            float resistance;
            // An element with no resistance entry gives 0.
            return elementalResistances.TryGetValue(elementalType.ID, out resistance) ? resistance : 0f;
        }

        public void HealAbsolute(float amount)
        {
            CurrentHealth += amount;
        }

        public void HealPercentage(float percent)
        {
            // The percent is on a 0 to 100 scale, e.g. 25 with a maximum of 200 heals 50.
            CurrentHealth += MaximumHealth * percent * 0.01f;
        }

        public void RepairArmor(float amount)
        {
            CurrentArmor += amount;
        }

        public void GainShields(float amount)
        {
            CurrentShield += amount;
        }

        public void ChangeEnergy(float amount)
        {
            // Rounded per energy type before adding: with roundUp, 2.5 becomes 3 and −2.5 becomes
            // −2; otherwise 2 and −3.
            CurrentEnergy += RoundEnergy(amount);
        }

        public void ChangeEnergy(EnergyTypeData type, float percent, float absolute)
        {
            // Ignored for any other or null type. E.g. maximum 10, 15 percent and 1 absolute give
            // 2.5, which is rounded as above.
            if (type != null && type == energyType)
            {
                ChangeEnergy(MaximumEnergy * percent * 0.01f + absolute);
            }
        }

        /// <summary>
        /// At the end of a combat or mission, energy that resets goes back to a percentage of the maximum.
        /// </summary>
        public void ProcessEnergyReset(bool reset, float percent)
        {
            if (reset && energyType != null)
            {
                // Sets the energy rather than adding to it, e.g. 50 percent of 10 gives 5 whatever
                // the unit held.
                CurrentEnergy = RoundEnergy(MaximumEnergy * percent * 0.01f);
            }
        }

        private float RoundEnergy(float amount)
        {
            if (energyType == null)
            {
                return amount;
            }
            return energyType.roundUp ? Mathf.Ceil(amount) : Mathf.Floor(amount);
        }

        /// <summary>
        /// Bring a dead unit back with part of its health.
        /// </summary>
        public bool Revive()
        {
            // A living unit is left alone and false is returned.
            if (currentHealth > 0f)
            {
                return false;
            }
            // At least 1 health, e.g. a maximum of 80 with a reviveHealthModifier of 25 gives 20,
            // and 3 with 25 gives 1.
            CurrentHealth = Mathf.Max(1f, Mathf.Round(MaximumHealth * Game.Rules.reviveHealthModifier * 0.01f));
            return true;
        }
        #endregion

        #region Levels
        /// <summary>
        /// The three properties below return this same clamped value.
        /// </summary>
        public int CurrentLevel { get { return Mathf.Clamp(currentLevel, 1, MaximumLevel); } }
        public int ActualLevel { get { return CurrentLevel; } }
        public int RawActualLevel { get { return currentLevel; } }
        public int EquipmentLevel { get { return CurrentLevel; } }
        /// <summary>
        /// Level 1 plus one level per level-up entry, e.g. three entries give a maximum of 4.
        /// </summary>
        public int MaximumLevel { get { return 1 + (unitData.levelUps != null ? unitData.levelUps.Length : 0); } }

        public LevelUpgradeInfo GetUpgradeInfoForNextLevel()
        {
            // Returns null at the maximum level, since no entry exists beyond it.
            return GetUpgradeInfoForLevel(currentLevel + 1);
        }

        public LevelUpgradeInfo GetUpgradeInfoForLevel(int level)
        {
            var levelUp = GetLevelUpData(level);
            if (levelUp == null)
            {
                return null;
            }

            var info = new LevelUpgradeInfo
            {
                level = level,
                healthUpgrade = levelUp.health,
                armorUpgrade = levelUp.armor,
                shieldUpgrade = levelUp.shield,
                energyUpgrade = levelUp.energy,
                damagePowerUpgrade = levelUp.damagePower,
                armorDamagePowerUpgrade = levelUp.armorDamagePower,
                timeDamagePowerUpgrade = levelUp.timeDamagePower,
            };
            // Power and trait IDs the game doesn't know, and card IDs without data, are left out
            // of the preview.
            foreach (var powerID in levelUp.powers ?? new string[0])
            {
                if (Game.HasPower(powerID))
                {
                    info.powers.Add(Game.GetPower(powerID));
                }
            }
            foreach (var traitID in levelUp.traits ?? new string[0])
            {
                if (Game.HasTrait(traitID))
                {
                    info.traits.Add(Game.GetTrait(traitID));
                }
            }
            foreach (var cardID in levelUp.camaraderieCards ?? new string[0])
            {
                var cardData = Game.GetCamaraderieCardData(cardID);
                if (cardData != null)
                {
                    info.camaraderieCards.Add(new Camaraderie.CamaraderieCard(this, cardData));
                }
            }
            return info;
        }

        public ResourceCollection GetResourceCostForLevel(int level)
        {
            var levelUp = GetLevelUpData(level);
            // A level without an entry costs 0 skill resource.
            return new ResourceCollection(Game.SkillResourceType, levelUp != null ? levelUp.resourceCost : 0);
        }

        /// <summary>
        /// Go up one level: the stat upgrades add to the current values, and the level's traits and cards are gained.
        /// </summary>
        public bool LevelUp()
        {
            if (currentLevel >= MaximumLevel)
            {
                return false;
            }

            BeginChanges();
            currentLevel++;
            // Only traits and cards are granted here; stats, powers and modifiers for the new
            // level come from the recalculation in FinishChanges. Out of combat that raises
            // current values by the growth in maximums, e.g. health 70/100 with +20 becomes
            // 90/120.
            GainLevelRewards(currentLevel);
            FinishChanges(false);
            return true;
        }

        private UnitData.LevelUpData GetLevelUpData(int level)
        {
            // Entry 0 is level 2, so level n reads index n − 2; level 1, levels past the array and
            // a missing array give null.
            if (unitData.levelUps == null || level < 2 || level - 2 >= unitData.levelUps.Length)
            {
                return null;
            }
            return unitData.levelUps[level - 2];
        }

        private void GainLevelRewards(int level)
        {
            var levelUp = GetLevelUpData(level);
            if (levelUp == null)
            {
                return;
            }
            // Traits and cards are saved on the unit, so they are added once; everything else a
            // level gives is re-derived on each recalculation.
            foreach (var traitID in levelUp.traits ?? new string[0])
            {
                if (Game.HasTrait(traitID))
                {
                    AddTrait(Game.GetTrait(traitID));
                }
            }
            AddCamaraderieCards(levelUp.camaraderieCards);
        }
        #endregion

        #region Powers
        public GameElementCollection<UnitPower> Powers { get { return powers; } }
        public IReadOnlyList<Power> AutoStartPowers { get { return autoStartPowers; } }
        public IReadOnlyList<Power> AutoEndPowers { get { return autoEndPowers; } }
        public IReadOnlyList<Power> AutoDeathPowers { get { return autoDeathPowers; } }
        public List<PowerModifier> HeroPerkPowerModifiers { get { return heroPerkPowerModifiers; } }
        public List<PowerModifier> LevelUpPowerModifiers { get { return levelUpPowerModifiers; } }
        public List<PowerModifier> EquipmentPowerModifiers { get { return equipmentPowerModifiers; } }
        public List<PowerModifier> OtherPowerModifiers { get { return otherPowerModifiers; } }

        public void UnlockCombo(Combo combo)
        {
            if (!unlockedCombos.Has(combo))
            {
                unlockedCombos.Add(combo);
                // The recalculation adds the combo's power to the unit's powers.
                RecalculateValues();
            }
        }
        #endregion

        #region Hero perks
        /// <summary>
        /// Replace the unit's hero perk: its traits and modifiers come to the unit instead of the old perk's.
        /// </summary>
        public void SetHeroPerk(HeroPerkData heroPerkData)
        {
            // The nested batch in RemoveTraits raises the count to 2 and back to 1, so only the
            // FinishChanges at the end recalculates.
            BeginChanges();
            foreach (var oldPerk in heroPerks)
            {
                var perkTraits = new HashSet<string>(oldPerk.traits ?? new string[0]);
                // Removes every trait whose ID is listed in an old perk's traits.
                RemoveTraits(t => perkTraits.Contains(t.Trait.ID), null);
            }
            heroPerks.Clear();
            // Passing null clears the perk without giving a new one.
            if (heroPerkData != null)
            {
                heroPerks.Add(heroPerkData);
                AddHeroPerkTraits(heroPerkData);
            }
            FinishChanges(false);
        }

        private void AddHeroPerkTraits(HeroPerkData heroPerkData)
        {
            foreach (var traitID in heroPerkData.traits ?? new string[0])
            {
                if (Game.HasTrait(traitID))
                {
                    AddTrait(Game.GetTrait(traitID));
                }
            }
        }
        #endregion

        #region Traits
        public GameElementCollection<UnitTrait> Traits { get { return traits; } }

        public bool CanApplyTrait(Trait trait)
        {
            // A stackable trait can always be applied; any other only when the unit lacks it.
            if (trait.TraitData.isStackable)
            {
                return true;
            }
            return traits.Find(t => t.Trait == trait) == null;
        }

        public UnitTrait AddTrait(Trait trait)
        {
            return AddTrait(trait, UnitTrait.TraitPriority.Normal);
        }

        /// <summary>
        /// Give the unit a trait. An unstackable trait it already has is refreshed instead. The trait's
        /// damage and healing are taken at once; its modifiers change the unit's stats.
        /// </summary>
        public UnitTrait AddTrait(Trait trait, UnitTrait.TraitPriority priority)
        {
            var existing = traits.Find(t => t.Trait == trait);
            // An unstackable trait already present is refreshed instead of added again, and its
            // damage, healing and cards are not given again.
            if (existing != null && !trait.TraitData.isStackable)
            {
                existing.Refresh();
                return existing;
            }

            var unitTrait = new UnitTrait(this, trait, priority);
            traits.Add(unitTrait);
            // Recalculated before the damage, so the damage calculation sees stats that already
            // include the new trait; inside a batch the recalculation is deferred and the older
            // stats are used.
            RecalculateValues();

            // No damage or healing while stats is null (during Initialize) or the unit is dead.
            if (stats != null && currentHealth > 0f)
            {
                float shieldDamage, armorDamage, healthDamage;
                trait.CalculateDamageAgainstUnit(this, out shieldDamage, out armorDamage, out healthDamage);
                // Applied to shield, armor and health in turn, each clamped by its setter; the
                // trait decides how the damage is split.
                CurrentShield -= shieldDamage;
                CurrentArmor -= armorDamage;
                CurrentHealth -= healthDamage;
                foreach (var modifier in trait.UnitModifiers)
                {
                    // Only modifiers with healing properties heal, by their percent and then their
                    // absolute amount.
                    if (modifier.HasHealingProperties)
                    {
                        HealPercentage(modifier.ModifierData.healPercent);
                        HealAbsolute(modifier.ModifierData.healAbsolute);
                    }
                }
            }
            // Cards from the trait are given even when the damage and healing were skipped.
            AddCamaraderieCards(trait.TraitData.gainCamaraderieCards);
            return unitTrait;
        }

        public void RemoveTrait(UnitTrait unitTrait)
        {
            // A trait the unit doesn't hold is ignored, with no recalculation.
            if (traits.Has(unitTrait))
            {
                traits.Remove(unitTrait);
                RecalculateValues();
            }
        }

        public void RemoveTraits(Func<UnitTrait, bool> predicate, List<UnitTrait> removedTraits)
        {
            BeginChanges();
            // Walks backwards so removing by index doesn't skip the next trait; removedTraits may
            // be null when the caller doesn't need the list.
            for (int i = traits.Count - 1; i >= 0; --i)
            {
                var unitTrait = traits[i];
                if (predicate(unitTrait))
                {
                    traits.Remove(i);
                    removedTraits?.Add(unitTrait);
                }
            }
            FinishChanges(false);
        }
        #endregion

        #region Effects
        public GameElementCollection<UnitEffect> Effects { get { return effects; } }
        public GameElementCollection<UnitEffect> GuardingEffects { get { return guardingEffects; } }
        public GameElementCollection<UnitEffect> OverwatchEffects { get { return overwatchEffects; } }
        public GameElementCollection<UnitEffect> ReturnFireEffects { get { return returnFireEffects; } }
        public GameElementCollection<UnitEffect> CancellableEffects { get { return cancellableEffects; } }
        public GameElementCollection<UnitEffect> ArmorGainingEffects { get { return armorGainingEffects; } }
        public GameElementCollection<UnitEffect> EnergyDamageTransferEffects { get { return energyDamageTransferEffects; } }
        public GameElementCollection<UnitEffect> EnergyDamageAbsorptionEffects { get { return energyDamageAbsorptionEffects; } }
        public List<Effect> InitialCombatEffects { get { return initialCombatEffects; } }
        public List<string> IfLowHealthEffects { get { return ifLowHealthEffects; } }
        public List<string> IfLowArmorEffects { get { return ifLowArmorEffects; } }
        public List<string> IfLowShieldsEffects { get { return ifLowShieldsEffects; } }
        public List<string> IfAllyLowHealthEffects { get { return ifAllyLowHealthEffects; } }
        public List<string> IfAllyLowArmorEffects { get { return ifAllyLowArmorEffects; } }
        public List<string> IfAllyLowShieldsEffects { get { return ifAllyLowShieldsEffects; } }
        public List<string> IfAloneEffects { get { return ifAloneEffects; } }
        public List<string> IfInterruptedEffects { get { return ifInterruptedEffects; } }
        public List<string> IfStaggeredEffects { get { return ifStaggeredEffects; } }
        public bool IsImmuneToCriticalHit { get { return isImmuneToCriticalHit; } }
        public bool IsRecoveryPrevented { get { return isRecoveryPrevented; } }
        public bool IsImmuneToForceInterrupt { get { return isImmuneToForceInterrupt; } }
        public bool IsUntargetable { get { return isUntargetable; } }
        public bool IsImmuneToRedirectTarget { get { return isImmuneToRedirectTarget; } }
        public bool IsImmuneToStaggerChange { get { return isImmuneToStaggerChange; } }

        public bool HasEffect(Effect effect)
        {
            return effect != null && effects.Find(e => e.Effect == effect) != null;
        }

        public bool CanApplyEffect(Effect effect)
        {
            // A null effect, an effect immune by ID, or one sharing any tag with the tag
            // immunities is refused.
            if (effect == null || effectImmunities.Contains(effect.ID) || effectImmunitiesByTag.Overlaps(effect.EffectData.tagsHash))
            {
                return false;
            }
            // The unit must carry every tag the effect requires; no requirement means any unit
            // qualifies.
            return effect.EffectData.requiredUnitTags == null || tags.IsSupersetOf(effect.EffectData.requiredUnitTags);
        }

        /// <summary>
        /// Put an effect on the unit. An unstackable effect it already has is not added again: the existing one is returned.
        /// </summary>
        public UnitEffect AddEffect(Effect effect)
        {
            if (!CanApplyEffect(effect))
            {
                return null;
            }
            // Unlike AddTrait, an unstackable effect already present is returned as it is, with no
            // refresh.
            if (!effect.EffectData.isStackable)
            {
                var existing = effects.Find(e => e.Effect == effect);
                if (existing != null)
                {
                    return existing;
                }
            }

            var unitEffect = new UnitEffect(this, effect);
            effects.Add(unitEffect);
            RecalculateValues();
            return unitEffect;
        }

        public UnitEffect RemoveEffect(UnitEffect unitEffect)
        {
            // Returns null for a null effect or one the unit doesn't hold, without recalculating.
            if (unitEffect == null || !effects.Has(unitEffect))
            {
                return null;
            }
            effects.Remove(unitEffect);
            RecalculateValues();
            return unitEffect;
        }
        #endregion

        #region Equipment
        public EquipmentInventory Equipment { get { return equipment; } }
        public List<EquipmentSlotData> EquipmentSlots { get { return equipmentSlots; } }

        public bool HasRequiredSlotType(Equipment equipment)
        {
            return equipment != null && HasRequiredSlotType(equipment.RequiredEquipmentSlot);
        }

        public bool HasRequiredSlotType(EquipmentSlotData slotType)
        {
            return slotType != null && equipmentSlots.Contains(slotType);
        }

        public bool IsRequiredSlotType(Equipment equipment, int slot)
        {
            // The slot index must be inside the slot list, and that slot's type must be the one
            // the equipment requires.
            return equipment != null && slot >= 0 && slot < equipmentSlots.Count && equipmentSlots[slot] == equipment.RequiredEquipmentSlot;
        }

        public bool CanEquip(Equipment equipment)
        {
            return CanEquip(equipment, true, true);
        }

        /// <summary>
        /// Whether the unit can wear the equipment: it has the tags the equipment requires and, when asked,
        /// a slot of the equipment's type and the level the equipment requires.
        /// </summary>
        public bool CanEquip(Equipment equipment, bool checkSlotType, bool checkLevel)
        {
            // Each check can be skipped by its flag, but the required-tags check always applies.
            return equipment != null
                && (!checkSlotType || HasRequiredSlotType(equipment))
                && (!checkLevel || EquipmentLevel >= equipment.EquipmentData.requiredLevel)
                && (equipment.EquipmentData.requiredUnitTags == null || tags.IsSupersetOf(equipment.EquipmentData.requiredUnitTags));
        }

        public bool CanEquip(Equipment equipment, int slot)
        {
            return IsRequiredSlotType(equipment, slot) && CanEquip(equipment);
        }

        /// <summary>
        /// The slot the equipment would go to: the first free slot of its type, else the first slot of its type, else -1.
        /// </summary>
        public int GetEquipmentSlotFor(Equipment equipment)
        {
            // E.g. slots [weapon, armor, weapon] with slot 0 filled and slot 2 free give 2; with
            // both filled, 0; for a type the unit lacks, −1.
            int firstOfType = -1;
            for (int i = 0; i < equipmentSlots.Count; i++)
            {
                if (IsRequiredSlotType(equipment, i))
                {
                    if (!this.equipment.HasEquipmentInSlot(i))
                    {
                        return i;
                    }
                    if (firstOfType < 0)
                    {
                        firstOfType = i;
                    }
                }
            }
            return firstOfType;
        }

        public bool Equip(Equipment equipment, int slot)
        {
            // An occupied slot fails; nothing is swapped out.
            if (!CanEquip(equipment, slot) || this.equipment.HasEquipmentInSlot(slot) || !this.equipment.AddEquipmentToSlot(equipment, slot, false))
            {
                return false;
            }
            RecalculateValues();
            return true;
        }

        public bool Unequip(Equipment equipment)
        {
            if (!this.equipment.HasEquipment(equipment))
            {
                return false;
            }
            // Recalculates so the removed equipment's modifiers and traits stop counting.
            this.equipment.RemoveEquipment(equipment);
            RecalculateValues();
            return true;
        }

        public bool MoveEquipment(Equipment equipment, int slot)
        {
            // Only a free slot of the right type accepts the move.
            if (!this.equipment.HasEquipment(equipment) || !CanEquip(equipment, slot) || this.equipment.HasEquipmentInSlot(slot))
            {
                return false;
            }
            // No recalculation: the stats read the list of equipped items, which doesn't depend on
            // their slots.
            this.equipment.RemoveEquipment(equipment);
            return this.equipment.AddEquipmentToSlot(equipment, slot, false);
        }

        public void RemoveEquipment(EquipmentData equipmentData)
        {
            // Removes by data and recalculates, in the same way as Unequip.
            equipment.RemoveEquipment(equipmentData);
            RecalculateValues();
        }

        /// <summary>
        /// After a mission, equipment that is used up by the mission is removed.
        /// </summary>
        public void PostMissionEquipmentExhaustion()
        {
            // Batched so removing several items costs one recalculation.
            BeginChanges();
            for (int i = 0; i < equipment.Size; i++)
            {
                var e = equipment.GetEquipmentInSlot(i);
                if (e != null && e.EquipmentData.exhaustedAtMissionEnd)
                {
                    equipment.RemoveEquipmentFromSlot(i);
                }
            }
            FinishChanges(false);
        }

        public UnitStatValues GetStatChangeIfEquipped(Equipment newEquipment)
        {
            // Leaves the unit unchanged: the stats are built from a copied list with the new item
            // in place of the one in its target slot. E.g. maximum health 100 now and 120 with the
            // item gives a maxHealth change of 20.
            var equipped = GetEquippedList();
            int slot = GetEquipmentSlotFor(newEquipment);
            if (slot >= 0 && this.equipment.HasEquipmentInSlot(slot))
            {
                equipped.Remove(this.equipment.GetEquipmentInSlot(slot));
            }
            equipped.Add(newEquipment);
            return BuildStats(equipped).ToStatValues() - stats.ToStatValues();
        }

        public UnitStatValues GetStatChangeIfUnequipped(Equipment oldEquipment)
        {
            var equipped = GetEquippedList();
            // The same comparison with the item taken out of the copied list.
            equipped.Remove(oldEquipment);
            return BuildStats(equipped).ToStatValues() - stats.ToStatValues();
        }

        private List<Equipment> GetEquippedList()
        {
            var equipped = new List<Equipment>();
            // Tolerates a null inventory and then returns an empty list.
            for (int i = 0; equipment != null && i < equipment.Size; i++)
            {
                if (equipment.HasEquipmentInSlot(i))
                {
                    equipped.Add(equipment.GetEquipmentInSlot(i));
                }
            }
            return equipped;
        }
        #endregion

        #region Camaraderie
        public GameElementCollection<Camaraderie.CamaraderieCard> CamaraderieCards { get { return camaraderieCards; } }

        public void AddCamaraderieCard(Camaraderie.CamaraderieCard card)
        {
            // The same card object is never added twice.
            if (!camaraderieCards.Has(card))
            {
                camaraderieCards.Add(card);
            }
        }

        public void RemoveCamaraderieCard(Camaraderie.CamaraderieCard card)
        {
            camaraderieCards.Remove(card);
        }

        private void AddCamaraderieCards(string[] cardIDs)
        {
            // Each known card ID becomes a new card object owned by this unit; IDs without data
            // are skipped.
            foreach (var cardID in cardIDs ?? new string[0])
            {
                var cardData = Game.GetCamaraderieCardData(cardID);
                if (cardData != null)
                {
                    AddCamaraderieCard(new Camaraderie.CamaraderieCard(this, cardData));
                }
            }
        }
        #endregion

        #region Combat rewards
        /// <summary>
        /// The rewards the unit has dropped so far in this combat (each reward is reached once the unit's health
        /// has been down to its threshold percentage; 0 means on death), with their thresholds.
        /// </summary>
        public void GetPendingResourceRewards(out IReadOnlyList<ResourceCollection.ReadOnlyCollection> amounts, out IReadOnlyList<int> thresholds)
        {
            var reachedAmounts = new List<ResourceCollection.ReadOnlyCollection>();
            var reachedThresholds = new List<int>();
            // Bounded by both lists, so a length mismatch never indexes past either.
            for (int i = 0; i < pendingCombatResourceRewardThresholds.Count && i < pendingCombatResourceRewardAmounts.Count; i++)
            {
                // E.g. thresholds [75, 50, 0] with 60 percent lost leave 40 percent health, which
                // reaches 75 and 50; 0 is only reached once all health has been lost.
                if (100f - mostHealthPercentLost <= pendingCombatResourceRewardThresholds[i])
                {
                    reachedAmounts.Add(pendingCombatResourceRewardAmounts[i]);
                    reachedThresholds.Add(pendingCombatResourceRewardThresholds[i]);
                }
            }
            amounts = reachedAmounts;
            thresholds = reachedThresholds;
        }

        /// <summary>
        /// The rewards handed out are taken off the unit.
        /// </summary>
        public void ClearPendingResourceRewards()
        {
            // Removes exactly the rewards GetPendingResourceRewards reports, walking backwards so
            // the indices stay valid.
            for (int i = pendingCombatResourceRewardThresholds.Count - 1; i >= 0; --i)
            {
                if (i < pendingCombatResourceRewardAmounts.Count && 100f - mostHealthPercentLost <= pendingCombatResourceRewardThresholds[i])
                {
                    pendingCombatResourceRewardThresholds.RemoveAt(i);
                    pendingCombatResourceRewardAmounts.RemoveAt(i);
                }
            }
        }

        // An adversary's rank gives resources (combatResourceRewards) split over health thresholds (combatResourceRewardsDist).
        private void SetUpCombatResourceRewards()
        {
            // A rank that isn't an AdversaryHierarchyRank, or has no rank data, gives no rewards.
            var rank = adversary.Rank as Adversary.AdversaryHierarchyRank;
            var rankData = rank != null ? rank.AdversaryRankData : null;
            if (rankData == null || rankData.combatResourceRewards == null || rankData.combatResourceRewardsDist == null || rankData.combatResourceRewardsDist.Length == 0)
            {
                return;
            }
            var total = new ResourceCollection(this, rankData.combatResourceRewards);
            // The total is split evenly, e.g. 90 over three thresholds gives 30 each.
            var share = total * (1f / rankData.combatResourceRewardsDist.Length);
            foreach (var threshold in rankData.combatResourceRewardsDist)
            {
                int percent;
                // Thresholds that are not whole numbers are skipped.
                if (int.TryParse(threshold, out percent))
                {
                    pendingCombatResourceRewardAmounts.Add(share.ReadOnly);
                    pendingCombatResourceRewardThresholds.Add(percent);
                }
            }
        }
        #endregion

        #region Recalculation
        /// <summary>
        /// Hold off recalculating the unit's values until FinishChanges.
        /// </summary>
        public void BeginChanges()
        {
            // Every call must be matched by FinishChanges, or recalculation stays off.
            changeDepth++;
        }

        /// <summary>
        /// Recalculate after a batch of changes; with restoreToMaximum the unit is also healed, repaired and shielded to full.
        /// </summary>
        public void FinishChanges(bool restoreToMaximum)
        {
            // Never goes below 0, so an unmatched FinishChanges still recalculates.
            changeDepth = Mathf.Max(changeDepth - 1, 0);
            RecalculateValues();
            if (restoreToMaximum)
            {
                // Set through the setters after the recalculation, so the new maximums are used
                // and a health change raises its event.
                CurrentHealth = MaximumHealth;
                CurrentArmor = ArmorMax;
                CurrentShield = ShieldCap;
            }
        }

        private void RecalculateValues()
        {
            // Deferred while a batch is open; a unit without class data (before Load) has nothing
            // to build from.
            if (changeDepth > 0 || unitClassData == null)
            {
                return;
            }

            var previousEnergyType = energyType;
            // Re-read on each recalculation, so a changed energy type is noticed below.
            energyType = Game.GetEnergyTypeData(unitClassData.energyType);

            // Rebuilt before BuildStats because its AppliesTo checks read these tags.
            tags = new HashSet<string>(unitClassData.tags ?? new string[0]);
            tags.UnionWith(unitData.Tags ?? new HashSet<string>());

            var previousStats = stats;
            // The previous stats are kept to measure how far each maximum grew.
            stats = BuildStats(GetEquippedList());

            // Power modifiers, by category.
            heroPerkPowerModifiers = new List<PowerModifier>();
            levelUpPowerModifiers = new List<PowerModifier>();
            equipmentPowerModifiers = new List<PowerModifier>();
            otherPowerModifiers = new List<PowerModifier>();
            foreach (var heroPerk in heroPerks)
            {
                AddPowerModifiers(heroPerkPowerModifiers, heroPerk.powerModifiers);
            }
            // GetLevelUpData is never null here: CurrentLevel is at most MaximumLevel, which has
            // an entry for every level from 2.
            for (int level = 2; level <= CurrentLevel; level++)
            {
                AddPowerModifiers(levelUpPowerModifiers, GetLevelUpData(level).powerModifiers);
            }
            foreach (var e in GetEquippedList())
            {
                foreach (var trait in e.Traits)
                {
                    equipmentPowerModifiers.AddRange(trait.PowerModifiers);
                }
            }
            AddPowerModifiers(otherPowerModifiers, unitData.powerModifiers);
            foreach (var unitTrait in traits)
            {
                otherPowerModifiers.AddRange(unitTrait.Trait.PowerModifiers);
            }
            foreach (var unitEffect in effects)
            {
                otherPowerModifiers.AddRange(unitEffect.Effect.PowerModifiers);
            }

            // Values that come from the unit modifiers besides the stats.
            elementalResistances = new Dictionary<string, float>();
            // The class resistances come first; the modifiers' values are added onto them below.
            Game.ProcessElementalData(unitClassData.elementalResistances ?? new string[0], (id, value) => AddResistance(id, value));
            effectImmunities = new HashSet<string>(unitClassData.effectImmunities ?? new string[0]);
            effectImmunitiesByTag = new HashSet<string>(unitClassData.effectImmunitiesByTag ?? new string[0]);
            initialCombatEffects = new List<Effect>();
            ifLowHealthEffects = new List<string>();
            ifLowArmorEffects = new List<string>();
            ifLowShieldsEffects = new List<string>();
            ifAllyLowHealthEffects = new List<string>();
            ifAllyLowArmorEffects = new List<string>();
            ifAllyLowShieldsEffects = new List<string>();
            ifAloneEffects = new List<string>();
            ifInterruptedEffects = new List<string>();
            // The only conditional list that starts with class entries.
            ifStaggeredEffects = new List<string>(unitClassData.ifStaggeredEffects ?? new string[0]);
            powersPerTurn = unitClassData.powersPerTurn;
            staggerMax = unitClassData.staggerMax;
            var addedPowers = new List<string>();
            foreach (var effectID in unitClassData.startingEffects ?? new string[0])
            {
                if (Game.HasEffect(effectID))
                {
                    initialCombatEffects.Add(Game.GetEffect(effectID));
                }
            }
            foreach (var modifier in GetUnitModifiers(GetEquippedList()))
            {
                var data = modifier.ModifierData;
                // A modifier requiring tags the unit lacks adds nothing.
                if (!AppliesTo(data))
                {
                    continue;
                }
                Game.ProcessElementalData(data.elementalResistances ?? new string[0], (id, value) => AddResistance(id, value));
                effectImmunities.UnionWith(data.effectImmunities ?? new string[0]);
                effectImmunitiesByTag.UnionWith(data.effectImmunitiesByTag ?? new string[0]);
                foreach (var effectID in data.initialCombatEffects ?? new string[0])
                {
                    if (Game.HasEffect(effectID))
                    {
                        initialCombatEffects.Add(Game.GetEffect(effectID));
                    }
                }
                ifLowHealthEffects.AddRange(data.ifLowHealthEffects ?? new string[0]);
                ifLowArmorEffects.AddRange(data.ifLowArmorEffects ?? new string[0]);
                ifLowShieldsEffects.AddRange(data.ifLowShieldsEffects ?? new string[0]);
                ifAllyLowHealthEffects.AddRange(data.ifAllyLowHealthEffects ?? new string[0]);
                ifAllyLowArmorEffects.AddRange(data.ifAllyLowArmorEffects ?? new string[0]);
                ifAllyLowShieldsEffects.AddRange(data.ifAllyLowShieldsEffects ?? new string[0]);
                ifAloneEffects.AddRange(data.ifAloneEffects ?? new string[0]);
                ifInterruptedEffects.AddRange(data.ifInterruptedEffects ?? new string[0]);
                ifStaggeredEffects.AddRange(data.ifStaggeredEffects ?? new string[0]);
                addedPowers.AddRange(data.addPowers ?? new string[0]);
                // Tags added here also count for the AppliesTo checks of modifiers later in this
                // loop.
                tags.UnionWith(data.addTags ?? new string[0]);
                // Summed onto the class value, e.g. a class value of 1 with two modifiers of +1
                // gives 3.
                powersPerTurn += data.modPowersPerTurn;
                staggerMax += data.modStaggerMax;
            }

            // The effect subsets are rebuilt before the powers, which receive the power IDs the
            // modifiers add.
            RecalculateEffectValues();
            RecalculatePowers(addedPowers);

            // Out of combat, a higher maximum raises the current value by as much (a living unit stays as
            // far from full as it was); the current values stay inside the new maximums.
            if (previousStats != null && !inCombat)
            {
                // A dead unit stays at 0 health when its maximum grows.
                if (currentHealth > 0f)
                {
                    currentHealth += Mathf.Max(stats.maximumHealth - previousStats.maximumHealth, 0f);
                }
                // Armor compares the floored maximums, matching ArmorMax, so a maximum that was
                // negative counts as 0.
                currentArmor += Mathf.Max(Mathf.Max(stats.armorMax, 0f) - Mathf.Max(previousStats.armorMax, 0f), 0f);
                currentShield += Mathf.Max(stats.shieldCap - previousStats.shieldCap, 0f);
            }
            // Direct field writes: clamped to the new maximums (e.g. 110 health with the maximum
            // down to 100 becomes 100), and no change events fire.
            currentHealth = Mathf.Clamp(currentHealth, 0f, MaximumHealth);
            currentArmor = Mathf.Clamp(currentArmor, 0f, ArmorMax);
            currentShield = Mathf.Clamp(currentShield, 0f, ShieldCap);
            currentEnergy = Mathf.Clamp(currentEnergy, 0f, MaximumEnergy);

            // Compared against the type read at the start of this recalculation.
            if (previousEnergyType != energyType)
            {
                OnEnergyTypeChanged?.Invoke(this, previousEnergyType, energyType);
            }
        }

        private void AddResistance(string elementalTypeID, float value)
        {
            float current;
            // A missing type starts from 0, so values add up, e.g. 10 from the class and 15 from a
            // modifier give 25.
            elementalResistances.TryGetValue(elementalTypeID, out current);
            elementalResistances[elementalTypeID] = current + value;
        }

        private void AddPowerModifiers(List<PowerModifier> list, string[] modifierIDs)
        {
            foreach (var modifierID in modifierIDs ?? new string[0])
            {
                if (Game.HasPowerModifier(modifierID))
                {
                    list.Add(Game.GetPowerModifier(modifierID));
                }
            }
        }

        private void AddUnitModifiers(List<UnitModifier> list, string[] modifierIDs)
        {
            foreach (var modifierID in modifierIDs ?? new string[0])
            {
                if (Game.HasUnitModifier(modifierID))
                {
                    list.Add(Game.GetUnitModifier(modifierID));
                }
            }
        }

        private bool AppliesTo(UnitModifierData data)
        {
            // A modifier with no tags applies to every unit; otherwise the unit must carry all of
            // them.
            return data.tags == null || data.tags.Length == 0 || tags.IsSupersetOf(data.tags);
        }

        // Every unit modifier on the unit, with the category it counts in.
        private List<UnitModifier> GetUnitModifiers(List<Equipment> equipped)
        {
            // Flattened across the categories; the category itself is not kept in this list.
            var all = new List<UnitModifier>();
            foreach (var pair in GetCategorizedUnitModifiers(equipped))
            {
                all.AddRange(pair.Value);
            }
            return all;
        }

        private Dictionary<ModifiedValue.Category, List<UnitModifier>> GetCategorizedUnitModifiers(List<Equipment> equipped)
        {
            var heroPerkModifiers = new List<UnitModifier>();
            foreach (var heroPerk in heroPerks)
            {
                AddUnitModifiers(heroPerkModifiers, heroPerk.unitModifiers);
            }
            var levelUpModifiers = new List<UnitModifier>();
            for (int level = 2; level <= CurrentLevel; level++)
            {
                AddUnitModifiers(levelUpModifiers, GetLevelUpData(level).unitModifiers);
            }
            var equipmentModifiers = new List<UnitModifier>();
            foreach (var e in equipped)
            {
                foreach (var trait in e.Traits)
                {
                    equipmentModifiers.AddRange(trait.UnitModifiers);
                }
            }
            var otherModifiers = new List<UnitModifier>();
            // The unit data's own modifiers, then traits' and effects' modifiers, all in the Other
            // category.
            AddUnitModifiers(otherModifiers, unitData.unitModifiers);
            foreach (var unitTrait in traits)
            {
                otherModifiers.AddRange(unitTrait.Trait.UnitModifiers);
            }
            foreach (var unitEffect in effects)
            {
                otherModifiers.AddRange(unitEffect.Effect.UnitModifiers);
            }
            return new Dictionary<ModifiedValue.Category, List<UnitModifier>>
            {
                { ModifiedValue.Category.HeroPerks, heroPerkModifiers },
                { ModifiedValue.Category.LevelUp, levelUpModifiers },
                { ModifiedValue.Category.Equipment, equipmentModifiers },
                { ModifiedValue.Category.Other, otherModifiers },
            };
        }

        // The stats from the class data, the level ups, and the modifiers (with the given equipment).
        private Stats BuildStats(List<Equipment> equipped)
        {
            // Class values form the bases, except armor damage power and time damage power, which
            // start at 100, and armor weaken, which starts at 0.
            var s = new Stats
            {
                maximumHealth = unitClassData.health,
                armorMax = unitClassData.armorMax,
                shieldCap = unitClassData.shieldCap,
                maximumEnergy = unitClassData.energyMaximumAmount,
                damage = unitClassData.damage,
                armorDamagePower = 100f,
                timeDamagePower = 100f,
                defense = unitClassData.defense,
                healthDefense = unitClassData.healthDefense,
                armorDefense = unitClassData.armorDefense,
                shieldDefense = unitClassData.shieldDefense,
                interruptDefense = unitClassData.interruptDefense,
                criticalDefense = unitClassData.criticalDefense,
                speed = unitClassData.speed,
                initiative = unitClassData.initiative,
                armorWeaken = 0f,
            };

            // Each reached level adds its stat gains as absolute LevelUp modifiers; the entries
            // are never null by CurrentLevel's clamp.
            for (int level = 2; level <= CurrentLevel; level++)
            {
                var levelUp = GetLevelUpData(level);
                s.maximumHealth.AddAbsoluteModifier(levelUp.health, ModifiedValue.Category.LevelUp);
                s.armorMax.AddAbsoluteModifier(levelUp.armor, ModifiedValue.Category.LevelUp);
                s.shieldCap.AddAbsoluteModifier(levelUp.shield, ModifiedValue.Category.LevelUp);
                s.maximumEnergy.AddAbsoluteModifier(levelUp.energy, ModifiedValue.Category.LevelUp);
                s.damage.AddAbsoluteModifier(levelUp.damagePower, ModifiedValue.Category.LevelUp);
                s.armorDamagePower.AddAbsoluteModifier(levelUp.armorDamagePower, ModifiedValue.Category.LevelUp);
                s.timeDamagePower.AddAbsoluteModifier(levelUp.timeDamagePower, ModifiedValue.Category.LevelUp);
            }

            // Each applying modifier adds its percent and absolute parts to each stat in its own
            // category.
            foreach (var pair in GetCategorizedUnitModifiers(equipped))
            {
                var category = pair.Key;
                foreach (var modifier in pair.Value)
                {
                    var d = modifier.ModifierData;
                    if (!AppliesTo(d))
                    {
                        continue;
                    }
                    s.maximumHealth.AddModifiers(d.modHealthPercent, d.modHealthAbsolute, category);
                    s.armorMax.AddModifiers(d.modArmorMaxPercent, d.modArmorMaxAbsolute, category);
                    s.shieldCap.AddModifiers(d.modShieldCapPercent, d.modShieldCapAbsolute, category);
                    s.maximumEnergy.AddModifiers(d.modEnergyMaximumPercent, d.modEnergyMaximumAbsolute, category);
                    s.damage.AddModifiers(d.modDamagePercent, d.modDamageAbsolute, category);
                    s.armorDamagePower.AddModifiers(d.modArmorDamagePowerPercent, d.modArmorDamagePowerAbsolute, category);
                    s.timeDamagePower.AddModifiers(d.modTimeDamagePowerPercent, d.modTimeDamagePowerAbsolute, category);
                    s.defense.AddModifiers(d.modDefensePercent, d.modDefenseAbsolute, category);
                    s.healthDefense.AddModifiers(d.modHealthDefensePercent, d.modHealthDefenseAbsolute, category);
                    s.armorDefense.AddModifiers(d.modArmorDefensePercent, d.modArmorDefenseAbsolute, category);
                    s.shieldDefense.AddModifiers(d.modShieldDefensePercent, d.modShieldDefenseAbsolute, category);
                    s.interruptDefense.AddModifiers(d.modInterruptDefensePercent, d.modInterruptDefenseAbsolute, category);
                    s.criticalDefense.AddModifiers(d.modCriticalDefensePercent, d.modCriticalDefenseAbsolute, category);
                    s.speed.AddModifiers(d.modSpeedPercent, d.modSpeedAbsolute, category);
                    s.initiative.AddModifiers(d.modInitiativePercent, d.modInitiativeAbsolute, category);
                }
            }

            // An effect that weakens armor lowers the armor maximum by as much.
            foreach (var unitEffect in effects)
            {
                // Negative values count as 0. E.g. an armor maximum of 50 with a weaken of 20
                // gives 30 and an ArmorWeaken of 20; a weaken of 60 gives −10, which ArmorMax
                // reports as 0.
                var weaken = Mathf.Max(unitEffect.Effect.EffectData.armorWeakenAbsolute, 0f);
                s.armorMax.AddAbsoluteModifier(-weaken, ModifiedValue.Category.Other);
                s.armorWeaken.AddAbsoluteModifier(weaken, ModifiedValue.Category.Other);
            }
            return s;
        }

        // Sort the effects into the lists the combat asks for, and read their flags.
        private void RecalculateEffectValues()
        {
            guardingEffects = new GameElementCollection<UnitEffect>();
            overwatchEffects = new GameElementCollection<UnitEffect>();
            returnFireEffects = new GameElementCollection<UnitEffect>();
            cancellableEffects = new GameElementCollection<UnitEffect>();
            armorGainingEffects = new GameElementCollection<UnitEffect>();
            energyDamageTransferEffects = new GameElementCollection<UnitEffect>();
            energyDamageAbsorptionEffects = new GameElementCollection<UnitEffect>();
            reflectDamage = 0f;
            reflectDamageReduction = 0f;
            isImmuneToCriticalHit = isRecoveryPrevented = isImmuneToForceInterrupt = false;
            isUntargetable = isImmuneToRedirectTarget = isImmuneToStaggerChange = false;

            foreach (var unitEffect in effects)
            {
                var data = unitEffect.Effect.EffectData;
                if (data.guarded) guardingEffects.Add(unitEffect);
                if (Game.HasPower(data.overwatchPower)) overwatchEffects.Add(unitEffect);
                if (Game.HasPower(data.returnFirePower)) returnFireEffects.Add(unitEffect);
                if (data.cancelledAfterNumAttacks > 0) cancellableEffects.Add(unitEffect);
                if (data.armorGainAbsolute > 0f) armorGainingEffects.Add(unitEffect);
                // An effect without an energy type counts for any unit; otherwise it must match
                // the unit's energy type.
                bool energyMatches = string.IsNullOrEmpty(data.energyType) || (energyType != null && energyType.id == data.energyType);
                if (energyMatches && (data.energyDamageTransfer != 0f || unitEffect.Effect.EnergyElementalDamageTransferTypes.Count > 0))
                {
                    energyDamageTransferEffects.Add(unitEffect);
                }
                if (energyMatches && (data.energyDamageAbsorption != 0f || unitEffect.Effect.EnergyElementalDamageAbsorptionTypes.Count > 0))
                {
                    energyDamageAbsorptionEffects.Add(unitEffect);
                }
                // Summed over all effects, so two effects of 10 give 20.
                reflectDamage += data.reflectDamage;
                reflectDamageReduction += data.reflectDamageReduction;
                isImmuneToCriticalHit |= data.immuneToCriticalHit;
                isRecoveryPrevented |= data.preventsRecovery;
                isImmuneToForceInterrupt |= data.immuneToForceInterrupt;
                isUntargetable |= data.isUntargetable;
                isImmuneToRedirectTarget |= data.immuneToRedirectTarget;
                isImmuneToStaggerChange |= data.immuneToStaggerChange;
            }
        }

        // The unit's powers: its class's, its own, its levels', its modifiers' and its unlocked combos'.
        private void RecalculatePowers(List<string> addedPowers)
        {
            // Gathered in order: class powers, the unit's own, those of each reached level, then
            // those the modifiers add.
            var powerIDs = new List<string>(unitClassData.powers ?? new string[0]);
            powerIDs.AddRange(unitData.powers ?? new string[0]);
            for (int level = 2; level <= CurrentLevel; level++)
            {
                powerIDs.AddRange(GetLevelUpData(level).powers ?? new string[0]);
            }
            powerIDs.AddRange(addedPowers);

            var newPowers = new GameElementCollection<UnitPower>(p => p.Power.ID);
            foreach (var powerID in powerIDs)
            {
                // The first occurrence of an ID wins, and a power the unit already had keeps its
                // UnitPower object rather than getting a new one.
                if (Game.HasPower(powerID) && !newPowers.Has(powerID))
                {
                    newPowers.Add(powers.Has(powerID) ? powers[powerID] : new UnitPower(this, Game.GetPower(powerID)));
                }
            }
            foreach (var combo in unlockedCombos)
            {
                // A combo power whose ID is already in the set is not added again.
                if (combo.ComboPower != null && !newPowers.Has(combo.ComboPower.ID))
                {
                    newPowers.Add(powers.Has(combo.ComboPower.ID) ? powers[combo.ComboPower.ID] : new UnitPower(this, combo));
                }
            }

            var removed = new List<UnitPower>();
            var added = new List<UnitPower>();
            foreach (var unitPower in powers)
            {
                if (!newPowers.Has(unitPower.Power.ID))
                {
                    removed.Add(unitPower);
                }
            }
            foreach (var unitPower in newPowers)
            {
                if (!powers.Has(unitPower.Power.ID))
                {
                    added.Add(unitPower);
                }
                // Every kept or new power recalculates, so changed power modifiers reach it.
                unitPower.RecalculateValues();
            }
            // Refilled in place, so the collection returned by Powers stays the same object.
            powers.Clear();
            powers.Add(newPowers);
            // Events fire after the collection is replaced, removals first, so handlers see the
            // final powers.
            removed.ForEach(p => OnPowerRemoved?.Invoke(p));
            added.ForEach(p => OnPowerAdded?.Invoke(p));

            // Rebuilt from the class data; IDs the game doesn't know are skipped by GetPowers.
            autoStartPowers = GetPowers(unitClassData.autoStartPowers);
            autoEndPowers = GetPowers(unitClassData.autoEndPowers);
            autoDeathPowers = GetPowers(unitClassData.autoDeathPowers);
        }

        private List<Power> GetPowers(string[] powerIDs)
        {
            var list = new List<Power>();
            foreach (var powerID in powerIDs ?? new string[0])
            {
                if (Game.HasPower(powerID))
                {
                    list.Add(Game.GetPower(powerID));
                }
            }
            return list;
        }
        #endregion
    }
}
