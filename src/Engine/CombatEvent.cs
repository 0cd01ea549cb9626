/*
 * Abstract base for combat events: each event holds the Combat it belongs to and does its work in
 * Process. The combat reference is written to and read back from a CombatEventSave alongside the
 * base element data.
 */
namespace Peltetix.SRRW.Engine {
    public partial class Combat : GameElement {
        public abstract class CombatEvent : GameElement {
            protected Combat combat;

            public abstract void Process();

            public CombatEvent(Combat combat) : base(combat) {
                this.combat = combat;
            }

            /// <summary>
            /// Loading constructor: combat stays unset until Load restores it from the save.
            /// </summary>
            public CombatEvent(IGameContext context) : base(context) { }

            public override void Load(SRRWGameSave.GameElementSave save) {
                base.Load(save);

                var combatEventSave = save as SRRWGameSave.CombatSave.CombatEventSave;

                combat = combatEventSave.LoadCombat();
            }

            public override void Save(SRRWGameSave.GameElementSave save) {
                base.Save(save);

                var combatEventSave = save as SRRWGameSave.CombatSave.CombatEventSave;

                combatEventSave.SaveCombat(combat);
            }

            /// <summary>
            /// Transfer notifications do nothing by default; subclasses override only the ones they
            /// react to.
            /// </summary>
            public virtual void NotifyHealthTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount) { }
            public virtual void NotifyArmorTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount) { }
            public virtual void NotifyShieldTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount) { }
            public virtual void NotifyEnergyTransfer(CombatUnitEffect effect, CombatUnit source, CombatUnit target, float amount) { }
        }
    }
}
