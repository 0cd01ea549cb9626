/*
 * Shows a squad's name with its leader's level, an adversary rank when present, and a colour for
 * the leader's health. Configure stores the squad and moves the panel, then Refresh fills the
 * contents from the squad's current state.
 */
using DG.Tweening;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class MapSquadPreviewSquadInfoPanel : AnimatingPanel
	{
		[Header("Squad Preview Panel")]
		[SerializeField]
		private TextMeshProUGUI nameText;

		[SerializeField]
		private GameObject adversaryIndicator;

		[SerializeField]
		private TextMeshProUGUI adversaryRankText;

		[Space(8f)]
		[SerializeField]
		private Image statusImage;

		[SerializeField]
		private Color fullHealthColour;

		[SerializeField]
		private Color someDamageColour;

		[SerializeField]
		private Color deadColour;

		public Squad Squad { get; private set; }

		public void Configure(Vector3 position, Squad squad)
		{
			Squad = squad;
			SetPosition(position, 0f, isLocalSpace: false, Ease.OutQuad);
			Refresh();
		}

		public void Refresh()
		{
			if (Squad == null) {
				return;
			}
			// Without a leader nothing is updated, so the previous contents stay.
			if (Squad.Leader != null) {
				Unit leader = Squad.Leader;
				// An adversary's full name replaces the squad name, and the leader level is added
				// in brackets, giving "Name [7]".
				string text = ((Squad.Adversary != null) ? Squad.Adversary.FullName : Squad.Name);
				nameText.text = $"{text} [{leader.CurrentLevel}]";
				bool flag = Squad.Adversary != null;
				adversaryIndicator.SetActive(flag);
				adversaryRankText.gameObject.SetActive(flag);
				if (flag) {
					adversaryRankText.text = Squad.Adversary.Rank.Name;
				}
				// Health of 0 or below picks the dead colour, health below maximum picks the
				// damaged colour, and anything else picks the full-health colour.
				statusImage.color = ((leader.CurrentHealth <= 0f) ? deadColour : ((!(leader.CurrentHealth < leader.MaximumHealth)) ? fullHealthColour : someDamageColour));
			}
		}
	}
}
