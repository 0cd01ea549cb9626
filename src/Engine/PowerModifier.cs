using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// A power modifier.
    /// </summary>
    public class PowerModifier : Modifier {

        /// <summary>
        /// Instantiate a power modifier.
        /// </summary>
        public PowerModifier(IGameContext context, PowerModifierData powerModifierData) 
        : base(context, powerModifierData) {
        }

        /// <summary>
        /// Get the modifier data.
        /// </summary>
        public PowerModifierData ModifierData {
            // This hides the base property with an 'as' cast. The constructor only accepts
            // PowerModifierData, so the cast always yields that type here.
            get {
                return modifierData as PowerModifierData;
            }
        }
    }

}
