/*
 * Splits an ordered list of RectTransforms into consecutive groups whose summed size along one
 * axis stays within maxSize, reparenting each object under a pooled copy of a template panel.
 * SetObjects stores the list, and RebuildObjectGroups hides every pooled group and refills them in
 * order. GetPooledGroup hands out the first hidden group or clones the template beside it. The
 * template itself is hidden on Init and never joins the pool.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class SimpleGroupDivider : GameMonoBehaviour
    {
        public enum Orientation
        {
            Horizontal,
            Vertical
        }

        [SerializeField]
        private Orientation orientation = Orientation.Vertical;

        [SerializeField]
        private float maxSize = 500f;

        [SerializeField]
        private AnimatingPanel groupTemplate;

        private List<RectTransform> objectList = new List<RectTransform>();
        private List<AnimatingPanel> groupPool = new List<AnimatingPanel>();

        private bool isInitialized;

        private Transform cachedTransform;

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

            this.groupTemplate.SetVisible(false, 0f);

            this.isInitialized = true;
        }

        public void SetObjects(List<RectTransform> list)
        {
            this.Init();

            // The list reference is kept, so later changes to the caller's list show up in the
            // next rebuild.
            this.objectList = list;
        }

        public void RebuildObjectGroups()
        {
            this.Init();

            this.DisableAll();

            float currentSize = 0f;
            AnimatingPanel currentGroup = null;
            for(int i = 0, length = this.objectList.Count; i < length; i++)
            {
                RectTransform r = this.objectList[i];

                // Uses sizeDelta along the chosen axis, not the laid-out rect size.
                float s = this.orientation == Orientation.Horizontal ? r.sizeDelta.x : r.sizeDelta.y;

                // Greedy packing example: with maxSize 500 and sizes 200, 250 and 100, the first
                // two share a group (450) and the third starts a new one, since 550 would exceed
                // 500. An object larger than maxSize always opens a fresh group, and the object
                // after it then opens another.
                if (currentGroup == null || currentSize + s > this.maxSize)
                {
                    //To start with or once an item's size would take it over this group's limit going to a new one
                    currentGroup = this.GetPooledGroup();
                    currentGroup.SetVisible(true, 0f);
                    currentSize = 0f;
                }

                r.SetParent(currentGroup.Transform);
                currentSize += s;
            }
        }

        private void DisableAll()
        {
            foreach(AnimatingPanel panel in this.groupPool)
            {
                panel.SetVisible(false, 0f);
            }
        }

        private AnimatingPanel GetPooledGroup()
        {
            //Find and return a disabled group.
            foreach(AnimatingPanel panel in this.groupPool)
            {
                // DisableAll has just hidden every pooled group, so groups are reused in pool
                // order before any new clone is made.
                if (panel.IsVisible == false) return panel;
            }

            //Make a new group if none are disabled
            AnimatingPanel newPanel = Instantiate(this.groupTemplate, this.groupTemplate.Transform.parent);
            this.groupPool.Add(newPanel);

            return newPanel;
        }
    }
}
