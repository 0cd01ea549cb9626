/*
 * Stores a camaraderie unlock and a camaraderie maneuver tracker in a game save by turning their
 * object references into strings, and turns those strings back into objects on load. Units, combos
 * and dialogue texts go through the owning save's shared collections: their Save returns the
 * string kept in a field, and their Load resolves it. Traits and unit data are stored by ID and
 * looked up through the game context. The tracker's unit and power-execution keys belong to one
 * saved combat, found by the tracker's combat key, so SaveCombat must run before the methods that
 * store those keys. Power result lists are copied item by item into nested result save objects.
 */
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Engine
{
    public partial class SRRWGameSave
    {
        [System.Serializable] public partial class CamaraderieUnlockSave : GameElementSave
        {
            /// <summary>
            /// Key returned by the save's unit collection for the first unit of the pair;
            /// LoadFirstUnit resolves it back through that same collection.
            /// </summary>
            [SerializeField] private string firstUnit;
            [SerializeField] private string secondUnit;
            /// <summary>
            /// Trait IDs, one per trait, in the order of the list passed to the matching Save
            /// method.
            /// </summary>
            [SerializeField] private List<string> firstUnitTraits, secondUnitTraits;
            /// <summary>
            /// Unit data IDs taken from each item's id field; unlike the two unit keys above, these
            /// do not go through the save's unit collection.
            /// </summary>
            [SerializeField] private List<string> units;
            /// <summary>
            /// Keys produced by the save's combo collection for a whole GameElementCollection,
            /// resolved as a group by LoadCombos.
            /// </summary>
            [SerializeField] private List<string> combos;
            [SerializeField] private List<string> dialogues;

            /// <summary>
            /// Only hands the owning save to the base class; each field keeps its default until a
            /// Save method fills it.
            /// </summary>
            public CamaraderieUnlockSave(SRRWGameSave save) : base(save)
            {
            }

            /// <summary>
            /// Resolves the stored key through the owning save's unit collection; the key is
            /// whatever SaveFirstUnit last stored.
            /// </summary>
            public Unit LoadFirstUnit() => this.save.units.Load(this.firstUnit);
            public Unit LoadSecondUnit() => this.save.units.Load(this.secondUnit);
            public GameElementCollection<Combo> LoadCombos() => this.save.combos.Load(this.combos);
            public GameElementCollection<DialogueText> LoadDialogues() => this.save.dialogueTexts.Load(this.dialogues);

            /// <summary>
            /// Builds a new list by asking the game context for each stored trait ID in turn, so
            /// the result keeps the saved order and length; the stored list must not be null, since
            /// ForEach is called on it directly.
            /// </summary>
            public List<Trait> LoadFirstUnitTraits()
            {
                List<Trait> firstUnitTraits = new List<Trait>();
                this.firstUnitTraits.ForEach(t => firstUnitTraits.Add(this.save.context.Game.GetTrait(t)));
                return firstUnitTraits;
            }

            /// <summary>
            /// Mirror of LoadFirstUnitTraits, using the second unit's trait IDs.
            /// </summary>
            public List<Trait> LoadSecondUnitTraits()
            {
                List<Trait> secondUnitTraits = new List<Trait>();
                this.secondUnitTraits.ForEach(t => secondUnitTraits.Add(this.save.context.Game.GetTrait(t)));
                return secondUnitTraits;
            }

            /// <summary>
            /// Resolves each stored unit data ID through the game context in order; for example,
            /// two stored IDs give a two-item list in the same order.
            /// </summary>
            public List<Peltetix.SRRW.Data.UnitData> LoadUnits()
            {
                List<Peltetix.SRRW.Data.UnitData> units = new List<Peltetix.SRRW.Data.UnitData>();
                this.units.ForEach(u => units.Add(this.save.context.Game.GetUnitData(u)));
                return units;
            }

            /// <summary>
            /// The collection's Save returns the string to keep, which overwrites any key stored
            /// earlier for this slot.
            /// </summary>
            public void SaveFirstUnit(Unit firstUnit) => this.firstUnit = this.save.units.Save(firstUnit);
            public void SaveSecondUnit(Unit secondUnit) => this.secondUnit = this.save.units.Save(secondUnit);
            public void SaveCombos(GameElementCollection<Combo> combos) => this.combos = this.save.combos.Save(combos);
            public void SaveDialogues(GameElementCollection<DialogueText> dialogues) => this.dialogues = this.save.dialogueTexts.Save(dialogues);

            /// <summary>
            /// Replaces the stored IDs with a fresh list of each trait's ID, so nothing from an
            /// earlier save remains; an empty input stores an empty list, and a null input cannot
            /// be used because ForEach is called on it.
            /// </summary>
            public void SaveFirstUnitTraits(List<Trait> firstUnitTraits)
            {
                this.firstUnitTraits = new List<string>();
                firstUnitTraits.ForEach(t => this.firstUnitTraits.Add(t.ID));
            }

            public void SaveSecondUnitTraits(List<Trait> secondUnitTraits)
            {
                this.secondUnitTraits = new List<string>();
                secondUnitTraits.ForEach(t => this.secondUnitTraits.Add(t.ID));
            }

            /// <summary>
            /// Stores each unit data's id field in input order and discards any IDs saved earlier.
            /// </summary>
            public void SaveUnits(List<Peltetix.SRRW.Data.UnitData> units)
            {
                this.units = new List<string>();
                units.ForEach(u => this.units.Add(u.id));
            }
        }

        public partial class CamaraderieManeuverTrackerSave : GameElementSave
        {
            /// <summary>
            /// Passes the owning save to the base and then to each stored power result save in all
            /// three lists, so each nested result save gets the same owning save as the tracker.
            /// </summary>
            public override void Initialize(SRRWGameSave save)
            {
                base.Initialize(save);
                foreach (var power in this.enemyPowerResults)
                {
                    power.Initialize(save);
                }
                foreach (var power in this.playerPower1Results)
                {
                    power.Initialize(save);
                }
                foreach (var power in this.playerPower2Results)
                {
                    power.Initialize(save);
                }
            }

            /// <summary>
            /// Exposes the raw maneuver key without resolving it through the maneuver manager.
            /// </summary>
            public string ManeuverID => maneuver;

            // Load
            public CamaraderieManeuver LoadManeuver() => this.save.camaraderieManeuverManager.SavedManeuvers.Load(this.maneuver);
            /// <summary>
            /// Besides loading the combat, this key selects which saved combat the unit and
            /// power-execution keys below are resolved in.
            /// </summary>
            public Combat LoadCombat() => this.save.combats.Load(this.combat);
            /// <summary>
            /// Looks up the combat save by the tracker's combat key, then resolves the unit key in
            /// that combat's own unit collection; a unit key only has meaning together with the
            /// combat key it was saved under.
            /// </summary>
            public Combat.CombatUnit LoadEnemyUnit() => this.save.combats[this.combat].CombatUnits.Load(this.enemyUnit);
            public Combat.CombatUnit LoadPlayerUnit1() => this.save.combats[this.combat].CombatUnits.Load(this.playerUnit1);
            public Combat.CombatUnit LoadPlayerUnit2() => this.save.combats[this.combat].CombatUnits.Load(this.playerUnit2);
            /// <summary>
            /// A null or empty key means no execution was saved, and null is returned without
            /// reading the combat save.
            /// </summary>
            public Combat.CombatPowerExecution LoadEnemyPowerExecution() => string.IsNullOrEmpty(this.enemyPowerExecution) ? null : this.save.combats[this.combat].CombatPowerExecutions.Load(this.enemyPowerExecution);
            public bool LoadEnemyPowerKillsPlayer() => this.enemyPowerKillsPlayer;
            public bool LoadEnemyPowerInterrupted() => this.enemyPowerInterrupted;
            public Combat.CombatPowerExecution LoadPlayerPower1Execution() => string.IsNullOrEmpty(this.playerPower1Execution) ? null : this.save.combats[this.combat].CombatPowerExecutions.Load(this.playerPower1Execution);
            public Combat.CombatPowerExecution LoadPlayerPower2Execution() => string.IsNullOrEmpty(this.playerPower2Execution) ? null : this.save.combats[this.combat].CombatPowerExecutions.Load(this.playerPower2Execution);
            public float LoadInitialHealthPercent() => this.initialHealthPercent;
            public float LoadInitialShieldPercent() => this.initialShieldPercent;
            
            /// <summary>
            /// Returns null when no list was stored, which callers can tell apart from a stored
            /// empty list; otherwise it adds each nested save's Load result in stored order.
            /// </summary>
            public IList<Combat.CombatPowerResult> LoadEnemyPowerResults()
            {
                if (this.enemyPowerResults == null)
                {
                    return null;
                }

                var results = new List<Combat.CombatPowerResult>();
                foreach (var powerResult in this.enemyPowerResults)
                {
                    results.Add(powerResult.Load());
                }
                return results;
            }

            public IList<Combat.CombatPowerResult> LoadPlayerPower1Results()
            {
                if (this.playerPower1Results == null)
                {
                    return null;
                }

                var results = new List<Combat.CombatPowerResult>();
                foreach (var powerResult in this.playerPower1Results)
                {
                    results.Add(powerResult.Load());
                }
                return results;
            }
            
            public IList<Combat.CombatPowerResult> LoadPlayerPower2Results()
            {
                if (this.playerPower2Results == null)
                {
                    return null;
                }

                var results = new List<Combat.CombatPowerResult>();
                foreach (var powerResult in this.playerPower2Results)
                {
                    results.Add(powerResult.Load());
                }
                return results;
            }

            // Save

            public void SaveManeuver(CamaraderieManeuver maneuver) => this.maneuver = this.save.camaraderieManeuverManager.SavedManeuvers.Save(maneuver);
            /// <summary>
            /// Must run before the unit and power-execution save methods, because they index the
            /// save's combats by the key stored here.
            /// </summary>
            public void SaveCombat(Combat combat) => this.combat = this.save.combats.Save(combat);
            public void SaveEnemyUnit(Combat.CombatUnit enemyUnit) => this.enemyUnit = this.save.combats[this.combat].CombatUnits.Save(enemyUnit);
            public void SavePlayerUnit1(Combat.CombatUnit playerUnit1) => this.playerUnit1 = this.save.combats[this.combat].CombatUnits.Save(playerUnit1);
            public void SavePlayerUnit2(Combat.CombatUnit playerUnit2) => this.playerUnit2 = this.save.combats[this.combat].CombatUnits.Save(playerUnit2);
            /// <summary>
            /// A null execution stores a null key, which LoadEnemyPowerExecution turns back into
            /// null.
            /// </summary>
            public void SaveEnemyPowerExecution(Combat.CombatPowerExecution enemyPowerExecution) => this.enemyPowerExecution = enemyPowerExecution == null ? null : this.save.combats[this.combat].CombatPowerExecutions.Save(enemyPowerExecution);
            public void SaveEnemyPowerKillsPlayer(bool enemyPowerKillsPlayer) => this.enemyPowerKillsPlayer = enemyPowerKillsPlayer;
            public void SaveEnemyPowerInterrupted(bool enemyPowerInterrupted) => this.enemyPowerInterrupted = enemyPowerInterrupted;
            public void SavePlayerPower1Execution(Combat.CombatPowerExecution playerPower1Execution) => this.playerPower1Execution = playerPower1Execution == null ? null : this.save.combats[this.combat].CombatPowerExecutions.Save(playerPower1Execution);
            public void SavePlayerPower2Execution(Combat.CombatPowerExecution playerPower2Execution) => this.playerPower2Execution = playerPower2Execution == null ? null : this.save.combats[this.combat].CombatPowerExecutions.Save(playerPower2Execution);
            public void SaveInitialHealthPercent(float initialHealthPercent) => this.initialHealthPercent = initialHealthPercent;
            public void SaveInitialShieldPercent(float initialShieldPercent) => this.initialShieldPercent = initialShieldPercent;
            
            /// <summary>
            /// A null input returns early and leaves any previously stored list as it was;
            /// otherwise the stored list is replaced, and each result is copied into a new result
            /// save tied to the owning save.
            /// </summary>
            public void SaveEnemyPowerResults(IList<Combat.CombatPowerResult> enemyPowerResults)
            {
                if (enemyPowerResults == null)
                {
                    return;
                }
                
                this.enemyPowerResults = new List<CombatSave.CombatPowerResultSave>();
                foreach (var result in enemyPowerResults)
                {
                    var powerResultSave = new CombatSave.CombatPowerResultSave(this.save);
                    powerResultSave.Save(result);
                    this.enemyPowerResults.Add(powerResultSave);
                }
            }
            
            /// <summary>
            /// Same pattern as SaveEnemyPowerResults, applied to the first player power's results.
            /// </summary>
            public void SavePlayerPower1Results(IList<Combat.CombatPowerResult> playerPower1Results)
            {
                if (playerPower1Results == null)
                {
                    return;
                }

                this.playerPower1Results = new List<CombatSave.CombatPowerResultSave>();
                foreach (var result in playerPower1Results)
                {
                    var powerResultSave = new CombatSave.CombatPowerResultSave(this.save);
                    powerResultSave.Save(result);
                    this.playerPower1Results.Add(powerResultSave);
                }
            }
            
            /// <summary>
            /// Same pattern as SaveEnemyPowerResults, applied to the second player power's results.
            /// </summary>
            public void SavePlayerPower2Results(IList<Combat.CombatPowerResult> playerPower2Results)
            {
                if (playerPower2Results == null)
                {
                    return;
                }

                this.playerPower2Results = new List<CombatSave.CombatPowerResultSave>();
                foreach (var result in playerPower2Results)
                {
                    var powerResultSave = new CombatSave.CombatPowerResultSave(this.save);
                    powerResultSave.Save(result);
                    this.playerPower2Results.Add(powerResultSave);
                }
            }
        }
    }
}
