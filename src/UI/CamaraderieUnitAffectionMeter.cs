/*
 * Shows the affection between one pair of units: a bar reused from the combat health bar, a
 * relationship-status label, achievement markers placed along the bar at their thresholds, and an
 * optional stack of up to five card icons for a deck. Current and max affection are cached so the
 * view can be redrawn. EnablePreview caches a second pair and starts a coroutine that switches the
 * label and markers between preview and current values every half second, while the bar runs its
 * own preview. AnimateProgressToPreviewProgressAmount plays the bar's fill animation and then
 * shows the preview values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using TMPro;

using UnityEngine;

using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Engine.Camaraderie;

namespace Peltetix.SRRW.UI
{
	public class CamaraderieUnitAffectionMeter : AnimatingPanel
	{
		[Header("Affection Meter")]
		[SerializeField]
		private TextMeshProUGUI relationshipStatusText;
		[SerializeField]
		private CombatUnitHUDHealthBarController bar;

		[Header("Deck")]
		[SerializeField]
		private AnimatingPanel cardTemplate;
		[SerializeField]
		private TextMeshProUGUI numberOfCardsText;
		[SerializeField]
		private Vector2 cardSpacing;

		[Header("Achievements")]
		[SerializeField]
		private ObjectPool achievementCells;

		/// <summary>
		/// cards is the pool of cloned card icons; visibleCards holds the ones shown by the last
		/// ShowDeck.
		/// </summary>
		private List<AnimatingPanel> cards = new List<AnimatingPanel>();
		private List<AnimatingPanel> visibleCards = new List<AnimatingPanel>();
		private List<CamaraderieUnitAffectionMeterAchievementCell> visibleAchievements = new List<CamaraderieUnitAffectionMeterAchievementCell>();

		public Unit Unit { get; set; }
		public bool IsPreviewing { get; private set; }
		public float CurrentAffection { get; private set; }
		public float MaxAffection { get; private set; }
		public float PreviewCurrentAffection { get; private set; }
		public float PreviewMaxAffection { get; private set; }

		protected override void Init()
		{
			cardTemplate?.gameObject.SetActive(false);
			base.Init();
		}

		public void UpdateView(float current, float max)
		{
			if ( !isInitialized )
			{
				Init();
			}

			CurrentAffection = current;
			MaxAffection = max;
			RefreshView();
		}

		public void EnablePreview(bool doEnable, float previewCurrent, float previewMax)
		{
			if ( !isInitialized )
			{
				Init();
			}

			// Stops any earlier DoPreview loop before a new one starts or before the current
			// values are redrawn.
			StopAllCoroutines();

			IsPreviewing = doEnable;
			bar?.EnablePreview(doEnable, previewCurrent, previewMax);

			if ( doEnable )
			{
				PreviewCurrentAffection = previewCurrent;
				PreviewMaxAffection = previewMax;
				StartCoroutine(DoPreview());
			}
			else
			{
				RefreshView();
			}
		}

		public void ShowProgressText(UnitStatsList.TextMode textMode)
		{
			if ( !isInitialized )
			{
				Init();
			}

			bar?.ShowText(textMode);
		}

		public IEnumerator AnimateProgressToPreviewProgressAmount(float animationTime)
		{
			if ( !isInitialized )
			{
				Init();
			}

			if (bar != null)
			{
				// The label and markers switch to the preview only after the bar animation
				// finishes.
				yield return bar.AnimateCurrentHealthToPreviewHealth(animationTime, false);
			}
			RefreshViewForPreview();
		}

		public void ShowDeck(bool doShow, IReadOnlyList<ICard> cards)
		{
			if ( !isInitialized )
			{
				Init();
			}

			// All earlier cards are hidden and the count text turned off first, so a hide call or
			// a null deck leaves nothing shown.
			ShowAllCards(false, 0.0f);
			numberOfCardsText.gameObject.SetActive(false);
			if ( !doShow || cards == null )
			{
				return;
			}

			// Only non-quirk cards are counted and drawn.
			int numHeirlooms = 0;
			foreach (ICard card in cards)
			{
				if ( !card.IsQuirk )
				{
					numHeirlooms++;
				}
			}

			if (cardTemplate != null)
			{
				// At most five icons are drawn, while the text shows the full count; for example,
				// 7 heirlooms give 5 icons and the text 7.
				int numCardsToShow = Mathf.Clamp(numHeirlooms, 0, 5);
				for (int i = 0; i < numCardsToShow; i++)
				{
					AnimatingPanel card = GetPooledCell();
					card.SetVisible(true, 0.0f);
					visibleCards.Add(card);
				}

				// Sorting by sibling index ties the placement below to draw order, not to pool
				// order.
				visibleCards.Sort((x, y) => x.RectTransform.GetSiblingIndex().CompareTo(y.RectTransform.GetSiblingIndex()));

				int xPos = 0;
				// Offsets start from the last card in sibling order, which sits at the origin, and
				// each earlier card steps left by cardSpacing.x and up by cardSpacing.y; with
				// spacing (10, 4) and three cards, the first is at (-20, 8).
				for (int i = visibleCards.Count - 1; i >= 0; i--)
				{
					visibleCards[ i ].RectTransform.localPosition = new Vector3(-xPos * cardSpacing.x, xPos * cardSpacing.y, 0.0f);
					xPos++;
				}
			}

			if (numberOfCardsText != null)
			{
				numberOfCardsText.text = Tools.GetPooledStringFromInt(numHeirlooms);
				numberOfCardsText.gameObject.SetActive( numHeirlooms > 0 );
			}
		}

		public void ConfigureAchievements(bool doShow, float[] intervals, float maxAffectionAmount)
		{
			if ( !isInitialized )
			{
				Init();
			}

			// Invalid input returns before anything is cleared, so the existing markers stay as
			// they are.
			if ( achievementCells == null || intervals == null || intervals.Length == 0 || maxAffectionAmount <= 0.0f )
			{
				return;
			}

			achievementCells.Clear<CamaraderieUnitAffectionMeterAchievementCell>();
			visibleAchievements.Clear();

			// With doShow false or no bar, the markers were cleared above and none are added back.
			if (doShow && bar != null)
			{
				// The bar length grows by a quarter for each threshold, up to full: 2 intervals
				// give half length, and 4 or more give full length.
				bar.SetBarLength(Mathf.Clamp01(intervals.Length / 4.0f));
				float barLength = bar.FillBarPixelLength;
				if ( barLength <= 0.0f )
				{
					return;
				}

				for (int i = 0, count = intervals.Length; i < count; i++)
				{
					CamaraderieUnitAffectionMeterAchievementCell achievementCell = achievementCells.Obtain<CamaraderieUnitAffectionMeterAchievementCell>();
					achievementCell.SetVisible(true, 0.0f);
					// A marker's x is its threshold's share of the maximum times the bar's pixel
					// length; threshold 30 of max 120 on a 200-pixel bar sits at 50.
					float xPos = intervals[ i ] / maxAffectionAmount * barLength;
					achievementCell.RectTransform.localPosition = new Vector3(xPos, achievementCell.RectTransform.localPosition.y);
					achievementCell.SetThresshold(intervals[ i ]);
					visibleAchievements.Add(achievementCell);
				}
			}
		}

		public void ShowRelationshipStatus(bool doShow)
		{
			if ( !isInitialized )
			{
				Init();
			}

			relationshipStatusText.gameObject.SetActive(doShow);
		}

		private void RefreshView()
		{
			if (bar != null)
			{
				bar.SetVisible(true);
				bar.UpdateView(CurrentAffection, MaxAffection);
			}

			if (relationshipStatusText != null)
			{
				relationshipStatusText.text = UIStrings.GetRelationshipStatus(Game, CurrentAffection);
			}

			foreach (CamaraderieUnitAffectionMeterAchievementCell achievement in visibleAchievements)
			{
				// A marker counts as achieved once affection reaches its threshold or goes above
				// it.
				achievement.SetIsAchieved(CurrentAffection >= achievement.Thresshold);
			}
		}

		/// <summary>
		/// The bar is left alone here; its own preview handles the fill.
		/// </summary>
		private void RefreshViewForPreview()
		{
			if (relationshipStatusText != null)
			{
				relationshipStatusText.text = UIStrings.GetRelationshipStatus(Game, PreviewCurrentAffection);
			}

			foreach (CamaraderieUnitAffectionMeterAchievementCell achievement in visibleAchievements)
			{
				achievement.SetIsAchieved(PreviewCurrentAffection >= achievement.Thresshold);
			}
		}

		/// <summary>
		/// Loops until EnablePreview stops it with StopAllCoroutines.
		/// </summary>
		private IEnumerator DoPreview()
		{
			while ( true )
			{
				RefreshViewForPreview();
				yield return Tools.GetPooledWaitForSeconds(0.5f);
				RefreshView();
				yield return Tools.GetPooledWaitForSeconds(0.5f);
			}
		}

		private void ShowAllCards(bool doShow, float time)
		{
			for (int i = 0, count = cards.Count; i < count; i++)
			{
				cards[i].SetVisible(doShow, time);
				if (doShow)
				{
					visibleCards.Add(cards[ i ]);
				}
			}
			if ( !doShow )
			{
				visibleCards.Clear();
			}
		}

		private AnimatingPanel GetPooledCell()
		{
			// Without a template there is no pool and null is returned; ShowDeck checks the
			// template before it asks for cells.
			if (cardTemplate == null)
			{
				return null;
			}

			for (int i = 0, count = cards.Count; i < count; i++)
			{
				if ( !cards[i].IsVisible )
				{
					return cards[i];
				}
			}
			AnimatingPanel newCell = Instantiate(cardTemplate, cardTemplate.transform.parent);
			newCell.SetVisible(false, 0.0f);
			cards.Add(newCell);
			return newCell;
		}
	}
}
