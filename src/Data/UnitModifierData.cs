/*
 * Serializable set of unit stat changes, adding only fields to ModifierData. Fifteen stats, from
 * health to initiative, each have a Percent and an Absolute field, so a percentage and a fixed
 * amount can be set independently for the same stat. Powers per turn and stagger maximum are
 * whole-number counts. The remaining string arrays name tags, resistances, immunities, powers and
 * effects, and the effect lists are grouped by the condition in each field's name.
 */
namespace Peltetix.SRRW.Data
{
    // Changes to a unit's stats, given by traits, effects, hero perks, equipment and level ups.
    [System.Serializable]
    public class UnitModifierData : ModifierData
    {
        public float modHealthPercent;
        public float modHealthAbsolute;
        public float modArmorMaxPercent;
        public float modArmorMaxAbsolute;
        public float modShieldCapPercent;
        public float modShieldCapAbsolute;
        public float modEnergyMaximumPercent;
        public float modEnergyMaximumAbsolute;
        public float modDamagePercent;
        public float modDamageAbsolute;
        public float modArmorDamagePowerPercent;
        public float modArmorDamagePowerAbsolute;
        public float modTimeDamagePowerPercent;
        public float modTimeDamagePowerAbsolute;
        public float modDefensePercent;
        public float modDefenseAbsolute;
        public float modHealthDefensePercent;
        public float modHealthDefenseAbsolute;
        public float modArmorDefensePercent;
        public float modArmorDefenseAbsolute;
        public float modShieldDefensePercent;
        public float modShieldDefenseAbsolute;
        public float modInterruptDefensePercent;
        public float modInterruptDefenseAbsolute;
        public float modCriticalDefensePercent;
        public float modCriticalDefenseAbsolute;
        public float modSpeedPercent;
        public float modSpeedAbsolute;
        public float modInitiativePercent;
        public float modInitiativeAbsolute;
        /// <summary>
        /// These two are ints with no Percent partner, unlike the float pairs above.
        /// </summary>
        public int modPowersPerTurn;
        public int modStaggerMax;

        // Given once, when the modifier comes to the unit (e.g. a healing trait).
        public float healPercent;
        public float healAbsolute;

        /// <summary>
        /// Each entry is a name string; this class does not check that any of them exist.
        /// </summary>
        public string[] addTags;
        public string[] elementalResistances;
        public string[] effectImmunities;
        public string[] effectImmunitiesByTag;
        public string[] addPowers;
        public string[] initialCombatEffects;
        /// <summary>
        /// Each condition has its own separate list, and no field here holds a threshold for "low"
        /// or "alone".
        /// </summary>
        public string[] ifLowHealthEffects;
        public string[] ifLowArmorEffects;
        public string[] ifLowShieldsEffects;
        public string[] ifAllyLowHealthEffects;
        public string[] ifAllyLowArmorEffects;
        public string[] ifAllyLowShieldsEffects;
        public string[] ifAloneEffects;
        public string[] ifInterruptedEffects;
        public string[] ifStaggeredEffects;
    }
}
