/*
 * Ties one effect to one unit as a saveable game element, one instance per application. Load and
 * Save call the base class first, then move the unit and effect through a unit effect save.
 */
namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// An effect as it sits on a unit (one instance per application).
    /// </summary>
    public class UnitEffect : GameElement
    {
        private Unit unit;
        private Effect effect;

        /// <summary>
        /// The new GUID appended to the unit and effect IDs keeps identifiers distinct when the
        /// same effect is applied to one unit more than once.
        /// </summary>
        public UnitEffect(Unit unit, Effect effect)
            : base(unit, unit.ID + "_" + effect.ID + "_" + System.Guid.NewGuid())
        {
            this.unit = unit;
            this.effect = effect;
        }

        public UnitEffect(IGameContext context)
            : base(context) { }

        public override void Load(SRRWGameSave.GameElementSave save)
        {
            base.Load(save);

            SRRWGameSave.UnitEffectSave unitEffectSave = save as SRRWGameSave.UnitEffectSave;
            unit = unitEffectSave.LoadUnit();
            effect = unitEffectSave.LoadEffect();
        }

        public override void Save(SRRWGameSave.GameElementSave save)
        {
            base.Save(save);

            (save as SRRWGameSave.UnitEffectSave).SaveUnit(unit);
            (save as SRRWGameSave.UnitEffectSave).SaveEffect(effect);
        }

        public Unit Unit { get { return unit; } }
        public Effect Effect { get { return effect; } }
    }
}
