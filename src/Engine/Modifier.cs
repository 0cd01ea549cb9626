using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// A modifier.
    /// </summary>
    public abstract class Modifier : GameElement {

        /// <summary>
        /// Held as the base data type. Subclasses such as PowerModifier cast it to their own data
        /// type.
        /// </summary>
        protected ModifierData modifierData;

        /// <summary>
        /// Instantiate a modifier.
        /// </summary>
        public Modifier(IGameContext context, ModifierData modifierData) 
        : base(context, modifierData) {

            this.modifierData = modifierData;
        }

        /// <summary>
        /// The name of this modifier.
        /// </summary>
        public string Name {
            get {
                // The name is a key looked up in the modifier strings on every read and is never
                // cached.
                return Game.GetModifierString(modifierData.name);
            }
        }

        /// <summary>
        /// The description of this modifier.
        /// </summary>
        public string Description {
            get {
                return Game.GetModifierString(modifierData.description);
            }
        }

        /// <summary>
        /// Get the modifier data.
        /// </summary>
        public ModifierData ModifierData {
            get {
                return modifierData;
            }
        }
    }

}
