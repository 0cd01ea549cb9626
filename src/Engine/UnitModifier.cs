using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// A unit modifier.
    /// </summary>
    public class UnitModifier : Modifier {

        /// <summary>
        /// Instantiate a unit modifier.
        /// </summary>
        public UnitModifier(IGameContext context, UnitModifierData unitModifierData) 
        : base(context, unitModifierData) {
        }

        /// <summary>
        /// Get the modifier data.
        /// </summary>
        public UnitModifierData ModifierData {
            get {
                return modifierData as UnitModifierData;
            }
        }

        /// <summary>
        /// Whether this modifier heals the unit it comes to.
        /// </summary>
        public bool HasHealingProperties {
            get {
                // Either heal above zero is enough; zero or negative values in both give false.
                return ModifierData.healPercent > 0f || ModifierData.healAbsolute > 0f;
            }
        }
    }

}
