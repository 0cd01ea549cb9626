/*
 * Announces a combo power by showing its name and the two units that perform it, with portraits
 * and first names, and by playing an announcement sound. Play and TestPlay both stop any running
 * announcement first, then make the panel visible and activate the animator root. IsPlaying stays
 * true until Stop deactivates that root.
 */
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using TMPro;

namespace Peltetix.SRRW.UI
{
	public class CombatComboAnnouncer : AnimatingPanel {
		[Header("Combat Combo Announcer")]
		[SerializeField] private UnitPortrait leftUnitPortrait = null;
		[SerializeField] private UnitPortrait rightUnitPortrait = null;
		[SerializeField] private TextMeshProUGUI leftUnitName = null;
		[SerializeField] private TextMeshProUGUI rightUnitName = null;
		[SerializeField] private TextMeshProUGUI comboPowerName = null;

		[SerializeField] private GameObject animatorRoot = null;

		[Header("Audio")]
		[SerializeField] private AudioClip announcementAudio = null;

		public bool IsPlaying { get { return animatorRoot.activeInHierarchy; } }

		public void Play(UnitPower power = null)
		{
			if (!isInitialized)
			{
				Init();
			}
			
			// Null or non-combo powers are ignored, and a running announcement is left untouched.
			if (power == null || !power.IsComboPower)
			{
				return;
			}

			Stop();

			this.SetVisible(true);
			animatorRoot.SetActive(true);

			comboPowerName.text = power.Power.Name;

			Unit primaryUnit = power.GetPrimaryComboUnit();
			Unit secondaryUnit = power.GetSecondaryComboUnit();
			// The primary combo unit goes on the left, the secondary on the right.
			leftUnitPortrait.SetLevelUpPortrait(primaryUnit);
			rightUnitPortrait.SetLevelUpPortrait(secondaryUnit);

			leftUnitName.text = primaryUnit.FirstName;
			rightUnitName.text = secondaryUnit.FirstName;

			if (AudioController != null)
			{
				AudioController.Play(announcementAudio, 1.0f, false, AudioController.MixerGroup.UIDucking);
			}
		}

		/// <summary>
		/// Replays the visuals without changing texts or portraits and without playing audio.
		/// </summary>
		public void TestPlay()
		{
			if (!isInitialized)
			{
				Init();
			}

			Stop();

			this.SetVisible(true);
			animatorRoot.SetActive(true);
		}

		public void Stop()
		{
			if (!isInitialized)
			{
				Init();
			}

			animatorRoot.SetActive(false);

			this.SetVisible(false);
		}
	}
}
