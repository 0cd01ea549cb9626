/*
 * Pooled row showing one squad trait's name and, for the first expiry kind it has in the order
 * hours, combats, missions, how much is left; a trait with none of these gets an empty expiry
 * line.
 */
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class PlayerSquadTraitsCell : GameMonoBehaviour, IPooledObject
    {
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private TextMeshProUGUI expirationText;

        public void Configure(Engine.SquadTrait squadTrait)
        {
            nameText.text = squadTrait.Name;
            if (squadTrait.ExpiresInHours)
            {
                expirationText.text = $"Expires in {squadTrait.HoursRemaining} Hours";
            }
            else if (squadTrait.ExpiresInCombats)
            {
                expirationText.text = $"Expires in {squadTrait.CombatsRemaining} Combats";
            }
            else if (squadTrait.ExpiresInMissions)
            {
                expirationText.text = $"Expires in {squadTrait.MissionsRemaining} Missions";
            }
            else
            {
                expirationText.text = "";
            }
        }

        /// <summary>
        /// Explicit interface implementation, so it is reachable only through an IPooledObject
        /// reference; showing or hiding means toggling the whole GameObject.
        /// </summary>
        void IPooledObject.SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
