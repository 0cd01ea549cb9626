/*
 * Shows a bar of input hints in left, center and right containers, each hint pairing a sprite from
 * the input listener with a label. Cells are keyed by action name, and an action can appear only
 * once across all three containers. Cells are never destroyed: removing one blanks it, which
 * deactivates it, and later additions reuse the first inactive cell in the requested container
 * before cloning the template. Configure has to supply an input listener first, because every add
 * and replace returns without effect until one is set.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Peltetix.SRRW.UI
{
    public class ButtonInfoBar : AnimatingPanel
    {
        public enum AnchorPosition
        {
            Left,
            Center,
            Right
        }

        /// <summary>
        /// Reserved action names for hints that are not tied to a single input action; AddCell
        /// recognises them and asks the listener for a dedicated sprite instead.
        /// </summary>
        private const string GENERIC_NAVIGATION_ACTION_NAME = "BIB Generic Navigation";
        private const string ALTERNATE_NAVIGATION_ACTION_NAME = "BIB Alternate Navigation";
        private const string MOUSE_WHEEL_ACTION_NAME = "BIB Mouse Wheel";

        [Header("Button Info Bar")]
        [SerializeField]
        private ButtonInfoBarCell cellTemplate;

        [SerializeField]
        private Transform leftContainer;

        [SerializeField]
        private Transform centerContainer;

        [SerializeField]
        private Transform rightContainer;

        /// <summary>
        /// Source of every hint sprite; until Configure sets it, add and replace calls return
        /// without effect.
        /// </summary>
        private GameInputListener inputListener;

        /// <summary>
        /// One list per anchor, holding active and blanked cells alike; the lists only grow, since
        /// blanked cells are reused rather than removed.
        /// </summary>
        private List<ButtonInfoBarCell> leftCells;
        private List<ButtonInfoBarCell> centerCells;
        private List<ButtonInfoBarCell> rightCells;

        protected override void Init()
        {
            leftCells = new List<ButtonInfoBarCell>();
            centerCells = new List<ButtonInfoBarCell>();
            rightCells = new List<ButtonInfoBarCell>();

            // Blanking the template deactivates it, so it never shows as a hint itself, and clones
            // made from it start hidden until UpdateView fills and activates them.
            cellTemplate.UpdateView(null, null, null);

            base.Init();
        }

        public void Configure(GameInputListener inputListener)
        {
            if (!isInitialized)
            {
                Init();
            }

            this.inputListener = inputListener;
        }

        /// <summary>
        /// Does nothing if the generic navigation hint is already shown anywhere in the bar, even
        /// in another container; its label and position are not updated.
        /// </summary>
        public void AddGenericNavigationCell(string descriptiveName = null, AnchorPosition anchorPosition = AnchorPosition.Left)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (inputListener == null || DoesCellAlreadyExist(GENERIC_NAVIGATION_ACTION_NAME))
            {
                return;
            }

            AddCell(GENERIC_NAVIGATION_ACTION_NAME, descriptiveName, anchorPosition);
        }

        public void AddAlternateNavigationCell(string descriptiveName = null, AnchorPosition anchorPosition = AnchorPosition.Left)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (inputListener == null || DoesCellAlreadyExist(ALTERNATE_NAVIGATION_ACTION_NAME))
            {
                return;
            }

            AddCell(ALTERNATE_NAVIGATION_ACTION_NAME, descriptiveName, anchorPosition);
        }

        public void AddMouseScrollWheelCell(string descriptiveName = null, AnchorPosition anchorPosition = AnchorPosition.Left)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (inputListener == null || DoesCellAlreadyExist(MOUSE_WHEEL_ACTION_NAME))
            {
                return;
            }

            AddCell(MOUSE_WHEEL_ACTION_NAME, descriptiveName, anchorPosition);
        }

        /// <summary>
        /// Returns without adding when there is no listener, the name is empty, the action is
        /// already shown, or the listener returns no sprite for it, so a hint never appears as a
        /// label without an icon.
        /// </summary>
        public void AddCell(string actionName, string descriptiveName = null, AnchorPosition anchorPosition = AnchorPosition.Left)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (inputListener == null || string.IsNullOrEmpty(actionName) || DoesCellAlreadyExist(actionName))
            {
                return;
            }

            // The three reserved names select dedicated sprite lookups, and any other name is
            // looked up as an ordinary input action. The flag passed to the basic navigation
            // lookup separates the generic hint (false) from the alternate one (true).
            Sprite sprite = null;
            if (actionName.Equals(GENERIC_NAVIGATION_ACTION_NAME))
            {
                sprite = inputListener.GetPlatformSpriteForBasicNavigation(false);
            }
            else if (actionName.Equals(ALTERNATE_NAVIGATION_ACTION_NAME))
            {
                sprite = inputListener.GetPlatformSpriteForBasicNavigation(true);
            }
            else if (actionName.Equals(MOUSE_WHEEL_ACTION_NAME))
            {
                sprite = inputListener.GetMouseWheelSprite();
            }
            else
            {
                sprite = inputListener.GetPlatformSpriteForInputAction(actionName, false);
            }
            if (sprite == null)
            {
                return;
            }

            // The chosen cell is either a hidden one being reused or a fresh clone; UpdateView
            // then stores the action name, which later duplicate checks and removals match on.
            ButtonInfoBarCell cell = null;
            if (anchorPosition == AnchorPosition.Left)
            {
                cell = GetPooledCell(AnchorPosition.Left);
            }
            else if (anchorPosition == AnchorPosition.Center)
            {
                cell = GetPooledCell(AnchorPosition.Center);
            }
            else if (anchorPosition == AnchorPosition.Right)
            {
                cell = GetPooledCell(AnchorPosition.Right);
            }

            cell.UpdateView(actionName, descriptiveName, sprite);
        }

        /// <summary>
        /// Rewrites an existing hint in place, so it keeps its container and its place among that
        /// container's children. Unlike AddCell, a null sprite is not rejected here, so the cell
        /// can end up showing only its label.
        /// </summary>
        public void ReplaceCell(string actionNameToReplace, string newActionName, string newDescriptiveName)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (inputListener == null || string.IsNullOrEmpty(actionNameToReplace) || string.IsNullOrEmpty(newActionName) || !DoesCellAlreadyExist(actionNameToReplace))
            {
                return;
            }

            Sprite sprite = null;
            if (newActionName.Equals(GENERIC_NAVIGATION_ACTION_NAME))
            {
                sprite = inputListener.GetPlatformSpriteForBasicNavigation(false);
            }
            else if (newActionName.Equals(ALTERNATE_NAVIGATION_ACTION_NAME))
            {
                sprite = inputListener.GetPlatformSpriteForBasicNavigation(true);
            }
            else
            {
                sprite = inputListener.GetPlatformSpriteForInputAction(newActionName, false);
            }
            // The existence check above passed, so this lookup finds a cell.
            var existingCell = GetExistingCell(actionNameToReplace);
            existingCell.UpdateView(newActionName, newDescriptiveName, sprite);
        }

        public void RemoveGenericNavigationCell()
        {
            if (!isInitialized)
            {
                Init();
            }

            RemoveCell(GENERIC_NAVIGATION_ACTION_NAME);
        }

        /// <summary>
        /// Blanks every cell in all three containers whose action name matches; blanked cells stay
        /// in their lists and become available for reuse by GetPooledCell.
        /// </summary>
        public void RemoveCell(string actionName)
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = this.leftCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.leftCells[i].ActionName))
                {
                    this.leftCells[i].UpdateView(null, null, null);
                }
            }

            for (int i = 0, count = this.centerCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.centerCells[i].ActionName))
                {
                    this.centerCells[i].UpdateView(null, null, null);
                }
            }

            for (int i = 0, count = this.rightCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.rightCells[i].ActionName))
                {
                    this.rightCells[i].UpdateView(null, null, null);
                }
            }
        }

        /// <summary>
        /// Blanks every cell without destroying any, so the next additions reuse these objects.
        /// </summary>
        public void RemoveAllCells()
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, count = this.leftCells.Count; i < count; i++)
            {
                this.leftCells[i].UpdateView(null, null, null);
            }

            for (int i = 0, count = this.centerCells.Count; i < count; i++)
            {
                this.centerCells[i].UpdateView(null, null, null);
            }

            for (int i = 0, count = this.rightCells.Count; i < count; i++)
            {
                this.rightCells[i].UpdateView(null, null, null);
            }
        }

        /// <summary>
        /// Returns the first deactivated cell under the given anchor, or clones a new one there
        /// when all are in use. For example, with three left cells of which the second was removed,
        /// a new left hint reuses the second cell and so takes that cell's place among its
        /// siblings.
        /// </summary>
        private ButtonInfoBarCell GetPooledCell(AnchorPosition position)
        {
            if (position == AnchorPosition.Left)
            {
                for (int i = 0, count = this.leftCells.Count; i < count; i++)
                {
                    if (!this.leftCells[i].gameObject.activeSelf)
                    {
                        return this.leftCells[i];
                    }
                }
            }
            else if (position == AnchorPosition.Center)
            {
                for (int i = 0, count = this.centerCells.Count; i < count; i++)
                {
                    if (!this.centerCells[i].gameObject.activeSelf)
                    {
                        return this.centerCells[i];
                    }
                }
            }
            else if (position == AnchorPosition.Right)
            {
                for (int i = 0, count = this.rightCells.Count; i < count; i++)
                {
                    if (!this.rightCells[i].gameObject.activeSelf)
                    {
                        return this.rightCells[i];
                    }
                }
            }

            return CreateCell(position);
        }

        /// <summary>
        /// Clones the template under the anchor's container and records it in that anchor's list,
        /// which is what lets GetPooledCell find it later.
        /// </summary>
        private ButtonInfoBarCell CreateCell(AnchorPosition position)
        {
            ButtonInfoBarCell newCell = null;
            if (position == AnchorPosition.Left)
            {
                newCell = Instantiate(cellTemplate, this.leftContainer);
                this.leftCells.Add(newCell);
            }
            else if (position == AnchorPosition.Center)
            {
                newCell = Instantiate(cellTemplate, this.centerContainer);
                this.centerCells.Add(newCell);
            }
            else if (position == AnchorPosition.Right)
            {
                newCell = Instantiate(cellTemplate, this.rightContainer);
                this.rightCells.Add(newCell);
            }
            return newCell;
        }

        /// <summary>
        /// Matches against stored action names, so blanked cells, whose names are null, never count
        /// as existing.
        /// </summary>
        private bool DoesCellAlreadyExist(string actionName)
        {
            for (int i = 0, count = this.leftCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.leftCells[i].ActionName))
                {
                    return true;
                }
            }

            for (int i = 0, count = this.centerCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.centerCells[i].ActionName))
                {
                    return true;
                }
            }

            for (int i = 0, count = this.rightCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.rightCells[i].ActionName))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches left, then center, then right, and returns the first match, or null when none
        /// is found.
        /// </summary>
        private ButtonInfoBarCell GetExistingCell(string actionName)
        {
            for (int i = 0, count = this.leftCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.leftCells[i].ActionName))
                {
                    return this.leftCells[i];
                }
            }

            for (int i = 0, count = this.centerCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.centerCells[i].ActionName))
                {
                    return this.centerCells[i];
                }
            }

            for (int i = 0, count = this.rightCells.Count; i < count; i++)
            {
                if (actionName.Equals(this.rightCells[i].ActionName))
                {
                    return this.rightCells[i];
                }
            }

            return null;
        }
    }
}
