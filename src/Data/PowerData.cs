using UnityEngine;
using System;

namespace Peltetix.SRRW.Data
{
    /// <summary>
    /// Only the two energy toggle strings are converted after load; every other field stays exactly
    /// as the serializer filled it.
    /// </summary>
    [System.Serializable]
    public class PowerData : GameElementData, ISerializationCallbackReceiver
    {
        /// <summary>
        /// None must remain the first member. That makes it default(EnergyToggleType), the value
        /// the NonSerialized toggle fields hold until OnAfterDeserialize runs. Saved data keeps the
        /// toggle as text in the string fields, not as this enum's integer.
        /// </summary>
        public enum EnergyToggleType
        {
            None,
            Less,
            LessEqual,
            Equal,
            GreaterEqual,
            Greater
        }

        #region Description Data
        /// <summary>
        /// Field names double as serialized keys, and renaming any of them drops its stored value
        /// on the next load.
        /// </summary>
        public string name;
        public string description;
        public string category;
        public string selectionTutorial;
        public string targetingTutorial;
        public string[] tags;
        public string sprite;
        public string interstitialMode;
        public int radialIndex;
        public bool hideFromUI; // This will make the power unselectable in the PowerSelectUI
        public bool blockUISchedulingAnnouncement;
        public bool blockUITimelineEntry;
        public bool blockUIExecutionAnnoucement;
        public bool blockUICritAnnoucement;
        public string preExecutionEvent;
        public bool beginsDeactivated; // Toggles always begin in the on state, set true to start in the off state.
        public int onUseActivationCount;
        public string[] activatesPowersOnUse;
        public string[] deactivatesPowersOnUse;
        #endregion

        #region Execution Data
        /// <summary>
        /// These three counts are stored as loaded. The class clamps none of them and enforces no
        /// ordering between executionMin, execution and executionCap.
        /// </summary>
        public int execution; // Number of energy generationipcs to meet cost. Only if cost uses energy ipcs.
        public int executionMin; // Minimum number of energy generation ipcs to execute power after energy modifiers. Only if cost uses energy ipcs.
        public int executionCap; // Maximum number of energy generation ipcs to execute power after energy modifiers. Only if cost uses energy ipcs.
        public int warmup;
        public int cooldown;    // Delay between executions
        public float interruptThreshold;	// Minimum original threshold for power use to trigger an Interrupt on the target
        public float interruptDamagePercentRetained;	// Percentage of original Interrupt damage to retain for this power when it triggers an Interrupt
        public bool isImmuneToForceInterrupt;
        public float timeDamageDefense;
        #endregion

        #region Target Data
        public string range;
        public string target;		// Arbitrary target to execute the power on
        public string hostility;
        public bool captureHero;    // Only if target is adversary hero
        public string redirectTarget;   // Arbitrary target to redirect target powers to. Must be fullfilled by target.
        public string redirectAttacks;   // Requirement to redirect mono_attacks. Arbitrary target logic fullfilled by target. If none, we assume it's target none
        public bool immuneToRedirect;    // Cannot be redirected using powers
        public int squadFocusCost;    // Amount of squad focus needed to use this power.
        public int squadFocusGained;    // Amount of squad focus gained when using this power.
        public int criticalSquadFocusGained;    // Amount of squad focus gained when scoring a critical use of this power.
        public bool positionFrontOnly;
        public string moveSource;    // Arbitrary source to move.
        public string moveTarget;    // Arbitrary target to move.
        public bool noFirstStrike;     // Power never gets a bonus execution attack in Round 0 only.
        public bool noCancel;   // Power will not be canceled by being Interrupted
        public bool isSuicide;
        public bool freePower;
        public bool retreat;
        public string[] requiresTargetsWithEffects; 		// If set, only tasks with given effects can be targeted. Effect requirements are based on effectCategory/effectID pairs. effect requirements are formatted as effectCategory.effectID and separated by commas. Example: "attack.hack,attack.knock,attack.flesh"
        public string[] requiresTargetsWithoutEffects; 		// If set, only tasks without given effects can be targeted. Target Effect requirements are based on effectCategory/effectID pairs. Effect requirements are formatted as effectCategory.effectID and separated by commas. Example: "attack.hack,attack.knock,attack.flesh"
        #endregion

