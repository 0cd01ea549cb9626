/*
 * Holds a squad trait's display fields and stacking flag. It also lists combat effect ids for the
 * squad and for its opponent, expiry counts in hours, combats and missions, and modifiers to
 * camaraderie and squad focus.
 */
namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class SquadTraitData : GameElementData
  {
    public string name;
    public string description;
    public string icon;
    public bool hidden;
    public bool isStackable;
    public string[] squadCombatEffects;
    public string[] opponentCombatEffects;
    public int expiresInHours;
    public int expiresInCombats;
    public int expiresInMissions;
    public int modCamaraderiePoints;
    public int modInitialSquadFocus;
    public int modSquadFocusLimit;
    public string[] traits;
  }
}
