/*
 * Announces that a unit has been unlocked. SetUnitID looks up the unit's data, then UpdateView
 * fills the portrait and a localized description built from the unit's name.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
	public class UnitMetaUnlockRewardPanelController : AnimatingPanel
	{
		#region Public Properties

		public NavigableButton CloseButton
		{
			get
			{
				return closeButton;
			}
		}

		public UnitData UnitData
		{
			get;
			private set;
		}

		#endregion

		#region UnitMetaUnlockRewardPanelController Methods

		public void SetUnitID(string unitID)
		{
			if (!isInitialized)
			{
				Init();
			}

			// A null or empty id leaves any previously set UnitData in place.
			if (!string.IsNullOrEmpty(unitID))
			{
				UnitData = Game.GetUnitData(unitID);
			}
		}

		public void UpdateView()
		{
			if (!isInitialized)
			{
				Init();
			}

			// With no unit set, the portrait and text keep whatever they showed before.
			if (UnitData == null)
			{
				return;
			}

			unitPortrait.SetPortrait(UnitData.id, null);

			// The first and last name go through the localized name format, and that result goes
			// into the description format.
			string nameText = string.Format(Game.GetUIString("unitLocalizedNameFormat"), UnitData.GetLocalizedFirstName(Game), UnitData.GetLocalizedLastName(Game));
			descriptionText.text = string.Format(Game.GetUIString("rewardsUnitMetaUnlockDescription"), nameText);
		}

		#endregion

		#region CellController Methods

		protected override void OnShowBegin()
		{
			// Plays the open clip as the show animation begins.
			AudioController.Play(openAudio, 1, false, AudioController.MixerGroup.UIDucking);
		}

		#endregion

		[Header("Unit Meta Unlock Reward Panel")]
		[SerializeField]
		private UnitPortrait unitPortrait = null;
		[SerializeField]
		private TextMeshProUGUI descriptionText = null;
		[SerializeField]
		private NavigableButton closeButton;

		[Header("Audio")]
		[SerializeField]
		private AudioClip openAudio;
	}
}
