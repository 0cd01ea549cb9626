/*
 * Keeps a pool of interrupt damage panels cloned from a hidden template, and switches its own
 * GameObject on and off with them. ShowPanel activates the object, takes a panel from the pool and
 * projects the unit's world position to screen space through uiCamera; HideAllPanels hides every
 * pooled panel and deactivates the object. Both public methods run Init lazily on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Handles pooling, showing and hiding of interrupt damage panels.
    /// </summary>
    public class CombatInterruptDamagePanelController : GameMonoBehaviour
    {
        [SerializeField] private CombatInterruptDamagePanel cellTemplate = null;
        [SerializeField] private Camera uiCamera = null;       // The camera through which the interrupt panels will appear

        /// <summary>
        /// Tracked here so Init runs once, before either public method first touches the template
        /// or the pool.
        /// </summary>
        private bool isInitialized = false;
        private List<CombatInterruptDamagePanel> cells = new List<CombatInterruptDamagePanel>();

        private void Init()
        {
            cellTemplate.SetVisible(false, 0f);

            isInitialized = true;
        }

        public void ShowPanel(CombatUnit unit, Vector3 unitWorldPosition, float previewInterruptDamage = 0f)
        {
            if (!isInitialized)
            {
                Init();
            }

            // A null unit returns after Init but before the object is activated.
            if (unit == null)
            {
                return;
            }

            // HideAllPanels deactivates this object, so it is switched back on here.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            CombatInterruptDamagePanel panel = GetPooledPanel();
            // WorldToScreenPoint gives pixel coordinates, with z being the distance in front of
            // the camera.
            Vector3 screenPosition = uiCamera.WorldToScreenPoint(unitWorldPosition);
        }

        public void HideAllPanels()
        {
            if (!isInitialized)
            {
                Init();
            }

            for (int i = 0, n = cells.Count; i < n; i++)
            {
                cells[i].SetVisible(false, 0f);
            }
            gameObject.SetActive(false);
        }

        private CombatInterruptDamagePanel GetPooledPanel()
        {
            for (int i = 0, n = cells.Count; i < n; i++)
            {
                // This pool treats a panel as free when its GameObject is inactive, not by its
                // IsVisible state.
                if (!cells[i].gameObject.activeSelf)
                {
                    return cells[i];
                }
            }

            CombatInterruptDamagePanel newInstance = Instantiate(cellTemplate, cellTemplate.transform.parent);
            cells.Add(newInstance);
            newInstance.SetVisible(false, 0f);
            return newInstance;
        }
    }
}
