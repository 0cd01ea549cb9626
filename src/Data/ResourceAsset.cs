/*
 * Holds a resource's icon sprite and loads such assets by name through Unity's Resources system.
 */
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  [CreateAssetMenu(fileName = "Resource", menuName = "SR/ResourceAsset", order = 0)]
  public class ResourceAsset : ScriptableObject
  {
    public Sprite icon;

    public static ResourceAsset Load(string name)
    {
      // The name gets a "Resources/" prefix, so "Iron" loads Resources/Iron under a Resources
      // folder.
      return Resources.Load<ResourceAsset>("Resources/" + name);
    }
  }
}
