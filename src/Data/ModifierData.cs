/*
 * Abstract base for modifier data that sorts by priority, then by id.
 */
using System;

namespace Peltetix.SRRW.Data
{
    [System.Serializable]
    public abstract class ModifierData : GameElementData, IComparable<ModifierData>
    {
        public string name;
        public string description;
        public string icon;
        public bool hidden;
        public int displayOrder;
        public string[] tags;
        public float priority;

        /// <summary>
        /// Ascending priority first, so priorities 1 and 2 put 1 first; equal priorities fall back
        /// to comparing the id strings.
        /// </summary>
        public int CompareTo(ModifierData other)
        {
            if (priority != other.priority)
            {
                return priority.CompareTo(other.priority);
            }
            return id.CompareTo(other.id);
        }
    }

}
