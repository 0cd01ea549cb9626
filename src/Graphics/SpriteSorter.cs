/*
 * Each frame, reassigns sorting orders to the registered sprites so that those with smaller world
 * z draw in front, counting down from frontMostSortingOrder.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Graphics
{
  public class SpriteSorter : MonoBehaviour
  {
    [SerializeField]
    private int frontMostSortingOrder;

    private List<ISortedSprite> sprites = new List<ISortedSprite>();
    private Sorter sorter = new Sorter();

    public void AddSprite(ISortedSprite sprite)
    {
      sprites.Add(sprite);
    }

    public void RemoveSprite(ISortedSprite sprite)
    {
      sprites.Remove(sprite);
    }

    private void Update()
    {
      sprites.Sort(sorter);

      int sortPosition = 0;

      foreach(ISortedSprite sprite in sprites)
      {
        // Hidden sprites take no slot, so visible ones get consecutive orders; with
        // frontMostSortingOrder 100, three visible sprites get 100, 99 and 98.
        if(sprite.Visible)
        {
          sprite.SortingOrder = frontMostSortingOrder - sortPosition;

          sortPosition++;
        }
      }
    }

    private class Sorter : IComparer<ISortedSprite>
    {
      public int Compare(ISortedSprite x, ISortedSprite y)
      {
        Vector3 xPosition = x.Transform.position;

        return xPosition.z.CompareTo(y.Transform.position.z);
      }
    }
  }
}
