/*
 * Pooled cell that shows one adversary badge's name, localized through the game's adversary
 * strings, and switches itself on or off by activating its game object.
 */
using Peltetix.SRRW.Data;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class MapSquadInfoAdversaryBadgeCell : GameMonoBehaviour, IPooledObject
    {
        [SerializeField] private TextMeshProUGUI badgeNameText = null;

        public void Configure(AdversaryBadgeData badge)
        {
            badgeNameText.text = Game.GetAdversaryString(badge.name);
        }

        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
