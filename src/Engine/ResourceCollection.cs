using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// A collection of resources.
    /// </summary>
    public class ResourceCollection {

        // The ReadOnlyCollection view of this resource collection
        private ReadOnlyCollection readOnlyCollection;

        // The string builder, instantiated as needed
        private StringBuilder stringOutput;

        // The amounts of each resource, indexed by resource type ID string
        private Dictionary<string, int> amounts = new Dictionary<string, int>();

        /// <summary>
        /// Instantiate a ResourceCollection.
        /// </summary>
        public ResourceCollection() {
            // The view is made once and wraps this same instance, so it shows every later change.
            readOnlyCollection = new ReadOnlyCollection(this);
        }

        /// <summary>
        /// Instantiate a ResourceCollection of a single resource type.
        /// </summary>
        public ResourceCollection(ResourceType resourceType, int amount) : this() {
            this[resourceType] = amount;
        }

        /// <summary>
        /// Instantiate a ResourceCollection from the provided data source.
        /// </summary>
        public ResourceCollection(IGameContext context, string[] resourceCollectionData) : this() {
            // The data is flat pairs: id, amount, id, amount. Given ["a","5","b"], only a=5 is
            // read, and a trailing unpaired id is dropped. Unknown ids and unparsable amounts are
            // skipped, and a repeated id keeps its last amount.
            for (int i = 1, len = resourceCollectionData.Length; i < len; i += 2) {
                var resourceTypeID = resourceCollectionData[i - 1];
                var amountString = resourceCollectionData[i];
                if (context.Game.HasResourceType(resourceTypeID)) {
                    var resourceType = context.Game.GetResourceType(resourceTypeID);
                    int amount;
                    if (Int32.TryParse(amountString, out amount)) {
                        this[resourceType] = amount;
                    }
                }
            }
        }

        /// <summary>
        /// Get the read only view of this collection
        /// </summary>
        public ReadOnlyCollection ReadOnly {
            get {
                return readOnlyCollection;
            }
        }

        /// <summary>
        /// Determine if this collection has no resources.
        /// </summary>
        public bool IsZero {
            get {
                // Because zeros are never stored, an empty dictionary means every amount is zero.
                // A negative amount makes this false.
                return amounts.Count == 0;
            }
        }
        
        /// <summary>
        /// The number of resource types stored in this collection.
        /// </summary>
        public int Size {
            get {
                return amounts.Count;
            }
        }

        /// <summary>
        /// Get or set the amount for a specific resource type.
        /// </summary>
        public int this[ResourceType type] {
            get {
                return this[type.ID];
            }
            set {
                this[type.ID] = value;
            }
        }

        /// <summary>
        /// Get or set the amount for a resource by resource type ID.
        /// </summary>
        private int this[string id] {
            get {
                // A resource that is absent reads as 0.
                if (amounts.ContainsKey(id)) {
                    return amounts[id];
                }
                else {
                    return 0;
                }
            }
            set {
                // Setting 0 removes the key, which keeps the collection sparse.
                if (value == 0) {
                    amounts.Remove(id);
                }
                else {
                    amounts[id] = value;
                }
            }
        }

        /// <summary>
        /// Remove all non-persistent resources from this collection.
        /// </summary>
        public void ClearNonPersistentResources(IGameContext context) {
            // The keys are copied because setting an amount to 0 removes it from the dictionary
            // being looped over.
            foreach (var id in new List<string>(amounts.Keys)) {
                var resourceType = context.Game.GetResourceType(id);
                if (!resourceType.ResourceTypeData.persistent) {
                    this[id] = 0;
                }
            }
        }

        /// <summary>
        /// Remove all resources which reset when an active mission is abandoned
        /// and restore them to the specified initial values.
        /// </summary>
        public void ResetResourcesForAbandonedMission(IGameContext context, ResourceCollection initialResources) {
            // This builds the union of both key sets. A resettable resource that is missing here
            // is restored from the initial values, and one that is missing from the initial values
            // drops to 0.
            var ids = new List<string>(amounts.Keys);
            foreach (var initialId in initialResources.amounts.Keys) {
                if (!amounts.ContainsKey(initialId)) {
                    ids.Add(initialId);
                }
            }
            foreach (var id in ids) {
                var resourceType = context.Game.GetResourceType(id);
                if (resourceType.ResourceTypeData.resetOnAbandonMission) {
                    this[id] = initialResources[id];
                }
            }
        }

        /// <inheritdoc/>
        public override string ToString() {
            if (stringOutput == null) {
                // The builder is kept on the instance and reused by every call.
                stringOutput = new StringBuilder();
            }
            stringOutput.Clear();
            foreach (var pair in amounts) {
                // Only positive amounts are listed, in dictionary order, so {a:3, b:-2, c:1}
                // prints "a=3, c=1".
                if (pair.Value > 0) {
                    stringOutput.Append(pair.Key);
                    stringOutput.Append("=");
                    stringOutput.Append(pair.Value);
                    stringOutput.Append(", ");
                }
            }
            if (stringOutput.Length > 0) {
                // Drops the trailing ", ".
                stringOutput.Remove(stringOutput.Length - 2, 2);
            }
            return stringOutput.ToString();
        }

        /// <inheritdoc/>
        public bool Equals(ResourceCollection other) {
            if ((object)other == null) {
                return false;
            }
            if ((object)this == (object)other) {
                return true;
            }
            // The types must match exactly, so an instance of a subclass never equals a base
            // instance.
            if (GetType() != other.GetType()) {
                return false;
            }
            // Compare amounts dictionaries
            foreach (var pair in amounts) {
                if (!other.amounts.ContainsKey(pair.Key) || other.amounts[pair.Key] != pair.Value) {
                    return false;
                }
            }
            foreach (var pair in other.amounts) {
                if (!amounts.ContainsKey(pair.Key) || amounts[pair.Key] != pair.Value) {
                    return false;
                }
            }
            return true;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) {
            if (obj == null) {
                return false;
            }
            if ((object)this == obj) {
                return true;
            }
            return Equals(obj as ResourceCollection);
        }

        /// <inheritdoc/>
        public override int GetHashCode() {
            var hash = 0;
            foreach (var pair in amounts) {
                // XOR does not depend on order, so collections with equal contents hash alike
                // whatever order their entries were added in.
                hash ^= pair.Key.GetHashCode() ^ pair.Value.GetHashCode();
            }
            return hash;
        }

        //******************************************************************************************
        // Operator overloading for resource collections
        //******************************************************************************************

        /// <summary>
        /// Add two resource collections.
        /// </summary>
        public static ResourceCollection operator +(ResourceCollection a, ResourceCollection b) {
            // Both operands are left unchanged. A missing key reads as 0, and a sum of 0 removes
            // the key, so {a:5} + {a:-5} is empty.
            var sum = new ResourceCollection();
            foreach (var pair in a.amounts) {
                sum[pair.Key] = pair.Value;
            }
            foreach (var pair in b.amounts) {
                sum[pair.Key] += pair.Value;
            }
            return sum;
        }

        /// <summary>
        /// Subtract one resource collection from another.
        /// </summary>
        public static ResourceCollection operator -(ResourceCollection a, ResourceCollection b) {
            var difference = new ResourceCollection();
            foreach (var pair in a.amounts) {
                difference[pair.Key] = pair.Value;
            }
            foreach (var pair in b.amounts) {
                // There is no clamping at zero: {a:3} - {a:5} gives {a:-2}.
                difference[pair.Key] -= pair.Value;
            }
            return difference;
        }

        /// <summary>
        /// Multiply a resource collection by a scalar factor, rounding down.
        /// </summary>
        public static ResourceCollection operator *(ResourceCollection resources, float factor) {
            var multiplied = new ResourceCollection();
            foreach (var pair in resources.amounts) {
                // FloorToInt rounds toward negative infinity: 5 × 0.5 gives 2, and -5 × 0.5 gives
                // -3. A result of 0 drops the key.
                multiplied[pair.Key] = Mathf.FloorToInt(pair.Value * factor);
            }
            return multiplied;
        }

        /// <summary>
        /// Negate a resource collection.
        /// </summary>
        public static ResourceCollection operator -(ResourceCollection resources) {
            // This goes through float multiplication, which is exact only while amounts stay
            // within ±16,777,216.
            return resources * -1f;
        }

        /// <summary>
        /// Determine if a resource collection meets or exceeds another resource collection.
        /// </summary>
        public static bool operator >=(ResourceCollection a, ResourceCollection b) {
            // Only b's keys are checked. a's extra resources are ignored, and a resource missing
            // from a counts as 0. This is no total order: for {x:2} and {y:1}, neither is >= the
            // other.
            foreach (var pair in b.amounts) {
                if (a[pair.Key] < pair.Value) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determine if a resource collection is met or exceeded by another resource collection.
        /// </summary>
        public static bool operator <=(ResourceCollection a, ResourceCollection b) {
            // This reuses >= with the operands swapped, so it shares the same partial-order
            // behaviour.
            return b >= a;
        }

        /// <summary>
        /// Determines whether two resource collections are equivalent.
        /// </summary>
        public static bool operator ==(ResourceCollection a, ResourceCollection b) {
            // The casts to object keep these null checks from calling this operator again.
            if ((object)a == null) {
                return (object)b == null;
            }
            return a.Equals(b);
        }

        /// <summary>
        /// Determines whether two resource collections are different.
        /// </summary>
        public static bool operator !=(ResourceCollection a, ResourceCollection b) {
            return !(a == b);
        }

        /// <summary>
        /// Read-only view of a resource collection.
        /// </summary>
        public class ReadOnlyCollection {

            // The underlying writable resource collection
            private ResourceCollection resourceCollection;
            
            /// <summary>
            /// Instantiate a ReadOnlyCollection
            /// </summary>
            public ReadOnlyCollection(ResourceCollection resourceCollection) {
                this.resourceCollection = resourceCollection;
            }

            /// <summary>
            /// Access the amount stored for a specific resource type.
            /// </summary>
            public int this[ResourceType type] {
                get {
                    return resourceCollection[type];
                }
            }

            /// <summary>
            /// Determine if this collection has no resources.
            /// </summary>
            public bool IsZero {
                get {
                    return resourceCollection.IsZero;
                }
            }

            /// <inheritdoc/>
            public override string ToString() {
                return resourceCollection.ToString();
            }

            /// <inheritdoc/>
            public bool Equals(ReadOnlyCollection other) {
                return resourceCollection.Equals(other.resourceCollection);
            }

            /// <inheritdoc/>
            public override bool Equals(object obj) {
                var otherView = obj as ReadOnlyCollection;
                // Unwraps a view, so a view equals another view or a plain collection with the
                // same contents.
                return resourceCollection.Equals((object)otherView != null ? otherView.resourceCollection : obj);
            }

            /// <inheritdoc/>
            public override int GetHashCode() {
                return resourceCollection.GetHashCode();
            }

            /// <summary>
            /// Add two read-only resource collections.
            /// </summary>
            public static ResourceCollection operator +(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection + b.resourceCollection;
            }

            /// <summary>
            /// Add a read-only and a writable resource collection.
            /// </summary>
            public static ResourceCollection operator +(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection + b;
            }

            /// <summary>
            /// Add a writable and a read-only resource collection.
            /// </summary>
            public static ResourceCollection operator +(ResourceCollection a, ReadOnlyCollection b) {
                return a + b.resourceCollection;
            }

            /// <summary>
            /// Subtract two read-only resource collections.
            /// </summary>
            public static ResourceCollection operator -(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection - b.resourceCollection;
            }

            /// <summary>
            /// Subtract a writable resource collection from a read-only one.
            /// </summary>
            public static ResourceCollection operator -(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection - b;
            }

            /// <summary>
            /// Subtract a read-only resource collection from a writable one.
            /// </summary>
            public static ResourceCollection operator -(ResourceCollection a, ReadOnlyCollection b) {
                return a - b.resourceCollection;
            }

            /// <summary>
            /// Multiply a read-only resource collection by a scalar factor.
            /// </summary>
            public static ResourceCollection operator *(ReadOnlyCollection resource, float factor) {
                return resource.resourceCollection * factor;
            }

            /// <summary>
            /// Negate a read-only resource collection.
            /// </summary>
            public static ResourceCollection operator -(ReadOnlyCollection a) {
                return -a.resourceCollection;
            }

            /// <summary>
            /// Determine if a read-only resource collection meets or exceeds another read-only resource collection.
            /// </summary>
            public static bool operator >=(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection >= b.resourceCollection;
            }

            /// <summary>
            /// Determine if a read-only resource collection meets or exceeds a writable resource collection.
            /// </summary>
            public static bool operator >=(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection >= b;
            }

            /// <summary>
            /// Determine if a writable resource collection meets or exceeds a read-only resource collection.
            /// </summary>
            public static bool operator >=(ResourceCollection a, ReadOnlyCollection b) {
                return a >= b.resourceCollection;
            }

            /// <summary>
            /// Determine if a read-only resource collection is met or exceeded by another read-only resource collection.
            /// </summary>
            public static bool operator <=(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection <= b.resourceCollection;
            }

            /// <summary>
            /// Determine if a read-only resource collection is met or exceeded by a writable resource collection.
            /// </summary>
            public static bool operator <=(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection <= b;
            }

            /// <summary>
            /// Determine if a writable resource collection is met or exceeded by a read-only resource collection.
            /// </summary>
            public static bool operator <=(ResourceCollection a, ReadOnlyCollection b) {
                return a <= b.resourceCollection;
            }

            /// <summary>
            /// Determines whether the specified read-only resource collection object is equivalent to this read-only resource collection object.
            /// </summary>
            public static bool operator ==(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection == b.resourceCollection;
            }

            /// <summary>
            /// Determines whether the specified writable resource collection object is equivalent to this read-only resource collection object.
            /// </summary>
            public static bool operator ==(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection == b;
            }

            /// <summary>
            /// Determines whether the specified read-only resource collection object is equivalent to this writable resource collection object.
            /// </summary>
            public static bool operator ==(ResourceCollection a, ReadOnlyCollection b) {
                return a == b.resourceCollection;
            }

            /// <summary>
            /// Determines whether the specified read-only resource collection object is different from this read-only resource collection object.
            /// </summary>
            public static bool operator !=(ReadOnlyCollection a, ReadOnlyCollection b) {
                return a.resourceCollection != b.resourceCollection;
            }

            /// <summary>
            /// Determines whether the specified writable resource collection object is different from to this read-only resource collection object.
            /// </summary>
            public static bool operator !=(ReadOnlyCollection a, ResourceCollection b) {
                return a.resourceCollection != b;
            }

            /// <summary>
            /// Determines whether the specified read-only resource collection object is different from this writable resource collection object.
            /// </summary>
            public static bool operator !=(ResourceCollection a, ReadOnlyCollection b) {
                return a != b.resourceCollection;
            }
        }

        //******************************************************************************************
        // Modifiers: convenience types to make manipulation of resource amounts using modifier collections easier
        //******************************************************************************************
    
        /// <summary>
        /// Percentage modifiers for resource amounts.
        /// </summary>
        public class Modifier {

            // Modifiers, indexed by resource type ID
            private Dictionary<string, int> modifiers = new Dictionary<string, int>();

            /// <summary>
            /// Instantiate a Modifier from the provided data.
            /// </summary>
            public Modifier(string[] resourceCollectionData) {
                // Same flat id/amount pair layout as the ResourceCollection data constructor.
                for (int i = 1, len = resourceCollectionData.Length; i < len; i += 2) {
                    var resourceTypeId = resourceCollectionData[i - 1];
                    var amountString = resourceCollectionData[i];
                    int amount;
                    if (Int32.TryParse(amountString, out amount)) {
                        modifiers[resourceTypeId] = amount;
                    }
                }
            }

            /// <summary>
            /// Instantiate a modifier for one resource type.
            /// </summary>
            public Modifier(string resourceID, int amount) {
                modifiers[resourceID] = amount;
            }

            /// <summary>
            /// Get or set the modifier for a specific resource type.
            /// </summary>
            public int this[string resourceID] {
                get {
                    if (modifiers.ContainsKey(resourceID)) {
                        return modifiers[resourceID];
                    }
                    else {
                        return 0;
                    }
                }
                set {
                    modifiers[resourceID] = value;
                }
            }

            /// <summary>
            /// Multiply a resource collection by a modifier collection.
            /// </summary>
            public static ResourceCollection operator *(ResourceCollection resource, Modifier modifier) {
                var multiplied = new ResourceCollection();
                foreach (var resourceId in resource.amounts.Keys) {
                    // A resource with no modifier entry gets factor 0 and disappears from the
                    // result. {a:10, b:4} × {a:150} gives {a:15}.
                    var modifierFactor = 0f;
                    if (modifier.modifiers.ContainsKey(resourceId)) {
                        modifierFactor = modifier.modifiers[resourceId] * 0.01f;  // Modifier is a percentage
                    }
                    // This rounds to the nearest integer, unlike the scalar operator, which
                    // floors. For example, 7 at 33% is 2.31, which gives 2.
                    multiplied[resourceId] = Mathf.RoundToInt(resource.amounts[resourceId] * modifierFactor);
                }
                return multiplied;
            }
        }
    }

}
