/*
 * Shows health as a grid of boxes, each worth healthUnitsPerBox, with an optional extra box that
 * stays full while any health remains, and optional text. UpdateView clamps the values, works out
 * the box count from max health, clones more boxes from the template when needed, sets the grid
 * row height, hides every box, then shows and fills the needed ones. EnablePreview clamps the
 * preview values, makes the text switch between preview and current numbers, and passes a preview
 * fill to every pooled box. Boxes that lie wholly beyond the preview maximum fade out during the
 * preview.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class CombatUnitHUDHealthBoxMeter : AnimatingPanel
    {
        /// <summary>
        /// Shown full when health is above zero and empty at zero; it is hidden when max health is
        /// zero.
        /// </summary>
        [SerializeField] private CombatUnitHUDHealthBox lastHealthUnitBox;
        /// <summary>
        /// Divides in the box count and fill math, so it must be positive.
        /// </summary>
        [SerializeField] private float healthUnitsPerBox = 10;
        /// <summary>
        /// Used only to choose the grid cell height for one, two or three rows.
        /// </summary>
        [SerializeField] private int boxesInARow = 10;
        [SerializeField] private CombatUnitHUDHealthBox healthBoxTemplate;
        [SerializeField] private TextMeshProUGUI remainingHealthText;

        [Header("Dynamic Box Height")]
        [SerializeField] private GridLayoutGroup grid;
        [SerializeField] private float oneRowHeight;
        [SerializeField] private float twoRowHeight;
        [SerializeField] private float threeRowHeight;

        public float CurrentHealth { get { return currentHealth; } }

        public bool IsPreviewing { get { return isPreviewing; } }

        public UnitStatsList.TextMode CurrentTextMode { get; private set; }

        private float currentHealth;
        private float maxHealth;

        private float previewCurrentHealth;
        private float previewMaxHealth;

        private bool isPreviewing;

        /// <summary>
        /// Pool of cloned boxes in display order. It only grows, and extra boxes are hidden, not
        /// destroyed.
        /// </summary>
        private List<CombatUnitHUDHealthBox> healthBoxes;

        protected override void Init()
        {
            // The template stays hidden, so it never shows as a box itself.
            healthBoxTemplate.gameObject.SetActive(false);
            healthBoxes = new List<CombatUnitHUDHealthBox>();
            // Text starts hidden until ShowText picks a mode.
            ShowText(UnitStatsList.TextMode.HideAll);

            base.Init();
        }

        public void UpdateView(float currentHealth = 50, float maxHealth = 100)
        {
            if (!isInitialized)
                Init();

            // Max is raised to at least current. Example: UpdateView(30, 20) gives max 30, and
            // with 10 units per box that is 3 full boxes. Max can be 0, which needs no boxes.
            currentHealth = Mathf.Max(0, currentHealth);
            maxHealth = Mathf.Max(currentHealth, maxHealth);

            this.currentHealth = currentHealth;
            this.maxHealth = maxHealth;
            RefreshText();

            // Example: max 45 with 10 units per box gives ceil(4.5) = 5 boxes, the last one
            // half-sized in health.
            int boxesNeeded = GetNumOfBoxesNeeded(maxHealth);
            CreateNecessaryBoxes(boxesNeeded);

            SetBoxHeight(boxesNeeded);

            // Hiding everything first keeps boxes left over from an earlier, larger max hidden
            // when only the first boxesNeeded are shown again.
            DisableAllBoxes();

            if (lastHealthUnitBox != null)
            {
                lastHealthUnitBox.SetVisible(maxHealth > 0);
                lastHealthUnitBox.UpdateView(currentHealth > 0 ? 1 : 0);
            }

            for (int i = 0; i < boxesNeeded; i++)
            {
                float fillAmount = GetBoxFillAmount(i, currentHealth, maxHealth);
                healthBoxes[i].SetVisible(true);
                healthBoxes[i].UpdateView(fillAmount);
            }
        }

        public void EnablePreview(bool doEnable, float previewCurrentHealth = 0, float previewMaxHealth = 100)
        {
            if (!isInitialized)
                Init();

            isPreviewing = doEnable;

            previewCurrentHealth = Mathf.Max(0, previewCurrentHealth);

            // A preview maximum above the current one, or below zero, is replaced with the current
            // maximum, so a preview never needs more boxes than exist.
            if (previewMaxHealth > maxHealth || previewMaxHealth < 0)
                previewMaxHealth = maxHealth;

            // Instead of making previewMaxHealth smaller than current health and making the whole system look weird,
            // we just set the preview max health to the current max health instead, which represents the same style of
            // preview, but not with missing boxes from the start since there is more "potential" health. Example:
            // Unit 15 / 40 -> Heal of 99 to full -> unit is illusioned to 15 / 24 (makes no sense)
            // Normal case: Unit 15 / 60 -> Heal of 99 to full -> unit is illusioned to 24 / 24. (some "potential" max health)
            // Instead, we just make the second case the same as the first to preserve number sanity!
            if (previewMaxHealth >= 0)
                previewMaxHealth = Mathf.Max(previewCurrentHealth, previewMaxHealth);


            this.previewCurrentHealth = previewCurrentHealth;
            this.previewMaxHealth = previewMaxHealth;

            // Stops the previous text blink before a new one starts or the text is reset.
            StopAllCoroutines();

            if (doEnable)
                StartCoroutine(DoTextPreview());
            else
                RefreshText();

            if (lastHealthUnitBox != null)
                lastHealthUnitBox.EnablePreview(doEnable && previewMaxHealth > 0, previewCurrentHealth > 0 ? 1 : 0, previewMaxHealth <= 0);

            for (int i = 0, count = healthBoxes.Count; i < count; i++)
            {
                // Every pooled box is sent a preview, including hidden ones. Example with 10 per
                // box, preview 15 of max 24: box 0 fills 1, box 1 fills 0.5, box 2 fills 0 but
                // stays visible because 24 > 20, and box 3 fades because 24 <= 30.
                float fillAmount = GetBoxFillAmount(i, previewCurrentHealth, maxHealth);
                healthBoxes[i].EnablePreview(doEnable, fillAmount, DoHideWholeBox(i, previewMaxHealth));
            }
        }

        public void ShowText(UnitStatsList.TextMode mode)
        {
            // Unlike UpdateView, this does not call Init and does not redraw the text; the new
            // mode shows on the next refresh.
            if (remainingHealthText == null)
                return;

            remainingHealthText.gameObject.SetActive(mode != UnitStatsList.TextMode.HideAll);

            CurrentTextMode = mode;
        }

        private void RefreshText()
        {
            if (remainingHealthText != null)
            {
                // Health between 0 and 1 shows as 1, so a unit with any health left never reads 0;
                // other values are truncated.
                int visibleCurrentHealth = currentHealth > 0 && currentHealth < 1 ? 1 : (int)currentHealth;
                int visibleMaxHealth = (int)maxHealth;
                remainingHealthText.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(visibleCurrentHealth) : string.Format("{0}/{1}", visibleCurrentHealth, visibleMaxHealth);
            }
        }

        private void RefreshTextForPreview()
        {
            if (remainingHealthText != null)
            {
                int visibleCurrentHealth = previewCurrentHealth > 0 && previewCurrentHealth < 1 ? 1 : (int)previewCurrentHealth;
                int visibleMaxHealth = (int)previewMaxHealth;
                remainingHealthText.text = CurrentTextMode == UnitStatsList.TextMode.RemainingOnly ? Tools.GetPooledStringFromInt(visibleCurrentHealth) : string.Format("{0}/{1}", visibleCurrentHealth, visibleMaxHealth);
            }
        }

        /// <summary>
        /// Runs until StopAllCoroutines: half a second of preview numbers, then half a second of
        /// current numbers.
        /// </summary>
        private IEnumerator DoTextPreview()
        {
            while (true)
            {
                RefreshTextForPreview();

                yield return Tools.GetPooledWaitForSeconds(0.5f);

                RefreshText();

                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }

        private int GetNumOfBoxesNeeded(float maxHealth)
        {
            // Rounded up, so a partial last box still gets its own box.
            return Mathf.CeilToInt(maxHealth / healthUnitsPerBox);
        }

        private void CreateNecessaryBoxes(int boxesNeeded)
        {
            if (boxesNeeded > healthBoxes.Count)
            {
                for (int i = 0, count = boxesNeeded - healthBoxes.Count; i < count; i++)
                {
                    // Cloned under the template's parent, so the grid lays it out next to the
                    // others.
                    CombatUnitHUDHealthBox newBox = Instantiate(healthBoxTemplate, healthBoxTemplate.transform.parent);
                    healthBoxes.Add(newBox);
                }
            }
        }

        private void DisableAllBoxes()
        {
            for (int i = 0, count = healthBoxes.Count; i < count; i++)
            {
                healthBoxes[i].SetVisible(false);
            }
        }

        /// <summary>
        /// Box i covers health from i*units to (i+1)*units. Example with 10 per box, box 2 covers
        /// 20 to 30: health 24 gives 0.4, 35 gives 1 and 15 gives 0.
        /// </summary>
        private float GetBoxFillAmount(int boxIndex, float currentHealth, float maxHealth)
        {
            float boxHealthThreshold = healthUnitsPerBox * (boxIndex + 1);
            float boxFillAmount = 1;

            if (currentHealth < boxHealthThreshold)
            {
                if (currentHealth > boxHealthThreshold - healthUnitsPerBox)
                {
                    boxFillAmount = (currentHealth - (boxHealthThreshold - healthUnitsPerBox)) / healthUnitsPerBox;
                }
                else
                {
                    boxFillAmount = 0;
                }
            }

            return boxFillAmount;
        }

        private bool DoHideWholeBox(int boxIndex, float previewMaxHealth)
        {
            float boxHealthThreshold = healthUnitsPerBox * (boxIndex + 1);

            // A box is hidden when the preview maximum does not reach past its start. Example: box
            // 2 starts at 20, so preview max 20 hides it and 21 shows it.
            if (previewMaxHealth <= boxHealthThreshold - healthUnitsPerBox)
                return true;

            return false;
        }

        // This function sets the amount of height the meter takes up.
        // This is responsible for dynamically changing the height based on the number of rows the unit has.
        private void SetBoxHeight(int boxesNeeded)
        {
            if (grid == null)
                return;

            // Example with boxesInARow 10: up to 10 boxes use one-row height, 11 to 20 use two-row
            // height, and 21 or more use three-row height, even beyond three rows.
            if (boxesNeeded > boxesInARow * 2)
            {
                grid.cellSize = new Vector2(grid.cellSize.x, threeRowHeight);
            }
            else if (boxesNeeded > boxesInARow)
            {
                grid.cellSize = new Vector2(grid.cellSize.x, twoRowHeight);
            }
            else
            {
                grid.cellSize = new Vector2(grid.cellSize.x, oneRowHeight);
            }
        }
    }
}
