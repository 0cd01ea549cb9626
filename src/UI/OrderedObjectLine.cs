/*
 * Keeps a list of items under one folder transform and slides the whole folder so that a chosen
 * item lands on a focal point. AddItem and AddEmptySpace append items, and each append renumbers
 * every item. All the Move methods pick a focusable index and pass it to MoveToIndex, which starts
 * a DOTween move of the folder and sets FocalIndex at once. Item focus flags and the
 * OnMoveComplete and OnItemFocused events wait for the move to end. Public entry points run Init
 * lazily, so they may be called before Awake, and a FocalIndex of -1 means nothing is focused.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public abstract class OrderedObjectLine : AnimatingPanel
    {
        /// <summary>
        /// Full angle of the left and right navigation cones in degrees; NavigateTowards uses half
        /// of it, so the default 90 accepts directions within 45 degrees of left or right.
        /// </summary>
        [Header("Object Line")]
        [Range(0, 179)]
        [SerializeField]
        private float coneOfTolerance = 90f;

        /// <summary>
        /// Passed to the Move methods as moveSpeed, so DOTween reads it as a speed in world units
        /// per second rather than a duration.
        /// </summary>
        [SerializeField]
        private float navigateTowardsTime = 20f;

        [SerializeField]
        private RectTransform focalPoint;

        [SerializeField]
        private RectTransform itemFolder;

        public Ease moveEase = Ease.Linear;

        /// <summary>
        /// Set to the target index as soon as a move starts, not when it ends; -1 after Init or
        /// RemoveAllItems.
        /// </summary>
        public int FocalIndex { get; private set; }
        /// <summary>
        /// Only NavigateTowards refuses input while this is true; the Move methods instead kill the
        /// running tween and start a new one.
        /// </summary>
        public bool IsAnimating { get; private set; }

        protected Transform itemFolderTransform;

        protected List<OrderedObjectLineItem> items = new List<OrderedObjectLineItem>();

        /// <summary>
        /// Events start with empty handlers so they can be invoked without a null check.
        /// </summary>
        public event Action OnMoveBegan = () => { };
        public event Action OnMoveComplete = () => { };

        public event Action<OrderedObjectLineItem> OnItemFocused = a => { };

        protected override void Init()
        {
            this.itemFolderTransform = this.itemFolder.transform;

            this.ResetProperties();

            base.Init();
        }

        private void Awake()
        {
            if (!this.isInitialized) this.Init();
        }

        /// <summary>
        /// Renumbers every item after the append, so Index always matches list position.
        /// </summary>
        public virtual void AddItem(OrderedObjectLineItem item, float animationTime = 0.3f)
        {
            if (!this.isInitialized) this.Init();

            this.items.Add(item);
            item.SetVisible(true, animationTime);

            this.UpdateItemProperties();
        }

        /// <summary>
        /// Marking the item unfocusable before adding it makes the navigation scans skip it and the
        /// renaming tag it as a space.
        /// </summary>
        public virtual void AddEmptySpace(OrderedObjectLineEmptySpace item, Vector2 size, float animationTime = 0.3f)
        {
            if (!this.isInitialized) this.Init();

            item.CanBeFocused = false;
            item.SetLayoutPreferredSize(size);

            this.AddItem(item, animationTime);
        }

        public virtual void RemoveAllItems()
        {
            if (!this.isInitialized) this.Init();

            // Killing the folder tween first stops its completion callback from reading the list
            // after it is cleared.
            this.itemFolder.DOKill();
            for(int i = this.items.Count - 1; i >=0; i--)
            {
                Destroy(this.items[i].gameObject);
            }

            this.items.Clear();

            this.ResetProperties();
        }

        public bool NavigateTowards(Vector2 direction)
        {
            if(direction == Vector2.zero) return false;
            if (this.IsAnimating) return false;

            // Example: with the default 90 degrees the threshold is cos(45°) ≈ 0.707; a direction
            // of (1, 0.5) normalizes to about (0.894, 0.447), whose dot with right is 0.894, so it
            // moves to the next item, while (0.5, 1) gives 0.447 and is ignored. Because the range
            // stops at 179, the two cones never overlap.
            float minDotProd = Mathf.Cos(Mathf.Deg2Rad * this.coneOfTolerance * 0.5f);

            Vector2 dir = direction.normalized;
            if(Vector2.Dot(Vector2.left, dir) > minDotProd)
            {
                return this.MoveToPreviousItem(this.navigateTowardsTime);
            }

            if(Vector2.Dot(Vector2.right, dir) > minDotProd)
            {
                return this.MoveToNextItem(this.navigateTowardsTime);
            }

            return false;
        }

        public bool MoveToIndex(int index, float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            // Returns false for an out-of-range index, for the item already at the focal index,
            // and for unfocusable items.
            if (index >= 0 && index < this.items.Count && this.FocalIndex != index)
            {
                OrderedObjectLineItem item = this.items[index];
                if (item.CanBeFocused)
                {
                    this.IsAnimating = true;
                    this.OnMoveBegan();

                    // The offset is taken in world space from the item to the focal point; every
                    // item is a child of the folder, so shifting the folder by it puts this item
                    // on the focal point. Example: focal point at (0, 0) and item at (300, 0) give
                    // a move of (-300, 0).
                    Vector3 itemPosition = item.Transform.position;
                    Vector3 move = this.focalPoint.position - itemPosition;

                    itemFolder.DOKill();
                    // A speed of zero skips the tween: the folder jumps and the completion step
                    // runs before this method returns.
                    if(moveSpeed == 0f)
                    {
                        itemFolder.position += move;
                        this.UpdateFocalIndex(index);
                        this.OnMoveTweenComplete();
                    }
                    else
                    {
                        // SetSpeedBased makes DOTween read moveSpeed as units per second, so
                        // longer distances take longer.
                        itemFolder.DOMove(this.itemFolder.position + move, moveSpeed).SetSpeedBased().SetEase(this.moveEase).OnComplete(this.OnMoveTweenComplete);
                        this.UpdateFocalIndex(index);
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// From FocalIndex -1 the scan starts at 0, so with nothing focused this goes to the first
        /// focusable item; empty spaces are skipped.
        /// </summary>
        public bool MoveToNextItem(float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            for(int i = this.FocalIndex + 1; i < this.items.Count; i++)
            {
                if (this.items[i].CanBeFocused)
                {
                    return this.MoveToIndex(i, moveSpeed);
                }
            }

            return false;
        }

        /// <summary>
        /// With nothing focused the scan starts at -2 and finds nothing, returning false.
        /// </summary>
        public bool MoveToPreviousItem(float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            for (int i = this.FocalIndex - 1; i >= 0; i--)
            {
                if (this.items[i].CanBeFocused)
                {
                    return this.MoveToIndex(i, moveSpeed);
                }
            }

            return false;
        }

        /// <summary>
        /// Relies on the Index written by UpdateItemProperties, so the item must have been added to
        /// this line.
        /// </summary>
        public bool MoveToItem(OrderedObjectLineItem item, float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            if (item == null) return false;

            return this.MoveToIndex(item.Index, moveSpeed);
        }

        public bool MoveToBeginning(float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            for (int i = 0; i < this.items.Count; i++)
            {
                if (this.items[i].CanBeFocused)
                {
                    return this.MoveToIndex(i, moveSpeed);
                }
            }

            return false;
        }

        public bool MoveToEnd(float moveSpeed = 20f)
        {
            if (!this.isInitialized) this.Init();

            for (int i = this.items.Count - 1; i >= 0; i--)
            {
                if (this.items[i].CanBeFocused)
                {
                    return this.MoveToIndex(i, moveSpeed);
                }
            }

            return false;
        }

        public OrderedObjectLineItem GetItemInFocus()
        {
            if (!this.isInitialized) this.Init();

            // Because FocalIndex is set when a move starts, this returns the target item while the
            // folder is still moving.
            if (this.FocalIndex < 0) return null;

            return this.items[this.FocalIndex];
        }

        private void UpdateItemProperties()
        {
            for (int i = 0, length = this.items.Count; i < length; i++)
            {
                this.items[i].Index = i;
                // Items are renamed by position, with " (Space)" appended for unfocusable ones.
                this.items[i].name = $"{Tools.GetPooledStringFromInt(i)}{(this.items[i].CanBeFocused ? string.Empty : " (Space)")}";
                this.items[i].IsInFocus = i == this.FocalIndex;
            }
        }

        /// <summary>
        /// Clears focus from the old item only; the new item's IsInFocus is set later by
        /// UpdateItemProperties when the move completes.
        /// </summary>
        private void UpdateFocalIndex(int index)
        {
            if(this.FocalIndex >= 0 && this.FocalIndex < this.items.Count)
            {
                this.items[this.FocalIndex].IsInFocus = false;
            }

            this.FocalIndex = index;
        }

        private void OnMoveTweenComplete()
        {
            // Cleared before the events fire so their handlers can start another move through
            // NavigateTowards.
            this.IsAnimating = false;

            this.UpdateItemProperties();

            this.OnMoveComplete();
            this.OnItemFocused.Invoke(this.items[this.FocalIndex]);
        }

        private void ResetProperties()
        {
            // The folder is placed at the focal point and focus is cleared; itemFolderTransform
            // must already be cached, which Init does first.
            this.itemFolderTransform.position = this.focalPoint.position;
            this.FocalIndex = -1;
            this.IsAnimating = false;
        }
    }
}