        #region Cost Data
        public string energyType;
        public float energyUse;
        /// <summary>
        /// This is the stored text form of the activation toggle, and energyActivationTypeValue is
        /// its parsed counterpart. Edit this string, not the Value field, if a data change has to
        /// survive a save.
        /// </summary>
        public string energyActivationType;
        public float energyActivationAmount;

        /// <summary>
        /// This string is parsed into energyDeactivationTypeValue after load, the same way as
        /// energyActivationType.
        /// </summary>
        public string energyDeactivationType;
        public float energyDeactivationAmount;
        #endregion

        #region Damage Data
        public int numAttacks;
        public bool beginsSilenced;
        public float damageMin;    // Minimum percentage of 100 to apply.
        public float damageMax;    // Maximum percentage to apply.
        public float healthDamageModPercent;    // Percentage modification to the amount set aside to target Health. 
        public float interruptDamageMin;    // Minimum Interrupt damage that can be done when executing this power
        public float interruptDamageMax;    // Maximum Interrupt damage that can be done when executing this power
        public float armorGain;	// Percentage of the target's current Max armor to add to Armor
        public float armorPiercingPercent;    // Percentage to multiply Armor damage against target
        public float armorPiercingAbsolute;    // Flat value to add to Armor damage against target
        public float armorDamageMin;    // Minimum percentage to apply.
        public float armorDamageMax;    // Maximum percentage to apply.
        public float shieldGain;    // Positive or negative Absolute amount to modify the target's shields to
        public float shieldGainPercent;	// Percentage of the target's current Max Shield to add (or remove, if negative) to the target's Shield
        public float shieldPiercingPercent;    // Percentage to multiply Shield damage against target
        public float shieldDamageModPercent;    // Percentage modification to the amount set aside to target Shield.
        public float heal;    // Percentage to apply after reductions, minimum 0.
        #endregion

        #region Effect Data
        public float timeDamage; // Percent of Adversary Mastered Time Limit to add. Power Thresholds & Time damage to hostile effects are capped so Adversaries can't lose immediately
        public float timeBoost;     // Percent of Mission Time Limit to add
        public string[] elementalDamage; // First sets the eleement, second the percent applied.  Melee:15:Ranged:20:Energy:25 will 15 percent to melee,20 percent to ranged, 25 percent to energy. These will stack with any damage found with powers.
        public string[] elementalEffects;
        public string[] vulnerabilities;
        public bool forceInterrupt;	// Forces the target to take the Interrupt damage this power does
        public bool forceRecovery;	// Allow target to finish current execution before cancelling other(s)

        // This is a single entry field. One or the other only.
        public string energyTargetType;    // Arbitrary target to affect energy damage.
        public float energyDamagePercent;	// Percentage of target's Max Energy to subtract from target's current Energy
        public float energyDamageAbsolute;	// Flat amount to subtract from the target's current Energy

        // This is a single entry field. One or the other only.
        public float energyGainPercent;	// Percentage of the target's current Max Energy to add (or remove, if negative) to the target's Energy
        public float energyGainAbsolute;	// Flat amount to add (or subtract, if negative) to the target's Energy

