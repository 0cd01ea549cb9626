/*
 * Represents one scheduled use of a unit's power against a target, with flags that mark return
 * fire, overwatch or vulnerability follow-up uses. It works out which units are actually hit at
 * run time and issues the power's pre-execution event at most once. It also keeps the effects
 * tethered to the execution and supplies a seeded randomizer for random target picks. Apart from
 * the randomizer and the combo link, this state round-trips through a CombatPowerExecutionSave;
 * the combo link is found lazily on first access after loading.
 */
using Peltetix.SRRW.Data;
using System.Collections.Generic;
using System.Linq;

namespace Peltetix.SRRW.Engine {
    public partial class Combat : GameElement {
        public class CombatPowerExecution : GameElement {
            public Combat combat { get; private set; }
            public CombatUnitPower power { get; private set; }
            /// <summary>
            /// Lazy getter: while comboLinkNotLoaded is set, the first read calls FindComboLink
            /// once, clears the flag and caches the result.
            /// </summary>
            public CombatUnitPower comboLink { get { if(comboLinkNotLoaded) { comboLinkNotLoaded = false; loadedComboLink = power.FindComboLink(); } return loadedComboLink; } private set { loadedComboLink = value; } }
            private CombatUnitPower loadedComboLink;
            private bool comboLinkNotLoaded;

            public CombatUnit target { get; private set; }
            public CombatTime scheduleTime { get; private set; }
            public bool isReturnFire { get; private set; }
            public bool isOverwatch { get; private set; }
            public bool isVulnerabilityFollowUp { get; private set; }

            /// <summary>
            /// Looked up from the combat schedule on each read, unlike scheduleTime, which is fixed
            /// at construction or load.
            /// </summary>
            public CombatTime ExecutionTime { get { return combat.schedule.FindPowerExecutionTime(this); } }

            private GameElementCollection<CombatUnitEffect> tetheredEffects;
            private bool preExecutionEventTriggered;
            private System.Random random;

            public GameElementCollection<CombatUnitEffect>.ReadOnlyCollection TetheredEffects { get { return tetheredEffects.ReadOnly; } }

            /// <summary>
            /// Convenience constructor for ordinary uses: all three flags are false, and a combo
            /// power's link is resolved right away rather than lazily.
            /// </summary>
            public CombatPowerExecution(Combat combat, CombatUnitPower power, CombatUnit target, CombatTime scheduleTime)
                : this(combat, power, target, scheduleTime, false, false, false) {
                if(power.Power.IsComboPower) {
                    this.comboLink = power.FindComboLink();
                }
            }

            /// <summary>
            /// Executions built directly with this constructor leave comboLink null because
            /// comboLinkNotLoaded stays false; the tethered effect collection starts empty.
            /// </summary>
            public CombatPowerExecution(Combat combat, CombatUnitPower power, CombatUnit target, CombatTime scheduleTime,
                bool isReturnFire, bool isOverwatch, bool isVulnerabilityFollowUp) : base(combat) {
                this.combat = combat;
                this.power = power;
                this.target = target;
                this.scheduleTime = scheduleTime;
                this.isReturnFire = isReturnFire;
                this.isOverwatch = isOverwatch;
                this.isVulnerabilityFollowUp = isVulnerabilityFollowUp;
                this.tetheredEffects = new GameElementCollection<CombatUnitEffect>(null);
            }

            public CombatPowerExecution(IGameContext context) : base(context) { }

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var combatPowerExecutionSave = save as SRRWGameSave.CombatSave.CombatPowerExecutionSave;

                this.combat = combatPowerExecutionSave.LoadCombat();
                this.power = combatPowerExecutionSave.LoadPower();
                this.target = combatPowerExecutionSave.LoadTarget();
                this.scheduleTime = combatPowerExecutionSave.LoadScheduleTime();
                this.isReturnFire = combatPowerExecutionSave.LoadIsReturnFire();
                this.isOverwatch = combatPowerExecutionSave.LoadIsOverwatch();
                this.isVulnerabilityFollowUp = combatPowerExecutionSave.LoadIsVulnerabilityFollowUp();
                this.tetheredEffects = combatPowerExecutionSave.LoadTetheredEffects();
                this.preExecutionEventTriggered = combatPowerExecutionSave.LoadPreExecutionEventTriggered();
                this.comboLinkNotLoaded = this.power != null && this.power.Power.IsComboPower; // found once the combat is loaded
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);

