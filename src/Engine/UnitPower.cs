/*
 * Builds the effective, per-unit view of a power. Each instance pairs a unit with a power, or with
 * a combo and its combo power, and flattens the power's data plus the unit's power modifiers into
 * fields that the read-only properties expose. RecalculateValues copies every value from the power
 * data and runs ApplyModifiers over four modifier lists in a fixed order. It then clamps and
 * rounds, expands scaled effects by unit level, attaches elemental effects and resolves energy
 * type data. Save and Load carry only the unit, power and combo references, and Load rebuilds
 * everything else. The combo helpers find the partner unit's instance of the same combo power by
 * scanning the squad.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Data;
using SRRWGameSave = Peltetix.SRRW.Engine.SRRWGameSave;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// Represents a unit's usage of a power. This contains lots of "derived" data makes use
    /// of game data and unit modifications.
    /// </summary>
    public class UnitPower : GameElement {
        // Save-able/persistant data
        private Unit unit;
        /// <summary>
        /// The power whose data RecalculateValues copies. For a combo this is the combo's
        /// ComboPower, so the two are always set together.
        /// </summary>
        private Power power;
        /// <summary>
        /// Null unless the instance was built from a combo or loaded with one. IsComboPower and
        /// every combo helper test this field, and FindComboLink reads its primary and secondary
        /// unit IDs.
        /// </summary>
        private Combo combo;

        // Derived data
        private HashSet<string> tags;

        /// <summary>
        /// These start as the power data's integers. Modifiers may set or shift executionTime,
        /// executionCap, warmupTime and cooldownTime, but executionMin keeps its data value and
        /// serves only as the lower clamp applied after all modifiers.
        /// </summary>
        private int executionTime;
        private int executionMin;
        private int executionCap;
        private int warmupTime;
        private int cooldownTime;

        /// <summary>
        /// Kept as ModifiedValue so percentage and absolute modifiers can stack. The threshold is
        /// rounded to a whole number once every modifier is in, and IsInterruptable compares that
        /// rounded value against zero.
        /// </summary>
        private ModifiedValue interruptThreshold;
        private ModifiedValue interruptDamagePercentRetained;
        private bool isImmuneToForceInterrupt;
        private ModifiedValue timeDamageDefense;
        
        /// <summary>
        /// Enum fields are parsed from the data's strings through ToEnum, with the fallbacks passed
        /// in RecalculateValues. Modifiers replace them only when they supply a non-empty string.
        /// </summary>
        private Power.PowerRange range;
        private Power.PowerTarget target;
        private Power.PowerHostility hostility;
        private bool captureHero;
        private Power.PowerTargetRedirection redirectTarget;
        private Power.PowerAttackRedirection redirectAttacks;
        private bool immuneToRedirect;
        /// <summary>
        /// Plain integers that each matching modifier adds to. No modifier option sets them
        /// outright.
        /// </summary>
        private int squadFocusCost;
        private int squadFocusGained;
        private int criticalSquadFocusGained;
        private bool positionFrontOnly;
        private Power.MoveType moveSource;
        private Power.MoveType moveTarget;
        private bool noFirstStrike;
        private bool noCancel;
        private bool isSuicide;
        private bool freePower;
        private bool retreat;
        /// <summary>
        /// energyType holds only the ID from the data. energyTypeData is looked up from it at the
        /// end of RecalculateValues, and EnergyUse returns 0 when that lookup gave null.
        /// </summary>
        private string energyType;
        private EnergyTypeData energyTypeData;
        /// <summary>
        /// Raw energy cost with stacked modifiers. EnergyUse turns it into a whole amount, rounding
        /// in the direction the energy type asks for.
        /// </summary>
        private ModifiedValue energyUse;
        private PowerData.EnergyToggleType energyActivationType;
        private float energyActivationAmount;
        private PowerData.EnergyToggleType energyDeactivationType;
        private float energyDeactivationAmount;

        /// <summary>
        /// numAttacks can be set or shifted by modifiers. silenced starts from the data's
        /// beginsSilenced flag, and modifiers may switch it on or off.
        /// </summary>
        private int numAttacks;
        private bool silenced;

        /// <summary>
        /// Damage, gain and heal values pass the caller's modifier category to AddModifiers, so
        /// each contribution is recorded under the list it came from. The plain float percentages
        /// and piercing values are either summed or overridden directly.
        /// </summary>
        private ModifiedValue damageMin;
        private ModifiedValue damageMax;
        private float healthDamageModPercent;
        private ModifiedValue interruptDamageMin;
        private ModifiedValue interruptDamageMax;
        private ModifiedValue armorGain;
        private float armorPiercingPercent;
        private float armorPiercingAbsolute;
        private ModifiedValue armorDamageMin;
        private ModifiedValue armorDamageMax;
        private ModifiedValue shieldGain;
        private ModifiedValue shieldGainPercent;
        private float shieldPiercingPercent;
        private float shieldDamageModPercent;
        private ModifiedValue heal;
        /// <summary>
        /// Unlike most values in this group, timeDamage and timeBoost always record their modifiers
        /// under Category.Other.
        /// </summary>
        private ModifiedValue timeDamage;
        private ModifiedValue timeBoost;
        
        /// <summary>
        /// Three parallel lists that share one index per elemental type: the type, its damage and
        /// the effects it applies. Every addition or removal must touch all three at the same
        /// position, or GetElementalDamage and GetElementalEffects would read the entry of a
        /// different type.
        /// </summary>
        private GameElementCollection<ElementalType> elementalTypes;
        private List<ModifiedValue> elementalDamage;
        private List<GameElementCollection<Effect>> elementalEffects;
        
        /// <summary>
        /// Only vulnerability IDs the game knows are kept. energyTargetType may be replaced by a
        /// modifier, which is why energyTargetTypeData is resolved only after all modifiers have
        /// run.
        /// </summary>
        private GameElementCollection<Vulnerability> vulnerabilities;
        private string energyTargetType;
        private EnergyTypeData energyTargetTypeData;
        private float energyDamagePercent;
        private float energyDamageAbsolute;
        private float energyGainPercent;
        private float energyGainAbsolute;
        
        /// <summary>
        /// Each applied-effect group is a resolved collection plus a list of scaled effect IDs. The
        /// scaled IDs are expanded into the collection by unit level only after the modifiers,
        /// because a modifier can replace the ID list. Each cancel group holds specific effects
        /// plus a tag set.
        /// </summary>
        private bool tetherAllEffects;
        private GameElementCollection<Effect> effectsApplied;
        private List<string> scaledEffects;
        private GameElementCollection<Effect> effectsCancelled;
        private HashSet<string> cancelledEffectTags;
        private GameElementCollection<Effect> sourceEffectsApplied;
        private List<string> scaledSourceEffects;
        private GameElementCollection<Effect> sourceEffectsCancelled;
        private HashSet<string> cancelledSourceEffectTags;
        private GameElementCollection<Effect> allyEffectsApplied;
        private List<string> scaledAllyEffects;
        private GameElementCollection<Effect> allyEffectsCancelled;
        private HashSet<string> cancelledAllyEffectTags;
        private GameElementCollection<Effect> enemyEffectsCancelled;
        private HashSet<string> cancelledEnemyEffectTags;
        /// <summary>
        /// A plain list, so duplicates survive additions, and each remove drops one occurrence per
        /// listed ID.
        /// </summary>
        private List<string> summonUnitIDs;
        private int summonMax;
        
        /// <summary>
        /// Powers switched on or off when this power is used. A modifier can clear either list
        /// before adding and removing entries.
        /// </summary>
        private GameElementCollection<Power> activatesPowersOnUse;
        private GameElementCollection<Power> deactivatesPowersOnUse;
        
        /// <summary>
        /// For transfer values, a modifier's non-zero set value replaces the whole ModifiedValue
        /// with one built from that float, and its mod is then added as an absolute modifier.
        /// </summary>
        private ModifiedValue transferHealthPercent;
        private ModifiedValue transferShieldPercent;
        private ModifiedValue transferArmorPercent;
        private ModifiedValue transferEnergyPercent;
        private ModifiedValue transferHealthAbsolute;
        private ModifiedValue transferShieldAbsolute;
        private ModifiedValue transferArmorAbsolute;
        private ModifiedValue transferEnergyAbsolute;
        
        /// <summary>
        /// Critical-hit variants, kept as public fields that also have read-only properties.
        /// RecalculateValues reassigns every one of them, so a value written from outside lasts
        /// only until the next recalculation.
        /// </summary>
        public float criticalDamageBonusPercent;
        public float criticalHealthDamageModPercent;
        public float criticalArmorPiercingPercent;
        public float criticalArmorPiercingAbsolute;
        public ModifiedValue criticalArmorDamageMin;
        public ModifiedValue criticalArmorDamageMax;
        public float criticalShieldPiercingPercent;
        public float criticalShieldDamageModPercent;
        public Power.PowerTargetRedirection criticalRedirectTarget;
        public Power.MoveType criticalMoveTarget;
        public GameElementCollection<Effect> criticalEffects;
        public List<string> criticalScaledEffects;
        public HashSet<string> criticalCancelEffectsByTag;
        public ModifiedValue criticalTransferHealthPercent;
        public ModifiedValue criticalTransferShieldPercent;
        public ModifiedValue criticalTransferArmorPercent;
        public ModifiedValue criticalTransferHealthAbsolute;
        public ModifiedValue criticalTransferShieldAbsolute;
        public ModifiedValue criticalTransferArmorAbsolute;
        public GameElementCollection<Vulnerability> criticalVulnerabilities;

        /// <summary>
        /// Stagger changes are integers summed across the matching modifiers.
        /// </summary>
        public int sourceStaggerChange;
        public int targetStaggerChange;
        public int criticalTargetStaggerChange;

        /// <summary>
        /// The identity is the unit ID and power ID joined by an underscore. Values are computed at
        /// once, so unit and power must already be usable by RecalculateValues. The unit's modifier
        /// lists may be null, which ApplyModifiers skips.
        /// </summary>
        public UnitPower(Unit unit, Power power) : base(unit, unit.ID + "_" + power.ID) {
            this.unit = unit;
            this.power = power;
            RecalculateValues();
        }

        /// <summary>
        /// Combo form. The ID uses the combo's ID, and power is taken from combo.ComboPower, so
        /// every derived value comes from the combo power's data.
        /// </summary>
        public UnitPower(Unit unit, Combo combo) : base(unit, unit.ID + "_" + combo.ID) {
            this.unit = unit;
            this.combo = combo;
            this.power = combo.ComboPower;
            RecalculateValues();
        }

        /// <summary>
        /// Leaves every field unset. Load must run before any property or RecalculateValues is
        /// used, since RecalculateValues reads both power and unit.
        /// </summary>
        public UnitPower(IGameContext context) : base(context) {
        }

        /// <summary>
        /// Save data carries only the unit, power and combo. Base state is restored first, then
        /// every derived field is rebuilt from current game data and the unit's current modifiers
        /// rather than from saved numbers. The argument must be a UnitPowerSave, because the result
        /// of the as-cast is dereferenced.
        /// </summary>
        public override void Load(SRRWGameSave.GameElementSave save) {
            base.Load(save);

            var s = save as SRRWGameSave.UnitPowerSave;
            this.unit = s.LoadUnit();
            this.power = s.LoadPower();
            this.combo = s.LoadCombo();

            RecalculateValues();
        }

        /// <summary>
        /// Mirror of Load. Only the three references are written, and Load recomputes every derived
        /// value from them.
        /// </summary>
        public override void Save(SRRWGameSave.GameElementSave save) {
            base.Save(save);

            (save as SRRWGameSave.UnitPowerSave).SaveUnit(this.unit);
            (save as SRRWGameSave.UnitPowerSave).SavePower(this.power);
            (save as SRRWGameSave.UnitPowerSave).SaveCombo(this.combo);
        }

        public Unit Unit {
            get { return unit; }
        }

        public Power Power {
            get { return power; }
        }

        public Combo Combo {
            get { return combo; }
        }

        /// <summary>
        /// True exactly when a combo was supplied. The other combo helpers all start from this
        /// test.
        /// </summary>
        public bool IsComboPower {
            get { return combo != null; }
        }

        /// <summary>
        /// The live tag set after modifiers. RecalculateValues replaces it with a new set on each
        /// call, so a reference a caller keeps goes stale after a recalculation.
        /// </summary>
        public HashSet<string> Tags {
            get { return this.tags; }
        }

        public int ExecutionTime {
            get { return executionTime; }
        }

        public int WarmupTime {
            get { return warmupTime; }
        }

        public int CooldownTime {
            get { return cooldownTime; }
        }

        /// <summary>
        /// Reads the rounded threshold. A power whose modified threshold rounds to 0, for example
        /// 0.4, counts as not interruptable.
        /// </summary>
        public bool IsInterruptable {
            get { return interruptThreshold > 0; }
        }

        /// <summary>
        /// The conversion from ModifiedValue to float yields the modified, rounded threshold.
        /// </summary>
        public float InterruptThreshold {
            get { return interruptThreshold; }
        }

        public float InterruptDamagePercentRetained {
            get { return interruptDamagePercentRetained; }
        }

        public bool IsImmuneToForceInterrupt {
            get { return isImmuneToForceInterrupt; }
        }

        public int ExecutionMin {
            get { return executionMin; }
        }

        public int ExecutionCap {
            get { return executionCap; }
        }

        public float TimeDamageDefense {
            get { return timeDamageDefense; }
        }

        public Power.PowerRange Range {
            get { return range; }
        }

        public Power.PowerTarget Target {
            get { return target; }
        }

        public Power.PowerHostility Hostility {
            get { return hostility; }
        }

        public bool CaptureHero {
            get { return captureHero; }
        }

        public Power.PowerTargetRedirection RedirectTarget {
            get { return redirectTarget; }
        }

        public Power.PowerAttackRedirection RedirectAttacks {
            get { return redirectAttacks; }
        }

        public bool ImmuneToRedirect {
            get { return immuneToRedirect; }
        }

        public int SquadFocusCost {
            get { return squadFocusCost; }
        }

        public int SquadFocusGained {
            get { return squadFocusGained; }
        }

        public int CriticalSquadFocusGained {
            get { return criticalSquadFocusGained; }
        }

        public Power.MoveType MoveSource {
            get { return moveSource; }
        }

        public Power.MoveType MoveTarget {
            get { return moveTarget; }
        }

        public bool PositionFrontOnly {
            get { return positionFrontOnly; }
        }

        public bool NoFirstStrike {
            get { return noFirstStrike; }
        }

        public bool NoCancel {
            get { return noCancel; }
        }

        public bool IsSuicide {
            get { return isSuicide; }
        }

        public bool FreePower {
            get { return freePower; }
        }

        public bool Retreat {
            get { return retreat; }
        }

        public EnergyTypeData EnergyType {
            get { return energyTypeData; }
        }

        /// <summary>
        /// Returns 0 when energyType named no known energy type. Otherwise the modified cost
        /// becomes a whole amount: 2.4 gives 2 when the type's roundUp is false and 3 when it is
        /// true.
        /// </summary>
        public float EnergyUse {
            get {
                if (energyTypeData == null) {
                    return 0;
                }

                if (!energyTypeData.roundUp) {
                    return MathExtensions.Floor(energyUse.Value);
                }

                return MathExtensions.Ceil(energyUse.Value);
            }
        }

        public PowerData.EnergyToggleType EnergyActivationType {
            get { return energyActivationType; }
        }

        public float EnergyActivationAmount {
            get { return energyActivationAmount; }
        }

        public PowerData.EnergyToggleType EnergyDeactivationType {
            get { return energyDeactivationType; }
        }

        public float EnergyDeactivationAmount {
            get { return energyDeactivationAmount; }
        }

        public int NumAttacks {
            get { return numAttacks; }
        }

        public bool Silenced {
            get { return silenced; }
        }

        public float DamageMin {
            get { return damageMin; }
        }

        public float DamageMax {
            get { return damageMax; }
        }

        public float HealthDamageModPercent {
            get { return healthDamageModPercent; }
        }

        public float InterruptDamageMin {
            get { return interruptDamageMin; }
        }

        public float InterruptDamageMax {
            get { return interruptDamageMax; }
        }

        public float ArmorGain {
            get { return armorGain; }
        }

        public float ArmorPiercingPercent {
            get { return armorPiercingPercent; }
        }

        public float ArmorPiercingAbsolute {
            get { return armorPiercingAbsolute; }
        }

        public float ArmorDamageMin {
            get { return armorDamageMin; }
        }

        public float ArmorDamageMax {
            get { return armorDamageMax; }
        }

        public float ShieldGain {
            get { return shieldGain; }
        }

        public float ShieldGainPercent {
            get { return shieldGainPercent; }
        }

        public float ShieldPiercingPercent {
            get { return shieldPiercingPercent; }
        }

        public float ShieldDamageModPercent {
            get { return shieldDamageModPercent; }
        }

        public float Heal {
            get { return heal; }
        }

        public float TimeDamage {
            get { return timeDamage; }
        }

        public float TimeBoost {
            get { return timeBoost; }
        }

        /// <summary>
        /// The types left after modifiers. Index i here matches index i in the damage and effect
        /// lists read by GetElementalDamage and GetElementalEffects.
        /// </summary>
        public GameElementCollection<ElementalType> ElementalTypes {
            get { return elementalTypes; }
        }

        public GameElementCollection<Vulnerability> Vulnerabilities {
            get { return vulnerabilities; }
        }

        public EnergyTypeData EnergyTargetType {
            get { return energyTargetTypeData; }
        }

        public float EnergyDamagePercent {
            get { return energyDamagePercent; }
        }

        public float EnergyDamageAbsolute {
            get { return energyDamageAbsolute; }
        }

        public float EnergyGainPercent {
            get { return energyGainPercent; }
        }

        public float EnergyGainAbsolute {
            get { return energyGainAbsolute; }
        }

        public bool TetherAllEffects {
            get { return tetherAllEffects; }
        }

        /// <summary>
        /// The collections returned here and below are the live instances. RecalculateValues builds
        /// new ones on each call, so a reference held across a recalculation no longer reflects the
        /// power.
        /// </summary>
        public GameElementCollection<Effect> EffectsApplied {
            get { return effectsApplied; }
        }

        public GameElementCollection<Effect> EffectsCancelled {
            get { return effectsCancelled; }
        }
        
        public HashSet<string> CancelledEffectTags {
            get { return cancelledEffectTags; }
        }

        public GameElementCollection<Effect> SourceEffectsApplied {
            get { return sourceEffectsApplied; }
        }

        public GameElementCollection<Effect> SourceEffectsCancelled {
            get { return sourceEffectsCancelled; }
        }

        public HashSet<string> CancelledSourceEffectTags {
            get { return cancelledSourceEffectTags; }
        }
        
        public GameElementCollection<Effect> AllyEffectsApplied {
            get { return allyEffectsApplied; }
        }

        public GameElementCollection<Effect> AllyEffectsCancelled {
            get { return allyEffectsCancelled; }
        }

        public HashSet<string> CancelledAllyEffectTags {
            get { return cancelledAllyEffectTags; }
        }

        public GameElementCollection<Effect> EnemyEffectsCancelled {
            get { return enemyEffectsCancelled; }
        }

        public HashSet<string> CancelledEnemyEffectTags {
            get { return cancelledEnemyEffectTags; }
        }

        /// <summary>
        /// May contain duplicates, since additions from modifiers are not checked against the
        /// existing IDs.
        /// </summary>
        public List<string> SummonUnitIDs {
            get { return summonUnitIDs; }
        }

        public int SummonMax {
            get { return summonMax; }
        }

        public GameElementCollection<Power> ActivatesPowersOnUse {
            get { return activatesPowersOnUse; }
        }

        public GameElementCollection<Power> DeactivatesPowersOnUse {
            get { return deactivatesPowersOnUse; }
        }

        public float TransferHealthPercent {
            get { return transferHealthPercent; }
        }

        public float TransferShieldPercent {
            get { return transferShieldPercent; }
        }

        public float TransferArmorPercent {
            get { return transferArmorPercent; }
        }

        public float TransferEnergyPercent {
            get { return transferEnergyPercent; }
        }

        public float TransferHealthAbsolute {
            get { return transferHealthAbsolute; }
        }

        public float TransferShieldAbsolute {
            get { return transferShieldAbsolute; }
        }

        public float TransferArmorAbsolute {
            get { return transferArmorAbsolute; }
        }

        public float TransferEnergyAbsolute {
            get { return transferEnergyAbsolute; }
        }

        public float CriticalDamageBonusPercent {
            get { return criticalDamageBonusPercent; }
        }

        public float CriticalHealthDamageModPercent {
            get { return criticalHealthDamageModPercent; }
        }

        public float CriticalArmorPiercingPercent {
            get { return criticalArmorPiercingPercent; }
        }

        public float CriticalArmorPiercingAbsolute {
            get { return criticalArmorPiercingAbsolute; }
        }

        public float CriticalArmorDamageMin {
            get { return criticalArmorDamageMin; }
        }

        public float CriticalArmorDamageMax {
            get { return criticalArmorDamageMax; }
        }

        public float CriticalShieldPiercingPercent {
            get { return criticalShieldPiercingPercent; }
        }

        public float CriticalShieldDamageModPercent {
            get { return criticalShieldDamageModPercent; }
        }

        public Power.PowerTargetRedirection CriticalRedirectTarget {
            get { return criticalRedirectTarget; }
        }

        public Power.MoveType CriticalMoveTarget {
            get { return criticalMoveTarget; }
        }

        public GameElementCollection<Effect> CriticalEffects {
            get { return criticalEffects; }
        }

        public HashSet<string> CriticalCancelEffectsByTag {
            get { return criticalCancelEffectsByTag; }
        }

        public float CriticalTransferHealthPercent {
            get { return criticalTransferHealthPercent; }
        }

        public float CriticalTransferShieldPercent {
            get { return criticalTransferShieldPercent; }
        }

        public float CriticalTransferArmorPercent {
            get { return criticalTransferArmorPercent; }
        }

        public float CriticalTransferHealthAbsolute {
            get { return criticalTransferHealthAbsolute; }
        }

        public float CriticalTransferShieldAbsolute {
            get { return criticalTransferShieldAbsolute; }
        }

        public float CriticalTransferArmorAbsolute {
            get { return criticalTransferArmorAbsolute; }
        }

        public GameElementCollection<Vulnerability> CriticalVulnerabilities {
            get { return criticalVulnerabilities; }
        }

        public int SourceStaggerChange {
            get { return sourceStaggerChange; }
        }

        public int TargetStaggerChange {
            get { return targetStaggerChange; }
        }

        public int CriticalTargetStaggerChange {
            get { return criticalTargetStaggerChange; }
        }

        /// <summary>
        /// Finds the type's position in elementalTypes and reads the damage at the same index of
        /// the parallel list. A type this power does not deal returns 0 rather than failing.
        /// </summary>
        public float GetElementalDamage(ElementalType elementalType) {
            if (elementalTypes.Has(elementalType)) {
                var elementalTypeIndex = elementalTypes.IndexOf(elementalType);
                return elementalDamage[elementalTypeIndex];
            }
            return 0.0f;
        }

        /// <summary>
        /// For a dealt type, returns the live collection. For any other type, returns a new empty
        /// collection, so callers can iterate without a null check, but anything added to that
        /// empty result is not kept.
        /// </summary>
        public GameElementCollection<Effect> GetElementalEffects(ElementalType elementalType) {
            if (elementalTypes.Has(elementalType)) {
                var elementalTypeIndex = elementalTypes.IndexOf(elementalType);
                return elementalEffects[elementalTypeIndex];
            }
            return new GameElementCollection<Effect>();
        }

        /// <summary>
        /// When this unit is the primary, it returns its own unit. Otherwise it dereferences the
        /// partner from FindComboLink, so this call needs a combo power whose partner is present,
        /// as IsComboAvailable reports.
        /// </summary>
        public Unit GetPrimaryComboUnit() {
            if (IsPrimaryComboUnit()) {
                return unit;
            }

            return this.FindComboLink().unit;
        }

        /// <summary>
        /// Mirror of GetPrimaryComboUnit. When this unit is the primary, the partner returned by
        /// FindComboLink is the secondary.
        /// </summary>
        public Unit GetSecondaryComboUnit() {
            if (IsSecondaryComboUnit()) {
                return unit;
            }

            return this.FindComboLink().unit;
        }

        /// <summary>
        /// Compares this unit's ID with the combo's recorded primary ID. Returns false for a power
        /// that is not a combo.
        /// </summary>
        public bool IsPrimaryComboUnit() {
            return this.IsComboPower && unit.ID == combo.PrimaryUnitID;
        }

        public bool IsSecondaryComboUnit() {
            return this.IsComboPower && unit.ID == combo.SecondaryUnitID;
        }

        /// <summary>
        /// True when the partner unit currently sits in one of the squad's first six slots. Returns
        /// false for a power that is not a combo.
        /// </summary>
        public bool IsComboAvailable() {
            return this.FindComboLink() != null;
        }

        /// <summary>
        /// Picks the other side's unit ID, then walks squad slots 0 to 5, skipping empty ones. It
        /// returns the partner's UnitPower for the same combo power, looked up in the partner's
        /// Powers by the combo power's ID. A unit listed as neither primary nor secondary, or a
        /// partner outside those slots, yields null.
        /// </summary>
        public UnitPower FindComboLink() {
            string comboUnitID;
            if (IsPrimaryComboUnit()) {
                comboUnitID = combo.SecondaryUnitID;
            } else if (IsSecondaryComboUnit()) {
                comboUnitID = combo.PrimaryUnitID;
            } else {
                return null;
            }

            // Slots are read by index, so only positions 0 through 5 are searched, and the first
            // unit carrying the partner ID is used.
            for (var i = 0; i < 6; ++i) {
                var comboUnit = unit.Squad.GetUnitAtIndex(i);
                if (comboUnit != null && comboUnit.ID == comboUnitID) {
                    return comboUnit.Powers[combo.ComboPower.ID];
                }
            }

            return null;
        }

        /// <summary>
        /// Whenever data changes, this method must be called to update our derived values
        /// </summary>
        public void RecalculateValues() {
            // Copy over all base data and perform calculations, storing the results as
            // easily accessible values.
            // Other methods can replace these values to override what the power's base
            // data alone would do.
            tags = new HashSet<string>(power.PowerData.tags);
            
            // The tag set above is a fresh copy because ApplyModifiers adds and removes tags, and
            // later modifiers are matched against the result. executionTime starts from the data
            // and is clamped only after every modifier has run.
            executionTime = power.PowerData.execution;
            executionMin = power.PowerData.executionMin;
            executionCap = power.PowerData.executionCap;
            warmupTime = power.PowerData.warmup;
            cooldownTime = power.PowerData.cooldown;

            // interruptDamagePercentRetained and isImmuneToForceInterrupt have no modifier hook,
            // so they always equal the data values. The threshold and timeDamageDefense do take
            // modifiers.
            interruptThreshold = power.PowerData.interruptThreshold;
            interruptDamagePercentRetained = power.PowerData.interruptDamagePercentRetained;
            isImmuneToForceInterrupt = power.PowerData.isImmuneToForceInterrupt;
            timeDamageDefense = power.PowerData.timeDamageDefense;

            // Each string goes through ToEnum with the fallback shown as its second argument.
            // captureHero and retreat in this block have no modifier hook and keep their data
            // values.
            range = power.PowerData.range.ToEnum(Power.PowerRange.Any);
            target = power.PowerData.target.ToEnum(Power.PowerTarget.Single);
            hostility = power.PowerData.hostility.ToEnum(Power.PowerHostility.Enemy);
            captureHero = power.PowerData.captureHero;
            redirectTarget = power.PowerData.redirectTarget.ToEnum(Power.PowerTargetRedirection.None);
            redirectAttacks = power.PowerData.redirectAttacks.ToEnum(Power.PowerAttackRedirection.None);
            immuneToRedirect = power.PowerData.immuneToRedirect;
            // The squad focus totals restart from the data here, so additions made by modifiers on
            // an earlier call never carry over into this one.
            squadFocusCost = power.PowerData.squadFocusCost;
            squadFocusGained = power.PowerData.squadFocusGained;
            criticalSquadFocusGained = power.PowerData.criticalSquadFocusGained;
            positionFrontOnly = power.PowerData.positionFrontOnly;
            moveSource = power.PowerData.moveSource.ToEnum(Power.MoveType.None);
            moveTarget = power.PowerData.moveTarget.ToEnum(Power.MoveType.None);
            noFirstStrike = power.PowerData.noFirstStrike;
            noCancel = power.PowerData.noCancel;
            isSuicide = power.PowerData.isSuicide;
            freePower = power.PowerData.freePower;
            retreat = power.PowerData.retreat;
            // energyType is only an ID at this point, and its EnergyTypeData is looked up at the
            // end. The activation and deactivation settings take no modifiers.
            energyType = power.PowerData.energyType;
            energyUse = power.PowerData.energyUse;
            energyActivationType = power.PowerData.energyActivationTypeValue;
            energyActivationAmount = power.PowerData.energyActivationAmount;
            energyDeactivationType = power.PowerData.energyDeactivationTypeValue;
            energyDeactivationAmount = power.PowerData.energyDeactivationAmount;
            
            // silenced begins from beginsSilenced. A modifier's silence flag and then its
            // unsilence flag are applied in that order, so a modifier that sets both leaves the
            // power unsilenced.
            numAttacks = power.PowerData.numAttacks;
            silenced = power.PowerData.beginsSilenced;
            
            // Starting values for the damage and defence figures. The ModifiedValue entries
            // collect percent and absolute modifiers, while the plain float percentages and
            // piercing values are added to, or set, directly.
            damageMin = power.PowerData.damageMin;
            damageMax = power.PowerData.damageMax;
            healthDamageModPercent = power.PowerData.healthDamageModPercent;
            interruptDamageMin = power.PowerData.interruptDamageMin;
            interruptDamageMax = power.PowerData.interruptDamageMax;
            armorGain = power.PowerData.armorGain;
            armorPiercingPercent = power.PowerData.armorPiercingPercent;
            armorPiercingAbsolute = power.PowerData.armorPiercingAbsolute;
            armorDamageMin = power.PowerData.armorDamageMin;
            armorDamageMax = power.PowerData.armorDamageMax;
            shieldGain = power.PowerData.shieldGain;
            shieldGainPercent = power.PowerData.shieldGainPercent;
            shieldPiercingPercent = power.PowerData.shieldPiercingPercent;
            shieldDamageModPercent = power.PowerData.shieldDamageModPercent;
            heal = power.PowerData.heal;
            timeDamage = power.PowerData.timeDamage;
            timeBoost = power.PowerData.timeBoost;
            
            // The three parallel elemental lists are rebuilt empty so their indexes stay in step.
            // For each type ID and value pair, unknown types are skipped, and a repeated type
            // keeps its first damage value because the Has check turns away later duplicates.
            elementalTypes = new GameElementCollection<ElementalType>();
            elementalDamage = new List<ModifiedValue>();
            elementalEffects = new List<GameElementCollection<Effect>>();
            Game.ProcessElementalData(power.PowerData.elementalDamage, delegate (string id, float value) {
                if (Game.HasElementalType(id) && !elementalTypes.Has(id)) {
                    elementalTypes.Add(Game.GetElementalType(id));
                    elementalDamage.Add(value);
                    elementalEffects.Add(new GameElementCollection<Effect>());
                }
            });
            // Elemental effects are gathered into a dictionary keyed by elemental type ID rather
            // than straight into elementalEffects, because modifiers may still add or remove
            // damage types. The dictionary is matched to the surviving types after ApplyModifiers.
            // Unknown effect IDs are dropped, a repeated effect for the same type is added once,
            // and keys for types never dealt are simply never attached.
            var availableElementalEffects = new Dictionary<string, GameElementCollection<Effect>>();
            Game.ProcessElementalData(power.PowerData.elementalEffects, delegate (string id, string value) {
                if (Game.HasEffect(value)) {
                    if (!availableElementalEffects.ContainsKey(id)) {
                        availableElementalEffects[id] = new GameElementCollection<Effect>();
                    }
                    if (!availableElementalEffects[id].Has(value)) {
                        availableElementalEffects[id].Add(Game.GetEffect(value));
                    }
                }
            });

            // Only vulnerability IDs the game knows are kept. Every effect and power list below
            // uses the same filter before resolving through Game.
            vulnerabilities = new GameElementCollection<Vulnerability>();
            foreach (var vulnerabilityID in power.PowerData.vulnerabilities) {
                if (Game.HasVulnerability(vulnerabilityID)) {
                    vulnerabilities.Add(Game.GetVulnerability(vulnerabilityID));
                }
            }
            // A modifier may replace energyTargetType, so its EnergyTypeData is resolved only at
            // the end.
            energyTargetType = power.PowerData.energyTargetType;
            energyDamagePercent = power.PowerData.energyDamagePercent;
            energyDamageAbsolute = power.PowerData.energyDamageAbsolute;
            energyGainPercent = power.PowerData.energyGainPercent;
            energyGainAbsolute = power.PowerData.energyGainAbsolute;

            // Each applied-effect list resolves its IDs through Game and skips unknown ones. The
            // scaled ID lists are copied into new lists because a modifier's set values clear and
            // refill them.
            tetherAllEffects = power.PowerData.tetherAllEffects;
            effectsApplied = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.effects) {
                if (Game.HasEffect(effectID)) {
                    effectsApplied.Add(Game.GetEffect(effectID));
                }
            }
            scaledEffects = new List<string>(power.PowerData.scaledEffects);
            effectsCancelled = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.cancelEffects) {
                if (Game.HasEffect(effectID)) {
                    effectsCancelled.Add(Game.GetEffect(effectID));
                }
            }
            // Tag sets are new HashSets filled from the data, so a modifier's unions and removals
            // change only this instance.
            cancelledEffectTags = new HashSet<string>();
            cancelledEffectTags.UnionWith(power.PowerData.cancelEffectsByTag);
            sourceEffectsApplied = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.sourceEffects) {
                if (Game.HasEffect(effectID)) {
                    sourceEffectsApplied.Add(Game.GetEffect(effectID));
                }
            }
            scaledSourceEffects = new List<string>(power.PowerData.scaledSourceEffects);
            sourceEffectsCancelled = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.cancelSourceEffects) {
                if (Game.HasEffect(effectID)) {
                    sourceEffectsCancelled.Add(Game.GetEffect(effectID));
                }
            }
            cancelledSourceEffectTags = new HashSet<string>();
            cancelledSourceEffectTags.UnionWith(power.PowerData.cancelSourceEffectsByTag);
            allyEffectsApplied = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.allyEffects) {
                if (Game.HasEffect(effectID)) {
                    allyEffectsApplied.Add(Game.GetEffect(effectID));
                }
            }
            scaledAllyEffects = new List<string>(power.PowerData.scaledAllyEffects);
            allyEffectsCancelled = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.cancelAllyEffects) {
                if (Game.HasEffect(effectID)) {
                    allyEffectsCancelled.Add(Game.GetEffect(effectID));
                }
            }
            cancelledAllyEffectTags = new HashSet<string>();
            cancelledAllyEffectTags.UnionWith(power.PowerData.cancelAllyEffectsByTag);
            enemyEffectsCancelled = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.cancelEnemyEffects) {
                if (Game.HasEffect(effectID)) {
                    enemyEffectsCancelled.Add(Game.GetEffect(effectID));
                }
            }
            cancelledEnemyEffectTags = new HashSet<string>();
            cancelledEnemyEffectTags.UnionWith(power.PowerData.cancelEnemyEffectsByTag);
            // Copied into a new list so a modifier's AddRange and Remove calls leave the power
            // data's array untouched.
            summonUnitIDs = new List<string>(power.PowerData.summonUnitIDs);
            summonMax = power.PowerData.summonMax;

            // Activated and deactivated powers resolve through Game.HasPower and Game.GetPower,
            // and unknown IDs are dropped.
            activatesPowersOnUse = new GameElementCollection<Power>();
            foreach (var powerID in power.PowerData.activatesPowersOnUse) {
                if (Game.HasPower(powerID)) {
                    activatesPowersOnUse.Add(Game.GetPower(powerID));
                }
            }
            deactivatesPowersOnUse = new GameElementCollection<Power>();
            foreach (var powerID in power.PowerData.deactivatesPowersOnUse) {
                if (Game.HasPower(powerID)) {
                    deactivatesPowersOnUse.Add(Game.GetPower(powerID));
                }
            }

            // Transfer stats start from the data. A modifier with a non-zero set value replaces
            // them before its mod is added.
            transferHealthPercent = power.PowerData.transferHealthPercent;
            transferShieldPercent = power.PowerData.transferShieldPercent;
            transferArmorPercent = power.PowerData.transferArmorPercent;
            transferEnergyPercent = power.PowerData.transferEnergyPercent;
            transferHealthAbsolute = power.PowerData.transferHealthAbsolute;
            transferShieldAbsolute = power.PowerData.transferShieldAbsolute;
            transferArmorAbsolute = power.PowerData.transferArmorAbsolute;
            transferEnergyAbsolute = power.PowerData.transferEnergyAbsolute;

            // Critical values follow the same copy-then-modify pattern as the normal ones.
            criticalDamageBonusPercent = power.PowerData.criticalDamageBonusPercent;
            criticalHealthDamageModPercent = power.PowerData.criticalHealthDamageModPercent;
            criticalArmorPiercingPercent = power.PowerData.criticalArmorPiercingPercent;
            criticalArmorPiercingAbsolute = power.PowerData.criticalArmorPiercingAbsolute;
            criticalArmorDamageMin = power.PowerData.criticalArmorDamageMin;
            criticalArmorDamageMax = power.PowerData.criticalArmorDamageMax;
            criticalShieldPiercingPercent = power.PowerData.criticalShieldPiercingPercent;
            criticalShieldDamageModPercent = power.PowerData.criticalShieldDamageModPercent;
            criticalRedirectTarget = power.PowerData.criticalRedirectTarget.ToEnum(Power.PowerTargetRedirection.None);
            criticalMoveTarget = power.PowerData.criticalMoveTarget.ToEnum(Power.MoveType.None);
            criticalEffects = new GameElementCollection<Effect>();
            foreach (var effectID in power.PowerData.criticalEffects) {
                if (Game.HasEffect(effectID)) {
                    criticalEffects.Add(Game.GetEffect(effectID));
                }
            }
            // criticalScaledEffects is expanded into criticalEffects after the modifiers.
            // criticalCancelEffectsByTag is a fresh set so modifier changes stay local to this
            // instance.
            criticalScaledEffects = new List<string>(power.PowerData.criticalScaledEffects);
            criticalCancelEffectsByTag = new HashSet<string>(power.PowerData.criticalCancelEffectsByTag);
            criticalTransferHealthPercent = power.PowerData.criticalTransferHealthPercent;
            criticalTransferShieldPercent = power.PowerData.criticalTransferShieldPercent;
            criticalTransferArmorPercent = power.PowerData.criticalTransferArmorPercent;
            criticalTransferHealthAbsolute = power.PowerData.criticalTransferHealthAbsolute;
            criticalTransferShieldAbsolute = power.PowerData.criticalTransferShieldAbsolute;
            criticalTransferArmorAbsolute = power.PowerData.criticalTransferArmorAbsolute;
            criticalVulnerabilities = new GameElementCollection<Vulnerability>();
            foreach (var vulnerabilityID in power.PowerData.criticalVulnerabilities) {
                if (Game.HasVulnerability(vulnerabilityID)) {
                    criticalVulnerabilities.Add(Game.GetVulnerability(vulnerabilityID));
                }
            }

            // Stagger changes restart from the data, and each matching modifier then adds its
            // absolute change.
            sourceStaggerChange = power.PowerData.sourceStaggerChange;
            targetStaggerChange = power.PowerData.targetStaggerChange;
            criticalTargetStaggerChange = power.PowerData.criticalTargetStaggerChange;

            // Apply Modifiers
            ApplyModifiers(unit.HeroPerkPowerModifiers, ModifiedValue.Category.HeroPerks, availableElementalEffects);
            // The lists run in this order: hero perks, level-up, equipment, other. The order
            // matters because a later set value overrides an earlier one, and tags added or
            // removed by an earlier modifier decide whether a later one matches. The category
            // passed in labels the modifiers for values that use modifierCategory.
            ApplyModifiers(unit.LevelUpPowerModifiers, ModifiedValue.Category.LevelUp, availableElementalEffects);
            ApplyModifiers(unit.EquipmentPowerModifiers, ModifiedValue.Category.Equipment, availableElementalEffects);
            ApplyModifiers(unit.OtherPowerModifiers, ModifiedValue.Category.Other, availableElementalEffects);

            // Clamp values
            if (executionMin > 0) {
                // Zero means no minimum and no cap. The minimum is applied before the cap, so the
                // cap wins when they conflict: with executionTime 3, min 5 and cap 4, the time
                // becomes 5 and then 4.
                executionTime = executionTime.ClampMin(executionMin);
            }
            if (executionCap > 0) {
                executionTime = executionTime.ClampMax(executionCap);
            }

            // round interrupt threshold, damage min, and damage max
            interruptThreshold = Mathf.Round(interruptThreshold);
            // Both interrupt damage bounds are rounded as well, once all modifiers are in; for
            // example 7.6 becomes 8 and 7.4 becomes 7.
            interruptDamageMin = Mathf.Round(interruptDamageMin);
            interruptDamageMax = Mathf.Round(interruptDamageMax);

            // Apply Scaled Effects
            foreach (var scaledEffectID in scaledEffects) {
                // Scaled effects are expanded after ApplyModifiers because modifiers can replace
                // these ID lists. Each entry adds its effects only when the unit's level lies in
                // that entry's range, and the effects are appended to those already present.
                AddScaledEffects(scaledEffectID, effectsApplied);
            }
            foreach (var scaledEffectID in scaledSourceEffects) {
                AddScaledEffects(scaledEffectID, sourceEffectsApplied);
            }
            foreach (var scaledEffectID in scaledAllyEffects) {
                AddScaledEffects(scaledEffectID, allyEffectsApplied);
            }
            foreach (var scaledEffectID in criticalScaledEffects) {
                AddScaledEffects(scaledEffectID, criticalEffects);
            }

            // Attaches the gathered elemental effects to the types that survived the modifiers, at
            // the same index as in elementalTypes. Dictionary entries for types no longer dealt
            // are never attached.
            for (int i = 0, iend = elementalTypes.Count; i < iend; ++i) {
                var elementalTypeID = elementalTypes[i].ID;
                if (availableElementalEffects.ContainsKey(elementalTypeID)) {
                    elementalEffects[i].Add(availableElementalEffects[elementalTypeID]);
                }
            }

            // Resolved last because a modifier may have changed energyTargetType. EnergyUse treats
            // a null result for energyType as zero cost.
            energyTypeData = Game.GetEnergyTypeData(energyType);
            energyTargetTypeData = Game.GetEnergyTypeData(energyTargetType);
        }

        /// <summary>
        /// Looks up the scaled entry by ID. A missing entry, or a unit level outside the inclusive
        /// minimum-to-maximum range, adds nothing: with a range of 3 to 5, a level 5 unit gets the
        /// effects and a level 6 unit does not. Unknown effect IDs inside the entry are skipped.
        /// </summary>
        private void AddScaledEffects(string id, GameElementCollection<Effect> effects) {
            var scaledEffectData = Game.GetScaledEffectData(id);
            if (scaledEffectData != null && scaledEffectData.minimumLevel <= this.Unit.ActualLevel
                && this.Unit.ActualLevel <= scaledEffectData.maximumLevel) {
                foreach (var effectID in scaledEffectData.effects) {
                    if (Game.HasEffect(effectID)) {
                        effects.Add(Game.GetEffect(effectID));
                    }
                }
            }
        }

        /// <summary>
        /// Applies each modifier, in list order, to the derived fields. A modifier applies when it
        /// lists no tags or when every tag it lists is in the current tag set. The tags it removes
        /// or adds then change what later modifiers, in this list and the following ones, will
        /// match. A null list is skipped.
        /// </summary>
        private void ApplyModifiers(List<PowerModifier> powerModifiers, ModifiedValue.Category modifierCategory, Dictionary<string, GameElementCollection<Effect>> availableElementalEffects) {
            if (powerModifiers != null) {
                for (int i = 0, iend = powerModifiers.Count; i < iend; ++i) {
                    var modData = powerModifiers[i].ModifierData;

                    // If we have a superset of tags, then we add this modifier
                    if (modData.tags.Length == 0 || tags.IsSupersetOf(modData.tags)) {
                        // Removal runs before addition, so a tag named in both removeTags and
                        // addTags is present afterwards.
                        tags.ExceptWith(modData.removeTags);
                        tags.UnionWith(modData.addTags);

                        // In ModifyValue, a non-zero set value replaces the field with set plus
                        // mod, while a zero set value just adds mod. With executionTime 10, set 0
                        // and mod 2 give 12, while set 5 and mod 2 give 7.
                        ModifyValue(ref executionTime, modData.setExecution, modData.modExecution);
                        ModifyValue(ref executionCap, modData.setExecutionCap, modData.modExecutionCap);
                        ModifyValue(ref warmupTime, modData.setWarmup, modData.modWarmup);
                        ModifyValue(ref cooldownTime, modData.setCooldown, modData.modCooldown);

                        // These two record their modifiers under Category.Other whichever list is
                        // being applied, unlike the damage values below, which pass
                        // modifierCategory.
                        interruptThreshold.AddModifiers(modData.modInterruptThresholdPercent, modData.modInterruptThresholdAbsolute, ModifiedValue.Category.Other);
                        timeDamageDefense.AddModifiers(modData.modTimeDamageDefensePercent, modData.modTimeDamageDefenseAbsolute,ModifiedValue.Category.Other);

                        // SetEnum and the explicit checks below change an enum only when the
                        // modifier supplies a non-empty string, and they pass the current value as
                        // ToEnum's fallback.
                        SetEnum(ref range, modData.setRange);
                        SetEnum(ref target, modData.setTarget);
                        SetEnum(ref hostility, modData.setHostility);
                        if (!string.IsNullOrEmpty(modData.setRedirectTarget)) {
                            redirectTarget = modData.setRedirectTarget.ToEnum(redirectTarget);
                        }
                        if (!string.IsNullOrEmpty(modData.setRedirectAttacks)) {
                            redirectAttacks = modData.setRedirectAttacks.ToEnum(redirectAttacks);
                        }
                        // SetBool changes a flag only when the modifier's matching set flag is
                        // true, so a modifier can switch a flag off as well as on.
                        SetBool(ref immuneToRedirect, modData.setImmuneToRedirect, modData.immuneToRedirectValue);

                        // Squad focus values only accumulate. There is no set option for them.
                        squadFocusCost += modData.modSquadFocusCost;
                        squadFocusGained += modData.modSquadFocusGained;
                        criticalSquadFocusGained += modData.modCriticalSquadFocusGained;

                        SetEnum(ref moveSource, modData.setMoveSource);
                        SetEnum(ref moveTarget, modData.setMoveTarget);

                        SetBool(ref positionFrontOnly, modData.setPositionFrontOnly, modData.positionFrontOnlyValue);
                        SetBool(ref noFirstStrike, modData.setNoFirstStrike, modData.noFirstStrikeValue);
                        SetBool(ref noCancel, modData.setNoCancel, modData.noCancelValue);
                        SetBool(ref isSuicide, modData.setIsSuicide, modData.isSuicideValue);
                        SetBool(ref freePower, modData.setFreePower, modData.freePowerValue);

                        // Energy cost modifiers are recorded under Category.Other. Rounding
                        // happens later, in EnergyUse.
                        energyUse.AddModifiers(modData.modEnergyUsePercent, modData.modEnergyUseAbsolute, ModifiedValue.Category.Other);

                        ModifyValue(ref numAttacks, modData.setNumAttacks, modData.modNumAttacks);

                        // silence is checked first, so a modifier carrying both flags leaves the
                        // power unsilenced.
                        if (modData.silence) {
                            silenced = true;
                        }
                        if (modData.unsilence) {
                            silenced = false;
                        }
                        // Damage, armor, shield and heal values pass modifierCategory so their
                        // contributions stay grouped by the list they came from.
                        damageMin.AddModifiers(modData.modDamageMinPercent, modData.modDamageMinAbsolute, modifierCategory);
                        damageMax.AddModifiers(modData.modDamageMaxPercent, modData.modDamageMaxAbsolute, modifierCategory);
                        ModifyValue(ref healthDamageModPercent, modData.setHealthDamageModPercent, modData.modHealthDamageModPercent);
                        interruptDamageMin.AddModifiers(modData.modInterruptDamageMinPercent, modData.modInterruptDamageMinAbsolute, modifierCategory);
                        interruptDamageMax.AddModifiers(modData.modInterruptDamageMaxPercent, modData.modInterruptDamageMaxAbsolute, modifierCategory);
                        armorGain.AddModifiers(modData.modArmorGainPercent, modData.modArmorGainAbsolute, modifierCategory);
                        // Armor piercing values are plain sums across matching modifiers, whereas
                        // the shield percentages go through ModifyValue and can be overridden.
                        armorPiercingPercent += modData.modArmorPiercingPercent;
                        armorPiercingAbsolute += modData.modArmorPiercingAbsolute;
                        armorDamageMin.AddModifiers(modData.modArmorDamageMinPercent, modData.modArmorDamageMinAbsolute, modifierCategory);
                        armorDamageMax.AddModifiers(modData.modArmorDamageMaxPercent, modData.modArmorDamageMaxAbsolute, modifierCategory);
                        shieldGain.AddModifiers(modData.modShieldGainPercent, modData.modShieldGainAbsolute, modifierCategory);
                        ModifyValue(ref shieldPiercingPercent, modData.setShieldPiercingPercent, modData.modShieldPiercingPercent);
                        ModifyValue(ref shieldDamageModPercent, modData.setShieldDamageModPercent, modData.modShieldDamageModPercent);
                        heal.AddModifiers(modData.modHealPercent, modData.modHealAbsolute, modifierCategory);
                        timeDamage.AddModifiers(modData.modTimeDamagePercent, modData.modTimeDamageAbsolute, ModifiedValue.Category.Other);
                        timeBoost.AddModifiers(modData.modTimeBoostPercent, modData.modTimeBoostAbsolute, ModifiedValue.Category.Other);

                        // Removing an elemental type must drop the same index from all three
                        // parallel lists. The index is read before the type is removed, since
                        // IndexOf could no longer find it afterwards.
                        for (int j = 0, jend = modData.removeElementalDamage.Length; j < jend; ++j) {
                            var elementalTypeID = modData.removeElementalDamage[j];
                            if (elementalTypes.Has(elementalTypeID)) {
                                var index = elementalTypes.IndexOf(elementalTypeID);
                                elementalTypes.Remove(elementalTypeID);
                                elementalDamage.RemoveAt(index);
                                elementalEffects.RemoveAt(index);
                            }
                        }

                        // Damage for a type already dealt is stacked as an absolute modifier on
                        // the existing value. A new known type is appended to all three lists with
                        // an empty effect collection, and unknown types are ignored. Because
                        // removals run first, a modifier that removes and adds the same type
                        // replaces its damage with the new value.
                        Game.ProcessElementalData(modData.addElementalDamage, delegate (string id, float value) {
                            if (elementalTypes.Has(id)) {
                                var index = elementalTypes.IndexOf(id);
                                elementalDamage[index].AddAbsoluteModifier(value, ModifiedValue.Category.Other);
                            } else if (Game.HasElementalType(id)) {
                                elementalTypes.Add(Game.GetElementalType(id));
                                elementalDamage.Add(value);
                                elementalEffects.Add(new GameElementCollection<Effect>());
                            }
                        });
                        // Percent and absolute elemental modifiers touch only types already
                        // present, so they never create a type. Both are recorded under
                        // Category.Other.
                        Game.ProcessElementalData(modData.modElementalDamagePercent, delegate (string id, float value) {
                            if (elementalTypes.Has(id)) {
                                var index = elementalTypes.IndexOf(id);
                                elementalDamage[index].AddPercentageModifier(value, ModifiedValue.Category.Other);
                            }
                        });
                        Game.ProcessElementalData(modData.modElementalDamageAbsolute, delegate (string id, float value) {
                            if (elementalTypes.Has(id)) {
                                var index = elementalTypes.IndexOf(id);
                                elementalDamage[index].AddAbsoluteModifier(value, ModifiedValue.Category.Other);
                            }
                        });
                        // Effect changes go into the dictionary rather than elementalEffects, so
                        // they also reach types added by later modifiers when the lists are
                        // matched at the end.
                        Game.ProcessElementalData(modData.removeElementalEffects, delegate (string id, string value) {
                            if (availableElementalEffects.ContainsKey(id)) {
                                if (availableElementalEffects[id].Has(value)) {
                                    availableElementalEffects[id].Remove(value);
                                }
                            }
                        });
                        // Follows the rules of the initial gathering: unknown effect IDs are
                        // skipped, and an effect already listed for a type is not added twice.
                        Game.ProcessElementalData(modData.addElementalEffects, delegate (string id, string value) {
                            if (Game.HasEffect(value)) {
                                if (!availableElementalEffects.ContainsKey(id)) {
                                    availableElementalEffects[id] = new GameElementCollection<Effect>();
                                }
                                if (!availableElementalEffects[id].Has(value)) {
                                    availableElementalEffects[id].Add(Game.GetEffect(value));
                                }
                            }
                        });
                        // Every list of this form is changed in the order add, remove by ID, then
                        // remove by tag, so an ID that a modifier both adds and removes ends up
                        // absent.
                        for (int j = 0, jend = modData.addVulnerabilities.Length; j < jend; ++j) {
                            if (Game.HasVulnerability(modData.addVulnerabilities[j])) {
                                vulnerabilities.Add(Game.GetVulnerability(modData.addVulnerabilities[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeVulnerabilities.Length; j < jend; ++j) {
                            vulnerabilities.Remove(modData.removeVulnerabilities[j]);
                        }
                        // Walking backwards lets Remove(j) drop an entry without shifting an
                        // unvisited one into the current index. Sharing any single tag is enough
                        // for removal.
                        for (int j = vulnerabilities.Count - 1; j >= 0; --j) {
                            if (vulnerabilities[j].VulnerabilityData.tagsHash.Overlaps((IEnumerable<string>)modData.removeVulnerabilitiesByTag)) {
                                vulnerabilities.Remove(j);
                            }
                        }
                        // Only a non-empty string replaces the target energy type, and the data
                        // lookup for it waits until all modifiers have run.
                        if (!string.IsNullOrEmpty(modData.setEnergyTargetType)) {
                            energyTargetType = modData.setEnergyTargetType;
                        }
                        // Energy damage and gain values use ModifyValue, so a zero set value means
                        // add only.
                        ModifyValue(ref energyDamagePercent, modData.setEnergyDamagePercent, modData.modEnergyDamagePercent);
                        ModifyValue(ref energyDamageAbsolute, modData.setEnergyDamageAbsolute, modData.modEnergyDamageAbsolute);
                        ModifyValue(ref energyGainPercent, modData.setEnergyGainPercent, modData.modEnergyGainPercent);
                        ModifyValue(ref energyGainAbsolute, modData.setEnergyGainAbsolute, modData.modEnergyGainAbsolute);
                        
                        // Applied effects follow the add, remove by ID, remove by tag order, so an
                        // effect added here can be removed by tag within the same modifier.
                        for (int j = 0, jend = modData.addEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addEffects[j])) {
                                effectsApplied.Add(Game.GetEffect(modData.addEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeEffects.Length; j < jend; ++j) {
                            effectsApplied.Remove(modData.removeEffects[j]);
                        }
                        // Backward walk for the same reason as with vulnerabilities.
                        for (int j = effectsApplied.Count - 1; j >= 0; --j) {
                            if (effectsApplied[j].EffectData.tagsHash.Overlaps((IEnumerable<string>)modData.removeEffectsByTag)) {
                                effectsApplied.Remove(j);
                            }
                        }
                        // An empty set list leaves the scaled IDs alone, while a non-empty one
                        // replaces them entirely. Expansion into effectsApplied waits until every
                        // modifier has run.
                        if (modData.setScaledEffects.Length != 0) {
                            scaledEffects.Clear();
                            scaledEffects.AddRange(modData.setScaledEffects);
                        }
                        // Source effects repeat the applied-effect steps for their own collection
                        // and scaled ID list.
                        for (int j = 0, jend = modData.addSourceEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addSourceEffects[j])) {
                                sourceEffectsApplied.Add(Game.GetEffect(modData.addSourceEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeSourceEffects.Length; j < jend; ++j) {
                            sourceEffectsApplied.Remove(modData.removeSourceEffects[j]);
                        }
                        for (int j = sourceEffectsApplied.Count - 1; j >= 0; --j) {
                            if (sourceEffectsApplied[j].EffectData.tagsHash.Overlaps((IEnumerable<string>)modData.removeSourceEffectsByTag)) {
                                sourceEffectsApplied.Remove(j);
                            }
                        }
                        if (modData.setScaledSourceEffects.Length != 0) {
                            scaledSourceEffects.Clear();
                            scaledSourceEffects.AddRange(modData.setScaledSourceEffects);
                        }
                        // Ally effects repeat the same steps for their own collection and scaled
                        // ID list.
                        for (int j = 0, jend = modData.addAllyEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addAllyEffects[j])) {
                                allyEffectsApplied.Add(Game.GetEffect(modData.addAllyEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeAllyEffects.Length; j < jend; ++j) {
                            allyEffectsApplied.Remove(modData.removeAllyEffects[j]);
                        }
                        for (int j = allyEffectsApplied.Count - 1; j >= 0; --j) {
                            if (allyEffectsApplied[j].EffectData.tagsHash.Overlaps((IEnumerable<string>)modData.removeAllyEffectsByTag)) {
                                allyEffectsApplied.Remove(j);
                            }
                        }
                        if (modData.setScaledAllyEffects.Length != 0) {
                            scaledAllyEffects.Clear();
                            scaledAllyEffects.AddRange(modData.setScaledAllyEffects);
                        }
                        // Cancel lists support adding and removing by ID. Their tag sets take a
                        // union and then a removal, so a tag named in both lists ends up absent,
                        // the opposite of the power's own tags.
                        for (int j = 0, jend = modData.addCancelEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addCancelEffects[j])) {
                                effectsCancelled.Add(Game.GetEffect(modData.addCancelEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCancelEffects.Length; j < jend; ++j) {
                            effectsCancelled.Remove(modData.removeCancelEffects[j]);
                        }
                        cancelledEffectTags.UnionWith(modData.addCancelEffectsByTag);
                        cancelledEffectTags.ExceptWith(modData.removeCancelEffectsByTag);
                        // The same add, remove, then tag union and removal steps, applied to
                        // cancelled source effects.
                        for (int j = 0, jend = modData.addCancelSourceEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addCancelSourceEffects[j])) {
                                sourceEffectsCancelled.Add(Game.GetEffect(modData.addCancelSourceEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCancelSourceEffects.Length; j < jend; ++j) {
                            sourceEffectsCancelled.Remove(modData.removeCancelSourceEffects[j]);
                        }
                        cancelledSourceEffectTags.UnionWith(modData.addCancelSourceEffectsByTag);
                        cancelledSourceEffectTags.ExceptWith(modData.removeCancelSourceEffectsByTag);
                        // The same steps, applied to cancelled ally effects.
                        for (int j = 0, jend = modData.addCancelAllyEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addCancelAllyEffects[j])) {
                                allyEffectsCancelled.Add(Game.GetEffect(modData.addCancelAllyEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCancelAllyEffects.Length; j < jend; ++j) {
                            allyEffectsCancelled.Remove(modData.removeCancelAllyEffects[j]);
                        }
                        cancelledAllyEffectTags.UnionWith(modData.addCancelAllyEffectsByTag);
                        cancelledAllyEffectTags.ExceptWith(modData.removeCancelAllyEffectsByTag);
                        // The same steps, applied to cancelled enemy effects.
                        for (int j = 0, jend = modData.addCancelEnemyEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addCancelEnemyEffects[j])) {
                                enemyEffectsCancelled.Add(Game.GetEffect(modData.addCancelEnemyEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCancelEnemyEffects.Length; j < jend; ++j) {
                            enemyEffectsCancelled.Remove(modData.removeCancelEnemyEffects[j]);
                        }
                        cancelledEnemyEffectTags.UnionWith(modData.addCancelEnemyEffectsByTag);
                        cancelledEnemyEffectTags.ExceptWith(modData.removeCancelEnemyEffectsByTag);
                        // Set replaces the list with a copy of the modifier's IDs, add appends
                        // without checking for duplicates, and each remove drops only the first
                        // matching occurrence. These run in that order.
                        if (modData.setSummonUnitIDs.Length != 0) {
                            summonUnitIDs = new List<string>(modData.setSummonUnitIDs);
                        }
                        if (modData.addSummonUnitIDs.Length != 0) {
                            summonUnitIDs.AddRange(modData.addSummonUnitIDs);
                        }
                        for (int j = 0, jend = modData.removeSummonUnitIDs.Length; j < jend; ++j) {
                            summonUnitIDs.Remove(modData.removeSummonUnitIDs[j]);
                        }
                        // A non-zero set replaces summonMax with set plus mod; otherwise mod is
                        // simply added.
                        ModifyValue(ref summonMax, modData.setSummonMax, modData.modSummonMax);
                        // Clear runs before add and remove, so a modifier can replace the whole
                        // list in one step. Later modifiers still see and change the result.
                        if (modData.clearActivatesPowersOnUse) {
                            activatesPowersOnUse.Clear();
                        }
                        for (int j = 0, jend = modData.addActivatesPowersOnUse.Length; j < jend; ++j) {
                            if (Game.HasPower(modData.addActivatesPowersOnUse[j])) {
                                activatesPowersOnUse.Add(Game.GetPower(modData.addActivatesPowersOnUse[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeActivatesPowersOnUse.Length; j < jend; ++j) {
                            activatesPowersOnUse.Remove(modData.removeActivatesPowersOnUse[j]);
                        }
                        // The same clear, add and remove order, applied to deactivated powers.
                        if (modData.clearDeactivatesPowersOnUse) {
                            deactivatesPowersOnUse.Clear();
                        }
                        for (int j = 0, jend = modData.addDeactivatesPowersOnUse.Length; j < jend; ++j) {
                            if (Game.HasPower(modData.addDeactivatesPowersOnUse[j])) {
                                deactivatesPowersOnUse.Add(Game.GetPower(modData.addDeactivatesPowersOnUse[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeDeactivatesPowersOnUse.Length; j < jend; ++j) {
                            deactivatesPowersOnUse.Remove(modData.removeDeactivatesPowersOnUse[j]);
                        }
                        // ModifyTransferStat: a non-zero set replaces the value with one built
                        // from that float, then mod is added as an absolute modifier under
                        // modifierCategory. For example, set 0.5 with mod 0.1 leaves a value of
                        // 0.5 carrying an absolute modifier of 0.1.
                        ModifyTransferStat(ref transferHealthPercent, modData.setTransferHealthPercent, modData.modTransferHealthPercent, modifierCategory);
                        ModifyTransferStat(ref transferShieldPercent, modData.setTransferShieldPercent, modData.modTransferShieldPercent, modifierCategory);
                        ModifyTransferStat(ref transferArmorPercent, modData.setTransferArmorPercent, modData.modTransferArmorPercent, modifierCategory);
                        ModifyTransferStat(ref transferEnergyPercent, modData.setTransferEnergyPercent, modData.modTransferEnergyPercent, modifierCategory);
                        ModifyTransferStat(ref transferHealthAbsolute, modData.setTransferHealthAbsolute, modData.modTransferHealthAbsolute, modifierCategory);
                        ModifyTransferStat(ref transferShieldAbsolute, modData.setTransferShieldAbsolute, modData.modTransferShieldAbsolute, modifierCategory);
                        ModifyTransferStat(ref transferArmorAbsolute, modData.setTransferArmorAbsolute, modData.modTransferArmorAbsolute, modifierCategory);
                        ModifyTransferStat(ref transferEnergyAbsolute, modData.setTransferEnergyAbsolute, modData.modTransferEnergyAbsolute, modifierCategory);

                        // Critical values reuse the same rules: plain sums for the bonus and
                        // piercing values, ModifyValue where a set is allowed, and AddModifiers
                        // with modifierCategory for armor damage.
                        criticalDamageBonusPercent += modData.modCriticalDamageBonusPercent;
                        ModifyValue(ref criticalHealthDamageModPercent, modData.setCriticalHealthDamageModPercent, modData.modCriticalHealthDamageModPercent);
                        criticalArmorPiercingPercent += modData.modCriticalArmorPiercingPercent;
                        criticalArmorPiercingAbsolute += modData.modCriticalArmorPiercingAbsolute;
                        criticalArmorDamageMin.AddModifiers(modData.modCriticalArmorDamageMinPercent, modData.modCriticalArmorDamageMinAbsolute, modifierCategory);
                        criticalArmorDamageMax.AddModifiers(modData.modCriticalArmorDamageMaxPercent, modData.modCriticalArmorDamageMaxAbsolute, modifierCategory);
                        ModifyValue(ref criticalShieldPiercingPercent, modData.setCriticalShieldPiercingPercent, modData.modCriticalShieldPiercingPercent);
                        ModifyValue(ref criticalShieldDamageModPercent, modData.setCriticalShieldDamageModPercent, modData.modCriticalShieldDamageModPercent);
                        // The critical redirect and move target change only on a non-empty string,
                        // like their normal counterparts.
                        if (!string.IsNullOrEmpty(modData.setCriticalRedirectTarget)) {
                            criticalRedirectTarget = modData.setCriticalRedirectTarget.ToEnum(criticalRedirectTarget);
                        }
                        SetEnum(ref criticalMoveTarget, modData.setCriticalMoveTarget);
                        // Critical effects follow add, remove by ID and remove by tag, then an
                        // optional replacement of the scaled ID list.
                        for (int j = 0, jend = modData.addCriticalEffects.Length; j < jend; ++j) {
                            if (Game.HasEffect(modData.addCriticalEffects[j])) {
                                criticalEffects.Add(Game.GetEffect(modData.addCriticalEffects[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCriticalEffects.Length; j < jend; ++j) {
                            criticalEffects.Remove(modData.removeCriticalEffects[j]);
                        }
                        // Backward walk so that removal by index does not skip the next entry.
                        for (int j = criticalEffects.Count - 1; j >= 0; --j) {
                            if (criticalEffects[j].EffectData.tagsHash.Overlaps((IEnumerable<string>)modData.removeCriticalEffectsByTag)) {
                                criticalEffects.Remove(j);
                            }
                        }
                        if (modData.setCriticalScaledEffects.Length != 0) {
                            criticalScaledEffects.Clear();
                            criticalScaledEffects.AddRange(modData.setCriticalScaledEffects);
                        }
                        // Union first, then removal, so a tag named in both lists is absent
                        // afterwards.
                        criticalCancelEffectsByTag.UnionWith(modData.addCriticalCancelEffectsByTag);
                        criticalCancelEffectsByTag.ExceptWith(modData.removeCriticalCancelEffectsByTag);
                        ModifyTransferStat(ref criticalTransferHealthPercent, modData.setCriticalTransferHealthPercent, modData.modCriticalTransferHealthPercent, modifierCategory);
                        ModifyTransferStat(ref criticalTransferShieldPercent, modData.setCriticalTransferShieldPercent, modData.modCriticalTransferShieldPercent, modifierCategory);
                        ModifyTransferStat(ref criticalTransferArmorPercent, modData.setCriticalTransferArmorPercent, modData.modCriticalTransferArmorPercent, modifierCategory);
                        ModifyTransferStat(ref criticalTransferHealthAbsolute, modData.setCriticalTransferHealthAbsolute, modData.modCriticalTransferHealthAbsolute, modifierCategory);
                        ModifyTransferStat(ref criticalTransferShieldAbsolute, modData.setCriticalTransferShieldAbsolute, modData.modCriticalTransferShieldAbsolute, modifierCategory);
                        ModifyTransferStat(ref criticalTransferArmorAbsolute, modData.setCriticalTransferArmorAbsolute, modData.modCriticalTransferArmorAbsolute, modifierCategory);
                        // Critical vulnerabilities use the same add, remove and backward
                        // tag-removal steps as normal vulnerabilities.
                        for (int j = 0, jend = modData.addCriticalVulnerabilities.Length; j < jend; ++j) {
                            if (Game.HasVulnerability(modData.addCriticalVulnerabilities[j])) {
                                criticalVulnerabilities.Add(Game.GetVulnerability(modData.addCriticalVulnerabilities[j]));
                            }
                        }
                        for (int j = 0, jend = modData.removeCriticalVulnerabilities.Length; j < jend; ++j) {
                            criticalVulnerabilities.Remove(modData.removeCriticalVulnerabilities[j]);
                        }
                        for (int j = criticalVulnerabilities.Count - 1; j >= 0; --j) {
                            if (criticalVulnerabilities[j].VulnerabilityData.tagsHash.Overlaps((IEnumerable<string>)modData.removeCriticalVulnerabilitiesByTag)) {
                                criticalVulnerabilities.Remove(j);
                            }
                        }

                        // Stagger changes only accumulate across matching modifiers.
                        sourceStaggerChange += modData.modSourceStaggerChangeAbsolute;
                        targetStaggerChange += modData.modTargetStaggerChangeAbsolute;
                        criticalTargetStaggerChange += modData.modCriticalTargetStaggerChangeAbsolute;
                    }
                }
            }
        }

        /// <summary>
        /// A setValue of 0 means no override, so zero cannot serve as an override target, though a
        /// mod can still bring the value to zero. With baseValue 4, set 0 and mod -4, the result is
        /// 0.
        /// </summary>
        private void ModifyValue(ref int baseValue, int setValue, int modValue) {
            if (setValue != 0) {
                baseValue = setValue + modValue;
            } else {
                baseValue += modValue;
            }
        }

        /// <summary>
        /// Float overload with the same rule. Any non-zero setValue, a negative one included,
        /// counts as an override.
        /// </summary>
        private void ModifyValue(ref float baseValue, float setValue, float modValue) {
            if (setValue != 0) {
                baseValue = setValue + modValue;
            } else {
                baseValue += modValue;
            }
        }

        /// <summary>
        /// Unlike ModifyValue, the mod is always recorded as an absolute modifier under the given
        /// category, after any replacement. ref lets the replacement reach the caller's field.
        /// </summary>
        private void ModifyTransferStat(ref ModifiedValue baseValue, float setValue, float modValue, ModifiedValue.Category category) {
            if (setValue != 0) {
                baseValue = setValue;
            }
            baseValue.AddAbsoluteModifier(modValue, category);
        }

        /// <summary>
        /// Generic over the field's enum type. A null or empty string leaves the value as it is;
        /// otherwise ToEnum receives the current value as its fallback.
        /// </summary>
        private void SetEnum<T>(ref T e, string value) {
            if (!string.IsNullOrEmpty(value)) {
                e = value.ToEnum(e);
            }
        }

        /// <summary>
        /// Writes newValue only when shouldSetValue is true. When shouldSetValue is false the flag
        /// stays unchanged, whatever newValue holds.
        /// </summary>
        private void SetBool(ref bool baseValue, bool shouldSetValue, bool newValue) {
            if (shouldSetValue) {
                baseValue = newValue;
            }
        }
    }
}