        public bool tetherAllEffects;		// Tether all effects to this test
        public string[] effects;     // Arbitrary target to affect all effects.
        public string[] scaledEffects; // Performs the same actions as effects, though power itself is scaled by the power modifier
        public string[] cancelEffects;
        public string[] cancelEffectsByTag;
        public string[] sourceEffects; //mirrors effects, but only on the source.
        public string[] scaledSourceEffects; //mirrors scaledEffects but only on the source.
        public string[] cancelSourceEffects; //mirrors cancelEffects but only on the source.
        public string[] cancelSourceEffectsByTag; //mirrors cancelEffectsByTag but only on the source.
        public string[] allyEffects; //mirrors effects, but only on the source ally targets.
        public string[] scaledAllyEffects; //mirrors scaledEffects but only on the source ally targets.
        public string[] cancelAllyEffects; //mirrors cancelEffects but only on the source ally targets.
        public string[] cancelAllyEffectsByTag; //mirrors cancelEffectsByTag but only on the source ally targets.
        public string[] cancelEnemyEffects; //mirrors cancelEffects but only on enemy targets.
        public string[] cancelEnemyEffectsByTag; //mirrors cancelEffectsByTag but only on enemy targets.
        public int cancelEffectLimit; // Maximum amount of effects that can be cancelled
        public string[] summonUnitIDs;
        public int summonMax;
        #endregion

        #region Transfers Data
        public float transferHealthPercent;
        public float transferShieldPercent;
        public float transferArmorPercent;
        public float transferEnergyPercent;
        public float transferHealthAbsolute;
        public float transferShieldAbsolute;
        public float transferArmorAbsolute;
        public float transferEnergyAbsolute;
        #endregion

        #region Criticals Data
        public float criticalDamageBonusPercent; // Percentage bonus of normal damage to do
        public float criticalHealthDamageModPercent; // Percentage bonus difference between min and max health damage
        public float criticalArmorPiercingPercent;
        public float criticalArmorPiercingAbsolute;
        public float criticalArmorDamageMin;
        public float criticalArmorDamageMax;
        public float criticalShieldPiercingPercent;
        public float criticalShieldDamageModPercent;
        public string criticalRedirectTarget; // Redirect conditions on crit
        public string criticalMoveTarget; // Move upon critical.
        public string[] criticalEffects; // Additional Effects
        public string[] criticalScaledEffects; // Additional Scaled Effects
        public string[] criticalCancelEffectsByTag; // Additional effects to cancel on a critical. This will either be critical target or critical source based on effectCriticalTo
        public float criticalTransferHealthPercent;
        public float criticalTransferShieldPercent;
        public float criticalTransferArmorPercent;
        public float criticalTransferHealthAbsolute;
        public float criticalTransferShieldAbsolute;
        public float criticalTransferArmorAbsolute;
        public string[] criticalVulnerabilities;
        #endregion

        #region Stagger Data
        public int sourceStaggerChange;
        public int targetStaggerChange;
        public int criticalTargetStaggerChange;
        #endregion

        #region Energy Toggles
        /// <summary>
        /// NonSerialized keeps these fields out of stored data because they are derived from the
        /// string fields in OnAfterDeserialize. An instance built with new instead of being
        /// deserialized keeps None here until that callback runs.
        /// </summary>
        [NonSerialized] public EnergyToggleType energyActivationTypeValue;
        [NonSerialized] public EnergyToggleType energyDeactivationTypeValue;
        #endregion

        /// <summary>
        /// Unity calls this after it has written the serialized fields, possibly off the main
        /// thread. It therefore sticks to plain field work with no engine API calls. None is handed
        /// to ToEnum for both toggles.
        /// </summary>
        public void OnAfterDeserialize()
        {
            energyActivationTypeValue = energyActivationType.ToEnum(EnergyToggleType.None);
            energyDeactivationTypeValue = energyDeactivationType.ToEnum(EnergyToggleType.None);
        }

        /// <summary>
        /// Left empty, so the parsed toggle values are never written back. Runtime changes to
        /// energyActivationTypeValue or energyDeactivationTypeValue are lost when this object is
        /// serialized again.
        /// </summary>
        public void OnBeforeSerialize()
        {

        }
    }
}
