using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    // UIStrings
    // ======================================================================================>
    public class UIStrings
    {
        // GetRelationshipStatus - For a given camaraderie amount, get its proper relationship title
        #region GetCamaraderieRelationshipStatus
        public static string GetRelationshipStatus(SRRWGame game, float camaraderieAmount)
        {
            // get proper title by amount
            if(camaraderieAmount >= 100.0f) { return game.GetUIString("camaraderieRelationshipStatus5"); }
            else if(camaraderieAmount >= 75.0f) { return game.GetUIString("camaraderieRelationshipStatus4"); }
            else if (camaraderieAmount >= 50.0f) { return game.GetUIString("camaraderieRelationshipStatus3"); }
            else if (camaraderieAmount >= 25.0f) { return game.GetUIString("camaraderieRelationshipStatus2"); }
            else { return game.GetUIString("camaraderieRelationshipStatus1"); }
        }
        #endregion

        // GetRelationDescription - For a normalized camaraderie amount, get the relationship description as directed to a playa 
        #region GetCamaraderieRelationshipTargetDescription
        public static string GetRelationshipTargetDescription(SRRWGame game, float normalizedCamaraderieAmount)
        {
            // get proper title by amount
            if (normalizedCamaraderieAmount >= 100.0f) { return game.GetUIString("camaraderieCardTargetType5"); }
            else if (normalizedCamaraderieAmount >= 75.0f) { return game.GetUIString("camaraderieCardTargetType4"); }
            else if (normalizedCamaraderieAmount >= 50.0f) { return game.GetUIString("camaraderieCardTargetType3"); }
            else if (normalizedCamaraderieAmount >= 25.0f) { return game.GetUIString("camaraderieCardTargetType2"); }
            else { return game.GetUIString("camaraderieCardTargetType1"); }
        }
        #endregion
    }
}
