using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// This class allows instant, without animation, positioning of UI without using Unity's limited <see cref="GridLayoutGroup"/> and <see cref="HorizontalOrVerticalLayoutGroup"/>.
    /// It is mostly used where animations are handled by the child elements and serves mostly to keep the code and log hierarchies clean without the need to create individual parent objects for pieces that need constant rebuilding.
    /// NOTE: For simplicity, content is instantiated and parented to objects in this class via prefab connection or by manually bringing items there.
    /// As such, deletion or addition must be handled by the user explicitly. If a child is destroyed, this class must called <see cref="UpdateChildCache"/> and <see cref="UpdateCachedChildPositions"/>.
    /// </summary>
    [ExecuteAlways]
    public class SimpleLayoutGroup : GameMonoBehaviour
    {
        public enum Orientation
        {
            Horizontal,
            Vertical
        }

        [SerializeField]
        private Orientation orientation;
        [SerializeField]
        private float spacing;

        [SerializeField]
        private bool updateChildCacheOnEnable = true;
        [SerializeField]
        private bool updateChildPositionsOnEnable = true;

        [Space(8)]
        [SerializeField]
        private bool autoUpdateOnChildChange = true;

        private bool isInitialized;

        private Transform cachedTransform;

        /// <summary>
        /// Parallel lists: an index refers to the same child in both.
        /// </summary>
        private List<RectTransform> cachedChildren = new List<RectTransform>();
        private List<GameObject> cachedChildrenGameObjects = new List<GameObject>();

        private bool updateCacheOnFrameEnd;

        public Transform CachedTransform
        {
            get
            {
                if (this.cachedTransform == null)
                {
                    this.cachedTransform = this.GetComponent<Transform>();
                }

                return this.cachedTransform;
            }
        }

        private void Init()
        {
            if (this.isInitialized) return;

            this.isInitialized = true;
        }

        public void UpdateChildCache()
        {
            this.Init();

            this.cachedChildren.Clear();
            this.cachedChildrenGameObjects.Clear();
            // Children are cached in hierarchy order, which is the order they are laid out in.
            for (int i = 0, length = this.CachedTransform.childCount; i < length; i++)
            {
                Transform t = this.CachedTransform.GetChild(i);
                this.cachedChildren.Add(t.GetComponent<RectTransform>());
                this.cachedChildrenGameObjects.Add(t.gameObject);
            }
        }

        public void UpdateCachedChildPositions()
        {
            this.Init();

            Vector3 currentPosition = Vector3.zero;
            for (int i = 0, length = this.cachedChildren.Count; i < length; i++)
            {
                RectTransform t = this.cachedChildren[i];
                // Only the child's own active flag is checked. Inactive children keep their
                // position and take up no space.
                if (this.cachedChildrenGameObjects[i].activeSelf)
                {
                    // Positions are local and start at zero. Each active child moves the cursor by
                    // its size plus spacing. For example, horizontal widths 100 and 50 with
                    // spacing 10 put the children at x 0 and 110. Vertical layout steps along +y.
                    t.localPosition = currentPosition;

                    switch (this.orientation)
                    {
                        case Orientation.Horizontal:
                            currentPosition.x += t.sizeDelta.x + this.spacing;
                            break;

                        case Orientation.Vertical:
                            currentPosition.y += t.sizeDelta.y + this.spacing;
                            break;
                    }
                }
            }
        }

        private void FullRebuild()
        {
            this.UpdateChildCache();
            this.UpdateCachedChildPositions();
        }

        /// <summary>
        /// The two flags are independent. Positioning without refreshing the cache uses whatever
        /// children were cached last.
        /// </summary>
        private void OnEnable()
        {
            if (this.updateChildCacheOnEnable)
            {
                this.UpdateChildCache();
            }

            if (this.updateChildPositionsOnEnable)
            {
                this.UpdateCachedChildPositions();
            }
        }

        /// <summary>
        /// Runs one rebuild for any number of child changes flagged during the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (this.updateCacheOnFrameEnd)
            {
                this.FullRebuild();
                this.updateCacheOnFrameEnd = false;
            }
        }

        /// <summary>
        /// With ExecuteAlways, inspector edits relayout the children right away in the editor.
        /// </summary>
        private void OnValidate()
        {
            this.FullRebuild();
        }

        private void OnTransformChildrenChanged()
        {
            if (this.autoUpdateOnChildChange)
            {
                //Need to wait one frame before performing these operations. Keep flagging until the frame is over since it can be called more than once.
                this.updateCacheOnFrameEnd = true;
            }
        }
    }
}
