/*
 * Holds resource folder names and icon names as static string fields. They are not readonly, so
 * reassigning one changes it for every later reader.
 */
namespace Peltetix.SRRW.UI {
    // UIResourcePaths Container
    // ======================================================================================>
    public class UIResourcePaths
    {
        // Fields
        #region Fields
        public static string PORTRAIT_LEVELUP                 = "LevelUpPortraits";
        /// <summary>
        /// Folder-style names are PascalCase, while the icon names below are lowerCamelCase. Keep
        /// new entries consistent with the asset names they point to.
        /// </summary>
        public static string EVENT_OPTION_IMAGES              = "EventOptionImages";
        public static string MAP_ZONE_IMAGES                  = "MapZoneImages";
        public static string CAMARADERIE_CARD_IMAGES          = "CamaraderieCardImages";
        public static string CAMARADERIE_FRAME_IMAGES         = "CamaraderieCardFrameImages";
        public static string CAMARADERIE_FRAME_MASK_IMAGES    = "CamaraderieCardFrameMaskImages";
        /// <summary>
        /// The four plain icon names match the stat words in lowercase: health, armor, shield and
        /// energy.
        /// </summary>
        public static string ICON_HEALTH                      = "health";
        public static string ICON_ARMOR                       = "armor";
        public static string ICON_SHIELD                      = "shield";
        public static string ICON_ENERGY                      = "energy";
        public static string ICON_HEALTH_DAMAGE_TEXT          = "healthDamageText";
        public static string ICON_ARMOR_DAMAGE_TEXT           = "armorDamageText";
        public static string ICON_SHIELD_DAMAGE_TEXT          = "shieldDamageText";
        /// <summary>
        /// Unlike the three fields above it, this value has no "DamageText" suffix: it is the same
        /// word as a plain icon name.
        /// </summary>
        public static string ICON_AFFECTION_DAMAGE_TEXT       = "affection";
        #endregion
    }
}
