/*
 * Unfocusable gap in an ordered line that sets and reads its size through a LayoutElement fetched
 * on first use.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    [RequireComponent(typeof(LayoutElement))]
    public class OrderedObjectLineEmptySpace : OrderedObjectLineItem
    {
        private LayoutElement layoutElement;

        public void SetLayoutPreferredSize(Vector2 size)
        {
            if (this.layoutElement == null)
            {
                layoutElement = this.GetComponent<LayoutElement>();
            }

            if(this.layoutElement != null)
            {
                this.layoutElement.preferredWidth = size.x;
                this.layoutElement.preferredHeight = size.y;
            }
        }

        public Vector2 GetLayoutPreferredSize()
        {
            if (this.layoutElement == null)
            {
                layoutElement = this.GetComponent<LayoutElement>();
            }

            // Reads through the cached LayoutElement; RequireComponent makes Unity add one
            // alongside this component.
            return new Vector2(this.layoutElement.preferredWidth, this.layoutElement.preferredHeight);
        }
    }
}
