/*
 * Entry in an ordered line that carries its position, focus flags and a lazily cached Transform;
 * OrderedObjectLine writes Index and IsInFocus, and CanBeFocused starts true until an owner clears
 * it.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class OrderedObjectLineItem : FadeAndScalePanel
    {
        public int Index { get; set; }
        public bool IsInFocus { get; set; }
        public bool CanBeFocused
        {
            get
            {
                return this.canBeFocused;
            }
            set
            {
                this.canBeFocused = value;
            }
        }

        public Transform Transform
        {
            get
            {
                if (this.myTransform == null) this.myTransform = this.GetComponent<Transform>();
                return this.myTransform;
            }
        }

        private Transform myTransform;

        private bool canBeFocused = true;
    }
}
