/*
 * Any is 0 and is the default; Self, NotSelf and Affection follow implicitly as 1, 2 and 3.
 */
namespace Peltetix.SRRW.Engine.Camaraderie
{
  public enum ReactionType
  {
    Any = 0,
    Self,
    NotSelf,
    Affection
  }
}
