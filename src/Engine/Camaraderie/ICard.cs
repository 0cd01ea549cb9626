/*
 * Cards combine display fields (name, image, description, type, frame) with gameplay values such
 * as cost, priority, affection gain and a required target affection level.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  // Represents a card for our hand.
  public interface ICard
  {
    string Name { get; }
    string Image { get; }
    string Description { get; }
    string Type { get; }
    bool IsQuirk { get; }
    string Frame { get; }
    float Priority { get; }
    int Cost { get; }
    int GainAffection { get; }
    string TargetDescription { get; }
    bool Hidden { get; }
    /// <summary>
    /// A float, while GainAffection is an int.
    /// </summary>
    float TargetRequiredAffectionLevel { get; }
  }
}