                var combatPowerExecutionSave = save as SRRWGameSave.CombatSave.CombatPowerExecutionSave;

                combatPowerExecutionSave.SaveCombat(this.combat);
                combatPowerExecutionSave.SavePower(this.power);
                combatPowerExecutionSave.SaveTarget(this.target);
                combatPowerExecutionSave.SaveScheduleTime(this.scheduleTime);
                combatPowerExecutionSave.SaveIsReturnFire(this.isReturnFire);
                combatPowerExecutionSave.SaveIsOverwatch(this.isOverwatch);
                combatPowerExecutionSave.SaveIsVulnerabilityFollowUp(this.isVulnerabilityFollowUp);
                combatPowerExecutionSave.SaveTetheredEffects(this.tetheredEffects);
                combatPowerExecutionSave.SavePreExecutionEventTriggered(this.preExecutionEventTriggered);
            }

            public void RedirectTarget(CombatUnit unit) {
                target = unit;
            }

            public void AddTetheredEffect(CombatUnitEffect tetheredEffect) {
                tetheredEffects.Add(tetheredEffect);
            }

            public CombatUnit GetOtherUnitInCombo(CombatUnit unit) {
                return power.Unit == unit ? comboLink?.Unit : power.Unit;
            }

            public CombatUnitPower.TargetGroup GetTargetGroup() {
                var targetGroup = new CombatUnitPower.TargetGroup();

                // Self and Single powers hit only the stored target. The target is kept only if
                // its state matches the power: dead for powers that target dead enemies, alive
                // otherwise.
                if((power.Power.Target == Power.PowerTarget.Self || power.Power.Target == Power.PowerTarget.Single) && target != null) {
                    if(power.TargetsDeadEnemies ? target.State == CombatUnit.UnitState.Dead : target.State != CombatUnit.UnitState.Dead) {
                        targetGroup.Add(target.Position);
                    }
                }
                else if(power.Power.Target == Power.PowerTarget.Other && target != null) {
                    // Other powers apply the same state rule but never include the caster, so the
                    // group is empty when the target is the power's own unit.
                    if(target != power.Unit && (power.TargetsDeadEnemies ? target.State == CombatUnit.UnitState.Dead : target.State != CombatUnit.UnitState.Dead)) {
                        targetGroup.Add(target.Position);
                    }
                }
                else {
                    // Any other target mode, or a missing target, falls back to the first valid
                    // target group, filtered by the same dead-or-alive rule; with no valid groups
                    // the result is an empty group.
                    var validTargets = power.GetValidTargets();

                    if(validTargets.Count > 0) {
                        var group = validTargets[0];

                        for(int i = 0, c = group.Count; i < c; ++i) {
                            var unit = combat.GetUnitAtPosition(group[i]);

                            if(unit != null && (power.TargetsDeadEnemies ? unit.State == CombatUnit.UnitState.Dead : unit.State != CombatUnit.UnitState.Dead)) {
                                targetGroup.Add(unit.Position);
                            }
                        }
                    }
                }

                return targetGroup;
            }

            public bool TargetsUnit(CombatUnit unit) {
                // Recomputes the target group on every call, so the answer reflects redirects and
                // deaths that happened after scheduling.
                return GetTargetGroup().Contains(unit.Position);
            }

            public EventStage GetPreExecutionEvent() {
                // Returns the event only the first time it is requested. The flag is saved, so a
                // reloaded execution does not fire the event again. Later calls, or a power with
                // no such event, return null.
                if(Game.HasEvent(power.Power.Power.PowerData.preExecutionEvent) && !preExecutionEventTriggered) {
                    preExecutionEventTriggered = true;
                    return Game.GenerateEvent(power.Power.Power.PowerData.preExecutionEvent, EventStage.EventPriority.InCombat);
                }

                return null;
            }

            public void ResetPowerRandomizer() {
                // The same combat, power and round always give the same seed and therefore the
                // same sequence of random targets.
                var seed = combat.ID.GetHashCode() + power.ID.GetHashCode() + scheduleTime.Rounds;
                // random is assigned only here and Load does not restore it, so this must run
                // before GetNextRandomTarget.
                random = Random.GetSeededRandomizer(seed);
            }

            public CombatUnit GetNextRandomTarget(List<CombatUnit> targets) {
                // targets must be non-empty; each call advances the seeded sequence.
                var index = Random.Range(random, 0, targets.Count);
                return targets[index];
            }
        }
    }
}
