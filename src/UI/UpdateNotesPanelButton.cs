/*
 * A navigable button with a separate indicator object that callers show or hide; it initializes
 * lazily first.
 */
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UpdateNotesPanelButton : NavigableButton
    {
        [Header("Update Notes Button"), SerializeField] private GameObject newIndicator = null;
        
        public void ShowNewIndicator(bool doShow)
        {
            if (!isInitialized) Init();
            newIndicator.SetActive(doShow);
        }
    }
}
