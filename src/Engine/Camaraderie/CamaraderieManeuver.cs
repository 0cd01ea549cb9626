/*
 * Models a camaraderie maneuver that pairs one enemy unit's power with two player powers, together
 * with condition lists that describe the enemy before and after. LoadData resolves the three power
 * categories, then calls FindInConditions once for the starting condition IDs and once for the
 * ending ones, folding each list into single thresholds, tags and flags. The constructors mirror
 * the card's: one builds from live units and powers and derives everything at once, while the
 * context-only one waits for Load. Save stores the data and the unit and power references;
 * categories and folded values are always recomputed, and most results are read through the
 * explicit ICamaraderieManeuver members.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
    using System.Collections.Generic;
    using Peltetix.SRRW.Data;

    public class CamaraderieManeuver : GameElement, ICamaraderieManeuver
    {
        #region Private Fields

        /// <summary>
        /// Source record; every category and condition field below is derived from it.
        /// </summary>
        CamaraderieManeuverData maneuverData;
        Unit enemyUnit;
        UnitPower enemyPower;
        UnitPower playerPower1;
        UnitPower playerPower2;
        PowerCategoryData enemyPowerCategory;
        PowerCategoryData playerPower1Category;
        PowerCategoryData playerPower2Category;
        /// <summary>
        /// Fields from here to enemiesKilled are written only by LoadData through FindInConditions.
        /// </summary>
        List<string> effectTagsAtStart;
        List<string> effectTagsAtEnd;
        float maximumHealthAtStart;
        float maximumHealthAtEnd;
        float healthPercentAtStart;
        float healthPercentAtEnd;
        float healthPercentDelta;
        float maximumShieldAtStart;
        float maximumShieldAtEnd;
        float shieldPercentDelta;
        float shieldPercentAtStart;
        float shieldPercentAtEnd;
        bool interrupted;
        bool preventedDeath;
        int enemiesKilled;

        #endregion
        #region Constructors

        /// <summary>
        /// The enemy unit doubles as the game context handed to the base class.
        /// </summary>
        public CamaraderieManeuver(CamaraderieManeuverData maneuverData, Unit enemyUnit, UnitPower enemyPower, UnitPower playerPower1, UnitPower playerPower2) : base(enemyUnit)
        {
            this.maneuverData = maneuverData;
            this.enemyUnit = enemyUnit;
            this.enemyPower = enemyPower;
            this.playerPower1 = playerPower1;
            this.playerPower2 = playerPower2;
            LoadData();
        }

        /// <summary>
        /// Leaves every field unset; Load must run before any member that reads maneuverData or the
        /// powers.
        /// </summary>
        public CamaraderieManeuver(IGameContext context) : base(context)
        {
            
        }

        #endregion
        #region ICamaraderieManeuver implementation

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);
            // The save must be a CamaraderieManeuverSave, or the cast gives null and the next line
            // throws.
            SRRWGameSave.CamaraderieManeuverSave maneuverSave = save as SRRWGameSave.CamaraderieManeuverSave;
            maneuverData = maneuverSave.LoadManeuverData();
            enemyUnit = maneuverSave.LoadEnemyUnit();
            enemyPower = maneuverSave.LoadEnemyPower();
            playerPower1 = maneuverSave.LoadPlayerPower1();
            playerPower2 = maneuverSave.LoadPlayerPower2();
            // Re-derives categories and condition values, which Save does not store.
            LoadData();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);
            (save as SRRWGameSave.CamaraderieManeuverSave).SaveManeuverData(maneuverData);
            (save as SRRWGameSave.CamaraderieManeuverSave).SaveEnemyUnit(enemyUnit);
            (save as SRRWGameSave.CamaraderieManeuverSave).SaveEnemyPower(enemyPower);
            (save as SRRWGameSave.CamaraderieManeuverSave).SavePlayerPower1(playerPower1);
            (save as SRRWGameSave.CamaraderieManeuverSave).SavePlayerPower2(playerPower2);
        }

        public CamaraderieManeuverData ManeuverData => maneuverData;
        public Unit EnemyUnit => enemyUnit;
        public UnitPower EnemyPower => enemyPower;
        public UnitPower PlayerPower1 => playerPower1;
        public UnitPower PlayerPower2 => playerPower2;

        #endregion

        #region Private Methods

        void LoadData()
        {
            enemyPowerCategory = Game.GetPowerCategory(maneuverData.enemyPowerCategory);
            playerPower1Category = Game.GetPowerCategory(maneuverData.playerPower1Category);
            playerPower2Category = Game.GetPowerCategory(maneuverData.playerPower2Category);

            float unusedFloat;
            bool unusedBool;
            int unusedInt;
            // For the starting pass, the two deltas, the two flags and the kill count go into
            // throwaway variables, so those fields come only from the ending conditions.
            FindInConditions(maneuverData.startingConditions, out effectTagsAtStart, out maximumHealthAtStart, out healthPercentAtStart, out unusedFloat, out maximumShieldAtStart, out shieldPercentAtStart, out unusedFloat, out unusedBool, out unusedBool, out unusedInt);
            FindInConditions(maneuverData.endingConditions, out effectTagsAtEnd, out maximumHealthAtEnd, out healthPercentAtEnd, out healthPercentDelta, out maximumShieldAtEnd, out shieldPercentAtEnd, out shieldPercentDelta, out interrupted, out preventedDeath, out enemiesKilled);
        }

        /// <summary>
        /// Folds the listed conditions as follows: maxima, percents and kill count take the largest
        /// value; the two deltas take the smallest; flags are ORed; and effect tags are unioned.
        /// Every output starts at zero or false, so an empty list yields zeros, false and no tags.
        /// Maxima and percents never go below 0, and deltas never rise above 0. For example, health
        /// percents 0.3 and 0.6 give 0.6, while deltas -0.2 and -0.5 give -0.5.
        /// </summary>
        void FindInConditions(string[] conditionIDs, out List<string> effectTags, 
            out float maximumHealth, out float healthPercent, out float healthPercentDelta, 
            out float maximumShield, out float shieldPercent, out float shieldPercentDelta, 
            out bool interruped, out bool preventedDeath, out int enemiesKilled)
        {
            // The set drops tags repeated across conditions; the list built from it has no
            // guaranteed order.
            HashSet<string> combinedEffectTags = new HashSet<string>();
            maximumHealth = 0;
            healthPercent = 0;
            healthPercentDelta = 0;
            maximumShield = 0;
            shieldPercent = 0;
            shieldPercentDelta = 0;
            interruped = false;
            preventedDeath = false;
            enemiesKilled = 0;

            foreach(string conditionID in conditionIDs)
            {
                // Each ID is resolved through Game; the loop then reads the result's fields
                // directly, with no null check.
                CamaraderieManeuverConditionData conditionData = Game.GetCamaraderieManeuverConditionData(conditionID);
                combinedEffectTags.UnionWith(conditionData.effectTags);

                if (maximumHealth < conditionData.maximumHealth)
                {
                    maximumHealth = conditionData.maximumHealth;
                }
                if (healthPercent < conditionData.healthPercent)
                {
                    healthPercent = conditionData.healthPercent;
                }
                // Reversed comparison: keeps the most negative delta, so a positive delta such as
                // 0.1 never replaces the starting 0.
                if (healthPercentDelta > conditionData.healthPercentDelta)
                {
                    healthPercentDelta = conditionData.healthPercentDelta;
                }
                if (maximumShield < conditionData.maximumShield)
                {
                    maximumShield = conditionData.maximumShield;
                }
                if (shieldPercent < conditionData.shieldPercent)
                {
                    shieldPercent = conditionData.shieldPercent;
                }
                if (shieldPercentDelta > conditionData.shieldPercentDelta)
                {
                    shieldPercentDelta = conditionData.shieldPercentDelta;
                }
                // Flags are only ever set to true, so any one condition with a flag set makes that
                // result true.
                if (conditionData.interrupted)
                {
                    interruped = true;
                }
                if (conditionData.preventedDeath)
                {
                    preventedDeath = true;
                }
                if (enemiesKilled < conditionData.enemiesKilled)
                {
                    enemiesKilled = conditionData.enemiesKilled;
                }
            }

            effectTags = new List<string>(combinedEffectTags);
        }

        #endregion

        #region ICamaraderieManeuver support

        /// <summary>
        /// Revealed either by the data's own flag or by the game's record for this maneuver.
        /// </summary>
        bool ICamaraderieManeuver.IsRevealed => maneuverData.beginsRevealed || Game.IsCamaraderieManeuverRevealed(maneuverData);
        IReadOnlyList<string> ICamaraderieManeuver.UITagsStartingConditions => maneuverData.uiTagsStartingConditions;
        IReadOnlyList<string> ICamaraderieManeuver.UITagsEndingConditions => maneuverData.uiTagsEndingConditions;
        Unit ICamaraderieManeuver.EnemyUnit => enemyUnit;
        UnitPower ICamaraderieManeuver.EnemyPower => enemyPower;
        PowerCategoryData ICamaraderieManeuver.EnemyPowerCategory => enemyPowerCategory;
        IReadOnlyList<string> ICamaraderieManeuver.EnemyPowerTags => maneuverData.enemyPowerTags;
        IReadOnlyList<string> ICamaraderieManeuver.EnemyEffectTagsAtStart => effectTagsAtStart;
        IReadOnlyList<string> ICamaraderieManeuver.EnemyEffectTagsAtEnd => effectTagsAtEnd;
        float ICamaraderieManeuver.EnemyMaximumHealthAtStart => maximumHealthAtStart;
        float ICamaraderieManeuver.EnemyMaximumHealthAtEnd => maximumHealthAtEnd;
        float ICamaraderieManeuver.EnemyHealthPercentAtStart => healthPercentAtStart;
        float ICamaraderieManeuver.EnemyHealthPercentAtEnd => healthPercentAtEnd;
        float ICamaraderieManeuver.EnemyHealthPercentDelta => healthPercentDelta;
        float ICamaraderieManeuver.EnemyMaximumShieldAtStart => maximumShieldAtStart;
        float ICamaraderieManeuver.EnemyMaximumShieldAtEnd => maximumShieldAtEnd;
        float ICamaraderieManeuver.EnemyShieldPercentAtStart => shieldPercentAtStart;
        float ICamaraderieManeuver.EnemyShieldPercentAtEnd => shieldPercentAtEnd;
        float ICamaraderieManeuver.EnemyShieldPercentDelta => shieldPercentDelta;
        bool ICamaraderieManeuver.EnemyInterrupted => interrupted;
        /// <summary>
        /// The player units are read through the powers, so a null power makes these getters throw.
        /// </summary>
        Unit ICamaraderieManeuver.PlayerUnit1 => playerPower1.Unit;
        UnitPower ICamaraderieManeuver.PlayerPower1 => playerPower1;
        PowerCategoryData ICamaraderieManeuver.PlayerPower1Category => playerPower1Category;
        IReadOnlyList<string> ICamaraderieManeuver.PlayerPower1Tags => maneuverData.playerPower1Tags;
        Unit ICamaraderieManeuver.PlayerUnit2 => playerPower2.Unit;
        UnitPower ICamaraderieManeuver.PlayerPower2 => playerPower2;
        PowerCategoryData ICamaraderieManeuver.PlayerPower2Category => playerPower2Category;
        IReadOnlyList<string> ICamaraderieManeuver.PlayerPower2Tags => maneuverData.playerPower2Tags;
        bool ICamaraderieManeuver.PlayerPowersInSequence => maneuverData.playerPowersInSequence;
        bool ICamaraderieManeuver.PreventedPlayerDeath => preventedDeath;
        int ICamaraderieManeuver.EnemiesKilled => enemiesKilled;

        #endregion
    }
}
