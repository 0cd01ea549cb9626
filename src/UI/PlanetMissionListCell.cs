/*
 * Shows one mission name, hiding itself for a null or empty name; the active flag picks the text
 * colour and toggles the indicator.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class PlanetMissionListCell : GameMonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI missionName;
        [SerializeField] private GameObject activeIndicator;

        [SerializeField] private Color activeColour;
        [SerializeField] private Color inactiveColour;

        public void UpdateView(string missionName, bool isActiveMission = false)
        {
            // The list passes null to hide pooled cells and the template this way.
            if(string.IsNullOrEmpty(missionName) == true)
            {
                gameObject.SetActive(false);
                return;
            }

            gameObject.SetActive(true);

            this.missionName.text = missionName;
            this.missionName.color = isActiveMission == true ? activeColour : inactiveColour;

            activeIndicator.SetActive(isActiveMission);
        }
    }
}
