/*
 * Groups pooled cells under a title, drawing them from an object pool and keeping an optional
 * navigation button group in step with the cells it hands out. Each public method initializes the
 * panel first if it has not been initialized yet.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class BasicInfoCellGroup : AnimatingPanel
    {
        [Header("Basic Info Cell")]
        [SerializeField]
        private TextMeshProUGUI nameText;

        [SerializeField]
        private ObjectPool cellPool;

        [SerializeField]
        private NavigableButtonGroup buttonGroup;
        public NavigableButtonGroup ButtonGroup
        {
            get { return buttonGroup; }
        }

        /// <summary>
        /// Hides the title object when the text is null or empty.
        /// </summary>
        public void SetText(string text)
        {
            if (!isInitialized)
            {
                Init();
            }

            nameText.text = text;
            nameText.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        public T ObtainCell<T>() where T : Component, IPooledObject
        {
            if (!isInitialized)
            {
                Init();
            }

            // Refreshing after each obtain lets the button group pick up the newly shown cell for
            // navigation.
            var t = cellPool.Obtain<T>();
            if (buttonGroup != null)
            {
                buttonGroup.RefreshButtonList();
            }

            return t;
        }

        public void ClearAllCells<T>() where T : Component, IPooledObject
        {
            if (!isInitialized)
            {
                Init();
            }
            cellPool.Clear<T>();
        }

        public int GetObtainedCellCount()
        {
            if (!isInitialized)
            {
                Init();
            }
            return cellPool.ObtainedCount;
        }
    }
}
