/*
 * Displays one hand of camaraderie cards: the non-quirk cards as a centred horizontal row of
 * pooled card views, the visible quirks as info cells, the owning unit's portrait, and a warning
 * when no cards are shown. Configure rebuilds all of these when the hand changes, or when its
 * count of non-quirk cards differs from the number of card views in use, and initializes the panel
 * first if needed. Card and quirk views are made from templates only when the pool is too small,
 * then reused. Cards, quirks and portrait each have their own animation coroutine, which is
 * restarted if called again and raises its matching event when it finishes.
 */
using Peltetix.SRRW.Engine.Camaraderie;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CamaraderieUnitHandPanel : AnimatingPanel
    {
        #region Properties

        /// <summary>
        /// Model cards being shown: non-quirk, non-hidden, in hand order. Cards[i] is bound to
        /// cardsPool[i].
        /// </summary>
        public List<ICard> Cards { get; private set; } = new List<ICard>();
        public List<ICard> Quirks { get; private set; } = new List<ICard>();
        /// <summary>
        /// Card views in use, in the same order as Cards. ShowAllCardsImmediately(true) replaces
        /// this with the whole pool, including any spare views.
        /// </summary>
        public List<CamaraderieCard> CurrentCards { get; private set; } = new List<CamaraderieCard>();
        public List<BasicInfoCell> CurrentQuirks { get; private set; } = new List<BasicInfoCell>();
        public IHand Hand { get; private set; }
        public NavigableButtonGroup ButtonGroup => buttonGroup;
        public NavigableScrollRect NavigableScrollRect => navigableScrollRect;

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so the coroutines can raise it without a null
        /// check even when nothing has subscribed.
        /// </summary>
        public event Action OnCardsAnimatedIn = () => { };
        public event Action OnCardsAnimatedOut = () => { };
        public event Action OnQuirksAnimatedIn = () => { };
        public event Action OnQuirksAnimatedOut = () => { };
        public event Action OnUnitPortraitAnimatedIn = () => { };
        public event Action OnUnitPortraitAnimatedOut = () => { };

        #endregion

        #region Private Fields

        [HeaderAttribute("Unit Hand Panel")]
        [SerializeField] private AnimatingPanel unitPortraitPanel;
        [SerializeField] private UnitPortrait unitPortrait;
        [SerializeField] private AnimatingPanel noMoreCardsWarning;

        [HeaderAttribute("Quirks")]
        [SerializeField] private AnimatingPanel quirksRoot;
        [SerializeField] private BasicInfoCell quirkTemplate;

        [SerializeField] private NavigableScrollRect navigableScrollRect;

        [HeaderAttribute("Cards")]
        [SerializeField] private CamaraderieCard cardTemplate;
        [SerializeField] private NavigableButtonGroup buttonGroup;

        [Space(8)]
        [SerializeField] private float preferredCardSpacing = 16.0f;
        [Space(8)]
        [SerializeField] private float scaleUpTarget = 1.0f;
        /// <summary>
        /// Besides setting the card scale animation, this factor is used by GetCardPosition, so
        /// cards are spaced by their scaled-down width.
        /// </summary>
        [SerializeField] private float scaleDownTarget = 0.7f;
        [SerializeField] private float scaleUpTime = 0.1f;
        [SerializeField] private float scaleDownTime = 0.1f;
        [SerializeField] private float selectedMoveToTargetTime = 0.2f;
        [SerializeField] private float selectedReturnFromTargetTime = 0.3f;

        [Space(8)]
        [SerializeField] private RectTransform selectedTargetRectTransform;

        /// <summary>
        /// The pools only grow. Views beyond the current count stay in the pool, hidden, for later
        /// reuse.
        /// </summary>
        private List<BasicInfoCell> quirksPool = new List<BasicInfoCell>();
        private List<CamaraderieCard> cardsPool = new List<CamaraderieCard>();

        private Coroutine animateQuirksCoroutine = null;
        private Coroutine animateCardsCoroutine = null;
        private Coroutine animatePortraitCoroutine = null;

        /// <summary>
        /// Set when new card views are instantiated, so the button group rescans its buttons once,
        /// after the whole growth loop rather than once per new card.
        /// </summary>
        private bool doRefreshButtonGroup;

        #endregion

        #region Init

        /// <summary>
        /// Hides the templates so they never show as cards or quirks, and hooks highlight changes
        /// so the highlighted card can be raised above its neighbours.
        /// </summary>
        protected override void Init()
        {
            quirksRoot.SetVisible(false, 0.0f);
            quirkTemplate.SetVisible(false, 0.0f);

            cardTemplate.gameObject.SetActive(false);
            noMoreCardsWarning.SetVisible(false, 0.0f);

            buttonGroup.OnHighlightedButtonChanged += ButtonGroup_OnHighlightedButtonChanged;

            base.Init();
        }

        #endregion

        public void Configure(IHand hand)
        {
            if(!isInitialized)
            {
                Init();
            }

            // Rebuilds on a new hand, or on the same hand when the count of non-quirk cards
            // (hidden ones included) differs from the views in use. Two null hands cause no
            // rebuild. Content is rebuilt before positions and shadows because those read
            // CurrentCards.
            if(this.Hand != hand || (hand != null && CurrentCards.Count != GetCardsToDisplayWithHand(hand)))
            {
                this.Hand = hand;

                UpdatePortrait();
                UpdateCardsContent();
                UpdateCardPositions();
                UpdateCardShadows();
                UpdateQuirksContent();
                UpdateNoCardsWarning();
            }
        }

        #region Cards

        public void ShowCanBePlayedIndicators(IAwaitingActionState gameState, bool doShow = true)
        {
            // A null state, or doShow false, marks every card ClientDisallows. Otherwise the state
            // decides for each card.
            for(int i = 0, imax = CurrentCards.Count; i < imax; ++i)
            {
                CamaraderieCard card = CurrentCards[i];
                card.SetIsCardPlayable(gameState == null || !doShow ? CanSelectCardReason.ClientDisallows : gameState.CanSelectCard(card.Card), false);
            }
        }

        public void AnimateCardsIn(float time, List<CamaraderieCard> cardsToExclude = null)
        {
            // With no cards, nothing starts. This also keeps the coroutine from dividing the time
            // by zero.
            if(CurrentCards.Count == 0)
            {
                return;
            }
            // Stops any running card animation, in or out, so two never fight over the same cards.
            // A stopped coroutine never raises its finished event.
            if(animateCardsCoroutine != null)
            {
                StopCoroutine(animateCardsCoroutine);
            }
            animateCardsCoroutine = StartCoroutine(DoAnimateCardsIn(time, cardsToExclude));
        }

        public void AnimateCardsOut(float time, List<CamaraderieCard> cardsToExclude = null)
        {
            if(CurrentCards.Count == 0)
            {
                return;
            }
            if(animateCardsCoroutine != null)
            {
                StopCoroutine(animateCardsCoroutine);
            }
            animateCardsCoroutine = StartCoroutine(DoAnimateCardsOut(time, cardsToExclude));
        }

        #endregion

        #region Quirks

        public void AnimateQuirksIn(float time)
        {
            // Returns without doing anything, and without raising the event, when no hand has been
            // configured.
            if(Hand == null)
            {
                return;
            }
            if(animateQuirksCoroutine != null)
            {
                StopCoroutine(animateQuirksCoroutine);
            }
            animateQuirksCoroutine = StartCoroutine(DoAnimateQuirksIn(time));
        }

        public void AnimateQuirksOut(float time)
        {
            if(Hand == null)
            {
                return;
            }
            if(animateQuirksCoroutine != null)
            {
                StopCoroutine(animateQuirksCoroutine);
            }
            animateQuirksCoroutine = StartCoroutine(DoAnimateQuirksOut(time));
        }

        #endregion

        #region Portrait

        public void AnimateUnitPortraitIn(float time)
        {
            if(Hand == null)
            {
                return;
            }
            if(animatePortraitCoroutine != null)
            {
                StopCoroutine(animatePortraitCoroutine);
            }
            animatePortraitCoroutine = StartCoroutine(DoAnimatePortraitIn(time));
        }

        public void AnimateUnitPortraitOut(float time)
        {
            if(Hand == null)
            {
                return;
            }
            if(animatePortraitCoroutine != null)
            {
                StopCoroutine(animatePortraitCoroutine);
            }
            animatePortraitCoroutine = StartCoroutine(DoAnimatePortraitOut(time));
        }

        public void ShowAllCardsImmediately(bool doShow)
        {
            // With true, every pooled view, including spares beyond Cards.Count, becomes current.
            // With false, CurrentCards is left empty.
            CurrentCards.Clear();

            for(int i = 0, imax = cardsPool.Count; i < imax; ++i)
            {
                cardsPool[i].VisibilityControlPanel.SetVisible(doShow, 0.0f);
                if(doShow)
                {
                    CurrentCards.Add(cardsPool[i]);
                }
            }
        }

        public void ShowAllQuirksImmediately(bool doShow)
        {
            // CurrentQuirks is not cleared here. With false this only hides; UpdateQuirksContent
            // clears the lists right after.
            foreach(BasicInfoCell quirk in quirksPool)
            {
                quirk.SetVisible(doShow, 0.0f);
                if(doShow)
                {
                    CurrentQuirks.Add(quirk);
                }
            }
        }

        #endregion

        #region Private Content

        private void UpdatePortrait()
        {
            // Hidden instantly on every rebuild, so the portrait appears only after
            // AnimateUnitPortraitIn is called.
            unitPortraitPanel.SetVisible(false, 0.0f);
            if(Hand == null)
            {
                return;
            }

            unitPortrait.SetLevelUpPortrait(Hand.Unit);
        }

        private void UpdateQuirksContent()
        {
            ShowAllQuirksImmediately(false);

            Quirks.Clear();
            CurrentQuirks.Clear();

            if(Hand == null)
            {
                return;
            }

            foreach(ICard card in Hand.Cards)
            {
                // Only quirks that are not hidden get a cell.
                if(card.IsQuirk && !card.Hidden)
                {
                    Quirks.Add(card);
                }
            }

            // Adds cells under the template's parent until there is one per quirk.
            while(Quirks.Count > quirksPool.Count)
            {
                BasicInfoCell newQuirk = Instantiate(quirkTemplate, quirkTemplate.transform.parent);
                quirksPool.Add(newQuirk);
            }

            // Binds and shows the first Quirks.Count cells. Any further pool cells stay hidden
            // from the call above.
            for(int i = 0, imax = Quirks.Count; i < imax; ++i)
            {
                BasicInfoCell quirk = quirksPool[i];
                quirk.SetView(Quirks[i].Name, Quirks[i].Description);
                quirk.SetVisible(true, 0.0f);

                CurrentQuirks.Add(quirk);
            }
        }

        /// <summary>
        /// Counts every non-quirk card, hidden ones included. Configure compares this count with
        /// CurrentCards.Count.
        /// </summary>
        private int GetCardsToDisplayWithHand(IHand hand)
        {
            int result = 0;
            foreach(ICard card in hand.Cards)
            {
                if(!card.IsQuirk)
                {
                    result++;
                }
            }
            return result;
        }

        private void UpdateCardsContent()
        {
            ShowAllCardsImmediately(false);

            Cards.Clear();
            CurrentCards.Clear();

            if(Hand == null)
            {
                return;
            }

            foreach(ICard card in Hand.Cards)
            {
                if(!card.IsQuirk && !card.Hidden)
                {
                    Cards.Add(card);
                }
            }

            while(Cards.Count > cardsPool.Count)
            {
                // New views start inactive and get the panel's scale timings once, when they are
                // created.
                CamaraderieCard newCardDisplay = Instantiate(cardTemplate, cardTemplate.transform.parent);
                newCardDisplay.gameObject.SetActive(false);
                newCardDisplay.SetScaleAnimationValues(scaleUpTime, scaleUpTarget, scaleDownTime, scaleDownTarget);

                cardsPool.Add(newCardDisplay);
                doRefreshButtonGroup = true;
            }

            // Runs before binding, so the group knows every new card before any of them is used.
            if(doRefreshButtonGroup)
            {
                buttonGroup.RefreshButtonList();
                doRefreshButtonGroup = false;
            }

            for(int i = 0, imax = Cards.Count; i < imax; ++i)
            {
                CamaraderieCard card = cardsPool[i];
                // Each bound card is left inactive and marked CanSelect until
                // ShowCanBePlayedIndicators sets its real state.
                card.gameObject.SetActive(false);
                card.Configure(Cards[i]);

                card.SetIsCardPlayable(CanSelectCardReason.CanSelect, false);
                // The move target is the world position of selectedTargetRectTransform at bind
                // time. If that transform moves later, cards keep the old point until the next
                // rebuild.
                card.SetMoveAnimationValues(selectedMoveToTargetTime, selectedReturnFromTargetTime, selectedTargetRectTransform.position);

                CurrentCards.Add(card);
            }
        }

        private void UpdateCardPositions()
        {
            for(int i = 0, imax = CurrentCards.Count; i < imax; ++i)
            {
                CamaraderieCard card = CurrentCards[i];
                card.SetPosition(GetCardPosition(card, i, imax), 0.0f);

                // ChildIndex is the sibling slot that the highlight callback restores when this
                // card loses highlight.
                card.ChildIndex = i;
            }
        }

        private void UpdateCardShadows()
        {
            for(int i = 0, imax = CurrentCards.Count; i < imax; ++i)
            {
                // Every card except the first shows a shadow.
                CurrentCards[i].ShowShadow(i != 0);
            }
        }

        private void UpdateNoCardsWarning()
        {
            // Shown when no card views are in use, for example for a null hand or a hand holding
            // only quirks or hidden cards.
            noMoreCardsWarning.SetVisible(CurrentCards == null || CurrentCards.Count == 0);
        }

        private Vector3 GetCardPosition(CamaraderieCard card, int cardIndex, int totalCards)
        {
            // appliedFactor times Screen.width is always 1920, so halfScreenWidthInCameraSpace is
            // 960 at any resolution.
            float appliedFactor = 1920.0f / Screen.width;
            float halfScreenWidthInCameraSpace = Screen.width * 0.5f * appliedFactor;

            float cardSpace = totalCards * 0.5f;
            // Centres the row. For 3 cards the divisor is ceil(1.5) = 2, giving slots -1, 0 and 1.
            // For 4 cards it is 2 + 0.5 = 2.5, giving -1.5, -0.5, 0.5 and 1.5.
            float hackForEven = (totalCards % 2) == 0 ? cardSpace + 0.5f : Mathf.Ceil(cardSpace);

            // With width 200, scale 0.7 and spacing 16, the step is 156. Three cards then sit at x
            // 804, 960 and 1116.
            return new Vector3((cardIndex + 1 - hackForEven) * (card.Dimensions.x * scaleDownTarget + preferredCardSpacing) + halfScreenWidthInCameraSpace, 0.0f);
        }

        #endregion

        #region Anim Coroutiens

        private IEnumerator DoAnimateCardsIn(float time, List<CamaraderieCard> cardsToExclude)
        {
            // The total time is split over all current cards, skipped ones included. Since skipped
            // cards add no wait, the animation can end early. For example, 1 s over 4 cards gives
            // 0.25 s each.
            float timePerCard = time / CurrentCards.Count;

            for(int i = 0, imax = CurrentCards.Count; i < imax; ++i)
            {
                if(cardsToExclude != null && cardsToExclude.Contains(CurrentCards[i]))
                {
                    continue;
                }
                // Only cards that are hidden or leaving are animated and waited for. Cards already
                // shown or appearing are passed over at once.
                if(!CurrentCards[i].IsVisible || CurrentCards[i].VisibilityControlPanel.State == AnimatingPanel.PanelState.AnimatingOut)
                {
                    CurrentCards[i].VisibilityControlPanel.SetVisible(true, timePerCard);
                    yield return Tools.GetPooledWaitForSeconds(timePerCard);
                }
            }
            OnCardsAnimatedIn();
        }

        private IEnumerator DoAnimateCardsOut(float time, List<CamaraderieCard> cardsToExclude)
        {
            float timePerCard = time / CurrentCards.Count;

            // Walks backwards, so the rightmost card leaves first, mirroring the left-to-right
            // entry.
            for(int i = CurrentCards.Count - 1; i >= 0; --i)
            {
                if(cardsToExclude != null && cardsToExclude.Contains(CurrentCards[i]))
                {
                    continue;
                }
                if(CurrentCards[i].IsVisible)
                {
                    CurrentCards[i].VisibilityControlPanel.SetVisible(false, timePerCard);
                    yield return Tools.GetPooledWaitForSeconds(timePerCard);
                }
            }
            OnCardsAnimatedOut();
        }

        private IEnumerator DoAnimateQuirksIn(float time)
        {
            // With no quirks, the root stays hidden and the event is raised at once, so listeners
            // chaining on it still continue.
            if(Quirks.Count == 0)
            {
                OnQuirksAnimatedIn();
                yield break;
            }

            quirksRoot.SetVisible(true, time);
            yield return Tools.GetPooledWaitForSeconds(time);

            OnQuirksAnimatedIn();
        }

        private IEnumerator DoAnimateQuirksOut(float time)
        {
            quirksRoot.SetVisible(false, time);
            yield return Tools.GetPooledWaitForSeconds(time);

            OnQuirksAnimatedOut();
        }

        private IEnumerator DoAnimatePortraitIn(float time)
        {
            unitPortraitPanel.SetVisible(true, time);
            yield return Tools.GetPooledWaitForSeconds(time);

            OnUnitPortraitAnimatedIn();
        }

        private IEnumerator DoAnimatePortraitOut(float time)
        {
            unitPortraitPanel.SetVisible(false, time);
            yield return Tools.GetPooledWaitForSeconds(time);

            OnUnitPortraitAnimatedOut();
        }

        #endregion

        #region Button Callbacks

        private void ButtonGroup_OnHighlightedButtonChanged(NavigableButtonGroup buttonGroup, NavigableButton oldHighlight, NavigableButton newHighlight)
        {
            // The old card goes back to its layout slot, and the new one becomes the last sibling.
            // In Unity UI that draws it above the cards it overlaps.
            if(oldHighlight != null && oldHighlight is CamaraderieCard)
            {
                CamaraderieCard oldCard = oldHighlight as CamaraderieCard;
                if(oldCard != null)
                {
                    oldCard.Transform.SetSiblingIndex(oldCard.ChildIndex);
                }
            }
            if(newHighlight != null && newHighlight is CamaraderieCard)
            {
                CamaraderieCard newCard = newHighlight as CamaraderieCard;
                if(newCard != null)
                {
                    newCard.Transform.SetAsLastSibling();
                }
            }
        }

        #endregion
    }
}
