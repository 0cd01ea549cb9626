/*
 * Pooled cell that shows a personality badge's localized name. The info panel obtains one per
 * shown badge, and SetVisible toggles the whole game object.
 */
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapSquadInfoAdversaryPersonalityCell : GameMonoBehaviour, IPooledObject
    {
        [SerializeField] private TextMeshProUGUI text = null;

        public void Configure(AdversaryBadgeData badge)
        {
            text.text = Game.GetAdversaryString(badge.name);
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
