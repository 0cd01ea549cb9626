/*
 * Drives a reward panel that shows one camaraderie card with one or two unit portraits, and plays
 * a sound chosen by the card's type. Callers set the units and the card, call UpdateView to push
 * them into the child widgets, and then call ShowUnitPortrait to reveal the portraits. Every
 * public method runs Init first if the panel has not been initialized, so any of them can be the
 * first call.
 */
using System;
using Peltetix.SRRW.Engine;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieCardRewardPanelController : AnimatingPanel
	{
		[Header("Camaraderie Card Reward Panel Controller")]
		[SerializeField]
		private NavigableButton closeButton;
		[SerializeField]
		private CamaraderieCard camaraderieCard;
		[SerializeField]
		private AnimatingPanel unitPortraitRoot;
		[SerializeField]
		private UnitPortrait unitPortrait;
		[SerializeField]
		private AnimatingPanel unitPortraitRootRight;
		[SerializeField]
		private UnitPortrait unitPortraitRight;
		[SerializeField]
		private NavigableButtonGroup buttonGroup;

		[SerializeField]
		private AudioClip foodCardAudio;
		[SerializeField]
		private AudioClip campingCardAudio;

		public Unit ReferenceUnit { get; private set; }
		public Unit ReferenceUnitRight { get; private set; }
		public Engine.Camaraderie.ICard Card { get; private set; }
		public NavigableButton CloseButton { get { return closeButton; } }
		public NavigableButtonGroup ButtonGroup { get { return buttonGroup; } }

		/// <summary>
		/// Both portrait roots start hidden and the card's highlighting starts off, and this
		/// happens before the base panel setup runs.
		/// </summary>
		protected override void Init()
		{
			unitPortraitRoot.SetVisible(false, 0);
			unitPortraitRootRight.SetVisible(false, 0);
			camaraderieCard.EnableHighlightingEffects(false);

			base.Init();
		}

		public void SetInputListener(GameInputListener inputListener)
		{
			if (!isInitialized)
			{
				Init();
			}

			closeButton.ConfigureInputIcon(inputListener, "UIBack");
		}

		/// <summary>
		/// The right unit is optional, and leaving it null means UpdateView and ShowUnitPortrait
		/// both skip the right portrait.
		/// </summary>
		public void SetReferenceUnit(Unit referenceUnit, Unit referenceUnitRight = null)
		{
			if (!isInitialized)
			{
				Init();
			}

			ReferenceUnit = referenceUnit;
			ReferenceUnitRight = referenceUnitRight;
		}

		public void SetCard(Engine.Camaraderie.ICard card)
		{
			if (!isInitialized)
			{
				Init();
			}

			Card = card;
		}

		/// <summary>
		/// Card must be set beforehand, since its Type is read here; any type other than exactly
		/// "food" plays the camping clip.
		/// </summary>
		public void UpdateView()
		{
			if (!isInitialized)
			{
				Init();
			}

			unitPortrait.SetLevelUpPortrait(ReferenceUnit);
			if (ReferenceUnitRight != null)
			{
				unitPortraitRight.SetLevelUpPortrait(ReferenceUnitRight);
			}
			camaraderieCard.Configure(Card);

			if (Card.Type.Equals("food"))
			{
				AudioController.Play(foodCardAudio, 1f, false, AudioController.MixerGroup.UIDucking);
			}
			else
			{
				AudioController.Play(campingCardAudio, 1f, false, AudioController.MixerGroup.UIDucking);
			}
		}

		public void ShowUnitPortrait(bool doShow)
		{
			if (!isInitialized)
			{
				Init();
			}

			unitPortraitRoot.SetVisible(doShow);
			if (ReferenceUnitRight != null)
			{
				unitPortraitRootRight.SetVisible(doShow);
			}
		}
	}
}
