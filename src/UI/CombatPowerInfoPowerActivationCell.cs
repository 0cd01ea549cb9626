/*
 * Row showing the name of one power that another power activates; Configure fills in the name.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class CombatPowerInfoPowerActivationCell : GameMonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI nameText;

        public void Configure(Power power)
        {
            nameText.text = power.Name;
        }
    }
}
