/*
 * Holds the short tag strings used by UI code as static fields. They are not readonly, so
 * reassigning one changes it for all later readers.
 */
namespace Peltetix.SRRW.UI
{
    // UITags
    // ======================================================================================>
    public class UITags
    { 
        // Fields
        #region Fields
        public static string REINFORCEMENTS                 = "reinforcements";
        public static string VALUE_COUNTER                  = "valueCounter";
        public static string TURN_COUNTER                   = "turnCounter";
        public static string NAME_ONLY                      = "nameOnly";
        public static string FLIP_X                         = "flipX";
        public static string FLIP_Y                         = "flipY";
        /// <summary>
        /// The value is "noEntry", which is shorter than the field name suggests.
        /// </summary>
        public static string NO_ENTRY_DOOR_TASK             = "noEntry";
        public static string SHOW_INJURY_TRAITS             = "showInjuryTraits";
        /// <summary>
        /// The four VULNERABILITY fields hold bare words with no shared prefix in their values, so
        /// "default" and "damage" could collide with the same words used as other tags.
        /// </summary>
        public static string VULNERABILITY_DEFAULT          = "default";
        public static string VULNERABILITY_HIDDEN           = "hidden";
        public static string VULNERABILITY_ATTACK           = "attack";
        public static string VULNERABILITY_DAMAGE           = "damage";
        public static string PERSONALITY                    = "personality";
        #endregion
    }
}
