using System.Collections.Generic;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// Represents a float value with percentage and absolute modifiers.
    /// </summary>
    public class ModifiedValue {

        /// <summary>
        /// Modifier categories.
        /// </summary>
        public enum Category {
            HeroPerks,
            LevelUp,
            Equipment,
            Other,
        }

        /// <summary>
        /// Equality comparer for modifier categories.
        /// </summary>
        private class CategoryComparer : IEqualityComparer<Category> {
            // Categories are considered equal when they are the same
            public bool Equals(Category x, Category y) {
                return x == y;
            }

            // Category hash code is just its value as an int
            public int GetHashCode(Category obj) {
                return (int)obj;
            }
        }

        // Category comparer
        // Used for the modifier dictionaries
        private static CategoryComparer categoryComparer = new CategoryComparer();

        // The base value
        private float baseValue;

        // Percentage modifiers
        private Dictionary<Category, List<float>> percentageModifiers;

        // Absolute modifiers
        private Dictionary<Category, List<float>> absoluteModifiers;

        // Flag to indicate if the value needs recalculation
        private bool dirty = true;

        // The actual value after applying the multiplier and modifier
        private float actualValue;

        /// <summary>
        /// Create a new ModifiedValue instance.
        /// </summary>
        public ModifiedValue(float baseValue) {
            this.baseValue = baseValue;

            // Every category gets a list up front because the add methods and Recalculate index
            // the dictionaries directly, and a missing key would throw KeyNotFoundException.
            percentageModifiers = new Dictionary<Category, List<float>>(categoryComparer);
            percentageModifiers[Category.HeroPerks] = new List<float>();
            percentageModifiers[Category.LevelUp] = new List<float>();
            percentageModifiers[Category.Equipment] = new List<float>();
            percentageModifiers[Category.Other] = new List<float>();

            absoluteModifiers = new Dictionary<Category, List<float>>(categoryComparer);
            absoluteModifiers[Category.HeroPerks] = new List<float>();
            absoluteModifiers[Category.LevelUp] = new List<float>();
            absoluteModifiers[Category.Equipment] = new List<float>();
            absoluteModifiers[Category.Other] = new List<float>();
        }

        /// <summary>
        /// Get or set the base value.
        /// </summary>
        public float BaseValue {
            get {
                return baseValue;
            }
            set {
                baseValue = value;
                // Any change that affects the result must set dirty, or Value keeps returning the
                // stale cached result.
                dirty = true;
            }
        }

        /// <summary>
        /// Get the modified value.
        /// </summary>
        public float Value {
            get {
                // Recomputed lazily on the first read after any change, so many modifiers can be
                // added for a single recalculation.
                if (dirty) {
                    Recalculate();
                }
                return actualValue;
            }
        }

        /// <summary>
        /// Add a new percentage modifier.
        /// </summary>
        public void AddPercentageModifier(float modifier, Category category = Category.Other) {
            // Stored as a fraction, so passing 50 records 0.5 and adds 50% to this category's
            // multiplier.
            percentageModifiers[category].Add(modifier * 0.01f);
            dirty = true;
        }

        /// <summary>
        /// Add a new absolute modifier.
        /// </summary>
        public void AddAbsoluteModifier(float modifier, Category category = Category.Other) {
            absoluteModifiers[category].Add(modifier);
            dirty = true;
        }

        /// <summary>
        /// Convenience function to add both a percentage and absolute modifier.
        /// </summary>
        public void AddModifiers(float percentageModifier, float absoluteModifier, Category category = Category.Other) {
            percentageModifiers[category].Add(percentageModifier * 0.01f);
            absoluteModifiers[category].Add(absoluteModifier);
            dirty = true;
        }

        /// <summary>
        /// Perform a deep copy of this modified value.
        /// </summary>
        public ModifiedValue DeepCopy() {
            var newModifiedValue = new ModifiedValue(baseValue);
            // Each list is copied, so modifiers added to the copy never reach the original and the
            // reverse.
            newModifiedValue.percentageModifiers = new Dictionary<Category, List<float>>();
            newModifiedValue.percentageModifiers[Category.HeroPerks] = new List<float>(percentageModifiers[Category.HeroPerks]);
            newModifiedValue.percentageModifiers[Category.LevelUp] = new List<float>(percentageModifiers[Category.LevelUp]);
            newModifiedValue.percentageModifiers[Category.Equipment] = new List<float>(percentageModifiers[Category.Equipment]);
            newModifiedValue.percentageModifiers[Category.Other] = new List<float>(percentageModifiers[Category.Other]);
            newModifiedValue.absoluteModifiers = new Dictionary<Category, List<float>>();
            newModifiedValue.absoluteModifiers[Category.HeroPerks] = new List<float>(absoluteModifiers[Category.HeroPerks]);
            newModifiedValue.absoluteModifiers[Category.LevelUp] = new List<float>(absoluteModifiers[Category.LevelUp]);
            newModifiedValue.absoluteModifiers[Category.Equipment] = new List<float>(absoluteModifiers[Category.Equipment]);
            newModifiedValue.absoluteModifiers[Category.Other] = new List<float>(absoluteModifiers[Category.Other]);

            // The cached result and flag carry over, so a clean copy returns the same Value
            // without recomputing.
            newModifiedValue.dirty = dirty;
            newModifiedValue.actualValue = actualValue;

            return newModifiedValue;
        }

        /// <summary>
        /// Categories apply in a fixed order, and each stage uses the previous result as its base,
        /// so later percentages also scale earlier absolute bonuses. Example: base 100, HeroPerks
        /// +10% and +5 gives 115; Equipment +20% then gives 138.
        /// </summary>
        private void Recalculate() {
            actualValue = Recalculate(Category.HeroPerks, baseValue);
            actualValue = Recalculate(Category.LevelUp, actualValue);
            actualValue = Recalculate(Category.Equipment, actualValue);
            actualValue = Recalculate(Category.Other, actualValue);
        }

        /// <summary>
        /// Within a category, percentages add rather than compound: +10% and +20% give x1.3, not
        /// x1.32. Absolute bonuses are added after multiplying. Empty lists give x1 and +0, so the
        /// value passes through unchanged.
        /// </summary>
        private float Recalculate(Category category, float baseValue) {
            var multiplier = 1f;
            foreach (var modifier in percentageModifiers[category]) {
                multiplier += modifier;
            }

            var bonus = 0f;
            foreach (var modifier in absoluteModifiers[category]) {
                bonus += modifier;
            }

            return baseValue * multiplier + bonus;
        }

        /// <summary>
        /// Implicitly convert a float to a modified value.
        /// </summary>
        public static implicit operator ModifiedValue(float value) {
            // The new instance has the given base and no modifiers.
            return new ModifiedValue(value);
        }

        /// <summary>
        /// Implicitly convert a modified value back into float.
        /// </summary>
        public static implicit operator float(ModifiedValue value) {
            // A null reference converts to 0 instead of throwing.
            if (value == null) {
                return 0f;
            }
            return value.Value;
        }
    }

}
