using UnityEngine;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Engine {

    /// <summary>
    /// Resource type.
    /// </summary>
    public struct ResourceType {

        public enum UIType {
            None,
            Core,
            Rebellion,
        }

        private ResourceTypeData resourceTypeData;
        private Color cachedColour;
        private bool setCachedColour;

        /// <summary>
        /// Create a resource type.
        /// </summary>
        public ResourceType(ResourceTypeData resourceTypeData) {
            this.resourceTypeData = resourceTypeData;
            cachedColour = Color.clear;
            // The constructor sets this flag so the first Colour read parses the string. A
            // default(ResourceType) has it false and returns Color.clear without parsing.
            setCachedColour = true;
        }

        /// <summary>
        /// The ID of this resource type.
        /// </summary>
        public string ID {
            get {
                return resourceTypeData.id;
            }
        }

        /// <summary>
        /// The path to the icon for this resource type.
        /// </summary>
        public string Icon {
            get {
                return resourceTypeData.icon;
            }
        }

        /// <summary>
        /// The colour for this resource type.
        /// </summary>
        public Color Colour {
            get {
                if (setCachedColour) {
                    // Parsing happens once, and an unparsable string falls back to white. This is
                    // a struct, so the cache only sticks to the variable the getter ran on. Copies
                    // taken before the first read parse again.
                    if (!ColorUtility.TryParseHtmlString(resourceTypeData.colour, out cachedColour)) {
                        cachedColour = Color.white;
                    }
                    setCachedColour = false;
                }
                return cachedColour;
            }
        }

        /// <summary>
        /// Get the resource type data.
        /// </summary>
        public ResourceTypeData ResourceTypeData {
            get {
                return resourceTypeData;
            }
        }

        /// <summary>
        /// Get the resource type UI type.
        /// </summary>
        public UIType GetUIType() {
            // The string is converted on every call rather than cached.
            return EnumExtensions.ToEnum<UIType>(resourceTypeData.uiType, UIType.None);
        }

        /// <summary>
        /// Two resource types are equal if they share the same ID.
        /// </summary>
        public static bool operator ==(ResourceType a, ResourceType b) {
            // Only IDs are compared. Two instances with the same ID but different data count as
            // equal.
            return a.ID == b.ID;
        }

        /// <summary>
        /// Two resource types are different if their IDs do not match.
        /// </summary>
        public static bool operator !=(ResourceType a, ResourceType b) {
            return a.ID != b.ID;
        }

        /// <summary>
        /// Get the localized name for this resource type.
        /// </summary>
        public string GetLocalizedName(IGameContext context) {
            return context.Game.GetUIString(resourceTypeData.name);
        }

        /// <summary>
        /// Get the localized description for this resource type.
        /// </summary>
        public string GetLocalizedDescription(IGameContext context) {
            return context.Game.GetUIString(resourceTypeData.description);
        }
    }

}
