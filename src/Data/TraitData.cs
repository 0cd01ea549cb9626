/*
 * Holds one trait's display and stacking flags and its expiry counts. It also holds percent and
 * absolute damage values for overall, shield, armor and health damage, plus id lists of unit and
 * power modifiers, camaraderie cards and equipment generation tags.
 */
namespace Peltetix.SRRW.Data
{
  [System.Serializable]
  public class TraitData : GameElementData
  {
    public string name;
    public string description;
    public string category;
    public bool hidden;
    public bool displayableEffect;
    public bool showOnlyForLevelUp;
    public bool isStackable;

    public int expiresInHours;
    public int expiresInCombats;
    public int expiresInMissions;

    public float damagePercent;
    public float damageAbsolute;
    public float shieldDamagePercent;
    public float shieldDamageAbsolute;
    public float armorDamagePercent;
    public float armorDamageAbsolute;
    public float healthDamagePercent;
    public float healthDamageAbsolute;

    public string[] unitModifiers;
    public string[] powerModifiers;
    public string[] gainCamaraderieCards;
    public string[] equipmentGenerationTags;
  }
}
