/*
 * SortingOrder is write-only, so callers can assign draw order but cannot read it back.
 */
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
  public interface ISortedSprite
  {
    Transform Transform { get; }
    
    bool Visible { get; }
    int SortingOrder { set; }
  }
}
