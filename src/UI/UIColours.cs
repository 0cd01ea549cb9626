/*
 * Provides the UI's shared colour palette as static fields. Each colour is written as 0–255
 * channel values divided by 255, which gives Unity's 0–1 range, with alpha at 1. The file also
 * holds a few hex strings and a lookup that turns a grade string into a colour. None of the fields
 * is readonly, so assigning one anywhere changes the value for every later reader. Several colours
 * share identical channel values but are separate fields.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI {
    // UIColours
    // ======================================================================================>
    public class UIColours
    {
        // Fields
        #region Fields

        // General Colour Scaffold
        public static Color ALLY_COLOUR = new Color(105.0f / 255.0f, 187 / 255.0f, 255 / 255.0f, 1.0f);
        /// <summary>
        /// Example of the scaling: 236 / 255 gives a red channel of about 0.925.
        /// </summary>
        public static Color ENEMY_COLOUR = new Color(236.0f / 255.0f, 72.0f / 255.0f, 47.0f / 255.0f, 1.0f);
        /// <summary>
        /// A flat dark grey: all three channels are 70 / 255, about 0.275.
        /// </summary>
        public static Color UNIT_ACTOR_DISABLED_COLOUR = new Color(70.0f / 255.0f, 70.0f / 255.0f, 70.0f / 255.0f, 1.0f);

        // Hard Data
        public static Color ARMOR_COLOUR = new Color(255.0f / 255.0f, 165.0f / 255.0f, 17.0f / 255.0f, 1.0f);
        public static Color SHIELD_COLOUR = new Color(0.0f / 255.0f, 224.0f / 255.0f, 255.0f / 255.0f, 1.0f);
        public static Color HEALTH_COLOUR = new Color(255.0f / 255.0f, 50.0f / 255.0f, 124.0f / 255.0f, 1.0f);
        public static Color HEAL_COLOUR = new Color(0.0f / 255.0f, 255.0f / 255.0f, 156.0f / 255.0f, 1.0f);
        public static Color AFFECTION_COLOUR = new Color(248.0f / 255.0f, 31.0f / 255.0f, 128.0f / 255.0f, 1.0f);
        public static Color EFFECT_APPLIED_COLOUR = new Color(124.0f / 255.0f, 215.0f / 255.0f, 171.0f / 255.0f, 1.0f);
        public static Color EFFECT_EXPIRED_COLOUR = new Color(255.0f / 255.0f, 29.0f / 255.0f, 29.0f / 255.0f, 1.0f);
        public static Color HIGHLIGHT_COLOUR = new Color(254.0f / 255.0f, 29.0f / 255.0f, 130.0f / 255.0f, 1.0f);
        /// <summary>
        /// Same channel values as ARMOR_COLOUR except for green and blue; the two are independent
        /// fields.
        /// </summary>
        public static Color OLD_HIGHLIGHT_COLOUR = new Color(255.0f / 255.0f, 206.0f / 255.0f, 0.0f / 255.0f, 1.0f);
        /// <summary>
        /// Same channel values as STAT_INCREASE_COLOUR.
        /// </summary>
        public static Color EASY_COLOUR = new Color(1.0f / 255.0f, 255.0f / 255.0f, 138.0f / 255.0f, 1.0f);
        public static Color MEDIUM_COLOUR = new Color(252.0f / 255.0f, 110.0f / 255.0f, 34.0f / 255.0f, 1.0f);
        /// <summary>
        /// Same channel values as STAT_DECREASE_COLOUR.
        /// </summary>
        public static Color HARD_COLOUR = new Color(254.0f / 255.0f, 41.0f / 255.0f, 36.0f / 255.0f, 1.0f);

        // Hard Data Hexes
        public static string ARMOR_COLOUR_HEX = "FBB22D";
        /// <summary>
        /// These hex strings are six-digit RRGGBB values without a leading '#'. They are not
        /// derived from the Color fields above: ARMOR_COLOUR works out to FFA511, while
        /// ARMOR_COLOUR_HEX is FBB22D. Editing one therefore leaves the other unchanged.
        /// </summary>
        public static string SHIELD_COLOUR_HEX = "00BAD4";
        public static string HEALTH_COLOUR_HEX = "FF7BAC";

        // Stat Colours
        public static Color STAT_INCREASE_COLOUR = new Color(1.0f / 255.0f, 255.0f / 255.0f, 138.0f / 255.0f, 1.0f);
        /// <summary>
        /// Separate field from HARD_COLOUR despite equal values, so changing one does not change
        /// the other.
        /// </summary>
        public static Color STAT_DECREASE_COLOUR = new Color(254.0f / 255.0f, 41.0f / 255.0f, 36.0f / 255.0f, 1.0f);

        // Outline Colours
        public static Color OUTLINE_ENEMY_TARGET_COLOUR = new Color(255.0f / 255.0f, 84.0f / 255.0f, 84.0f / 255.0f, 1.0f);
        public static Color OUTLINE_ALLY_TARGET_COLOUR = new Color(112.0f / 255.0f, 227.0f / 255.0f, 132.0f / 255.0f, 1.0f);
        public static Color OUTLINE_ACTIVE_UNIT_COLOUR = new Color(110.0f / 255.0f, 239.0f / 255.0f, 238.0f / 255.0f, 1.0f);
        public static Color OUTLINE_MOUSE_HOVER_COLOUR = new Color(255.0f / 255.0f, 237.0f / 255.0f, 41.0f / 255.0f, 1.0f);
        /// <summary>
        /// Pure white, the same as Color.white.
        /// </summary>
        public static Color OUTLINE_MOUSE_CAN_INSPECT_COLOUR = new Color(255.0f / 255.0f, 255.0f / 255.0f, 255.0f / 255.0f, 1.0f);
        #endregion

        // UIGradeColours - Converts a unit's stat grade string into a colour representation
        #region UIGradeColours
        public static Color GetUnitSkillColour(string grade)
        {
            // check special grades
            if (grade.Contains("A"))
            {
                // The letters are tested in order from A to F using case-sensitive Contains, so
                // the first match wins. "A+" and "BA" both return the A colour, while "a" falls
                // through.
                return new Color(45.0f / 255.0f, 255.0f / 255.0f, 159.0f / 255.0f, 1.0f);
            }
            else if (grade.Contains("B"))
            {
                return new Color(129.0f / 255.0f, 255.0f / 255.0f, 197.0f / 255.0f, 1.0f);
            }
            else if (grade.Contains("C"))
            {
                // From C downward the colours move from yellow toward red, e.g. "C-" gives 255,
                // 220, 99.
                return new Color(255.0f / 255.0f, 220.0f / 255.0f, 99.0f / 255.0f, 1.0f);
            }
            else if (grade.Contains("D"))
            {
                return new Color(255.0f / 255.0f, 173.0f / 255.0f, 15.0f / 255.0f, 1.0f);
            }
            else if (grade.Contains("E"))
            {
                return new Color(255.0f / 255.0f, 53.0f / 255.0f, 53.0f / 255.0f, 1.0f);
            }
            else if (grade.Contains("F"))
            {
                // F differs from E only slightly, mostly in green (53 versus 21) and blue (53
                // versus 43).
                return new Color(255.0f / 255.0f, 21.0f / 255.0f, 43.0f / 255.0f, 1.0f);
            }
            // if fails, return white
            else
            {
                // Any string containing none of the uppercase letters A–F ends here, including ""
                // and "S".
                return Color.white;
            }
        }
        #endregion

    }
}
