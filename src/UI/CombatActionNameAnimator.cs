/*
 * Shows a short banner naming each announced combat power and the unit using it, with one banner
 * for player units and one for enemies. Once the game connects, it follows the active combat,
 * subscribing to its power scheduling event and keeping the object active only while a combat is
 * connected. Each announcement refills the matching banner and plays a tween sequence that slides
 * it in from an off-screen marker, holds it, then slides it back out. The sequence is built on
 * first use and replayed after that.
 */
using UnityEngine;
using DG.Tweening;
using TMPro;

using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class CombatActionNameAnimator : GameMonoBehaviour
    {
        [SerializeField] private RectTransform playerActionRectTransform = null;
        [SerializeField] private CanvasGroup playerActionCanvasGroup = null;
        [SerializeField] private TextMeshProUGUI playerActionName = null;
        [SerializeField] private UnitPortrait playerActionUnitPortrait = null;
        [SerializeField] private TextMeshProUGUI playerActionUnitName = null;

        [SerializeField] private RectTransform enemyActionRectTransform = null;
        [SerializeField] private CanvasGroup enemyActionCanvasGroup = null;
        [SerializeField] private TextMeshProUGUI enemyActionName = null;
        [SerializeField] private UnitPortrait enemyActionUnitPortrait = null;
        [SerializeField] private TextMeshProUGUI enemyActionUnitName = null;

        [Header("Fixed Positions")]
        [SerializeField] private RectTransform playerActionNameOffScreenPosition = null;
        [SerializeField] private RectTransform enemyActionNameOffScreenPosition = null;

        /// <summary>
        /// Init runs at most once; AnimateActionName calls it lazily when needed.
        /// </summary>
        bool isInitialized = false;
        bool destroyed = false;
        private Sequence playerNameSequence;
        private Sequence enemyNameSequence;
        /// <summary>
        /// On-screen anchored positions captured by Init before anything moves the banners; the
        /// sequences slide the banners to these.
        /// </summary>
        private Vector2 playerStartingAnchoredPosition;
        private Vector2 enemyStartingAnchoredPosition;

        public void Init()
        {
            if (!isInitialized)
            {
                ConnectGameHandlers();

                this.playerActionCanvasGroup.alpha = 0;
                this.enemyActionCanvasGroup.alpha = 0;

                playerStartingAnchoredPosition = playerActionRectTransform.anchoredPosition;
                enemyStartingAnchoredPosition = enemyActionRectTransform.anchoredPosition;

                isInitialized = true;
            }
        }

        /// <summary>
        /// destroyed is set before disconnecting so that an OnCombatDisconnected reached during
        /// teardown returns before touching the destroyed GameObject.
        /// </summary>
        private void OnDestroy()
        {
            destroyed = true;
            DisconnectGameHandlers();
        }

        protected override void OnGameConnected(SRRWGame game)
        {
            game.OnCombatConnected += OnCombatConnected;
            game.OnCombatDisconnected += OnCombatDisconnected;
            // Catches up with a combat already running when the connection is made; the disconnect
            // below mirrors this.
            if (game.IsInCombat())
            {
                OnCombatConnected(game.ActiveCombat);
            }
        }

        protected override void OnGameDisconnected(SRRWGame game)
        {
            game.OnCombatConnected -= OnCombatConnected;
            game.OnCombatDisconnected -= OnCombatDisconnected;
            if (game.IsInCombat())
            {
                OnCombatDisconnected(game.ActiveCombat);
            }
        }

        private void OnCombatConnected(Combat combat)
        {
            combat.OnPowerExecutionScheduled += OnPowerExecutionScheduled;
            this.gameObject.SetActive(true);
        }

        private void OnCombatDisconnected(Combat combat)
        {
            combat.OnPowerExecutionScheduled -= OnPowerExecutionScheduled;
            if (destroyed)
                return;

            this.gameObject.SetActive(false);
        }

        private void OnPowerExecutionScheduled(Combat.CombatTime time, Combat.CombatPowerExecution powerExecution)
        {
            // Combo Powers have a combination of a scheduling event (start) and executing event (end). This blocks the start.
            UnitPower power = powerExecution.power.Power;
            if (power.IsComboPower && power.ExecutionTime == 0)
                return;

            // Powers whose data sets blockUISchedulingAnnouncement are never announced.
            if (!power.Power.PowerData.blockUISchedulingAnnouncement)
            {
                AnimateActionName(powerExecution.power);
            }
        }

        public void AnimateActionName(Combat.CombatUnitPower power)
        {
            if (!isInitialized)
            {
                Init();
            }

            if (power.Unit.IsPlayerUnit)
            {
                // The banner is reset to invisible at the off-screen marker before the sequence is
                // started or restarted, so an announcement arriving mid-animation starts over.
                this.playerActionCanvasGroup.alpha = 0;
                this.playerActionRectTransform.position = this.playerActionNameOffScreenPosition.position;
                this.playerActionName.text = power.Power.Power.Name;

                string firstName = power.Unit.Unit.FirstName.Trim();
                // Units with a non-blank first name show their full name; otherwise the class name
                // is shown.
                this.playerActionUnitName.text = !string.IsNullOrEmpty(firstName) ? power.Unit.Unit.FullName : power.Unit.Unit.UnitClassName;
                this.playerActionUnitPortrait.SetPortrait(power.Unit.Unit);

                if (this.playerNameSequence == null)
                {
                    // Timeline: 0.2 s fade in while sliding to the starting position, 1 s hold,
                    // then 0.2 s fade out while sliding back to the off-screen marker with
                    // snapping, 1.4 s in all.
                    this.playerNameSequence = DOTween.Sequence();
                    this.playerNameSequence.Append(
                        this.playerActionCanvasGroup.DOFade(1f, 0.2f)
                    );
                    this.playerNameSequence.Join(
                        this.playerActionRectTransform.DOAnchorPos(playerStartingAnchoredPosition, 0.2f)
                            .SetEase(Ease.InQuad)
                    );
                    this.playerNameSequence.AppendInterval(1f);
                    this.playerNameSequence.Append(
                        this.playerActionCanvasGroup.DOFade(0f, 0.2f)
                    );
                    this.playerNameSequence.Join(
                        this.playerActionRectTransform.DOAnchorPos(this.playerActionNameOffScreenPosition.anchoredPosition, 0.2f, true)
                            .SetEase(Ease.InQuad)
                    );
                    // Kept alive after finishing so Restart can replay it instead of building a
                    // new sequence.
                    this.playerNameSequence.SetAutoKill(false);
                }
                else
                {
                    this.playerNameSequence.Restart();
                }
            }
            else
            {
                this.enemyActionCanvasGroup.alpha = 0;
                this.enemyActionRectTransform.position = this.enemyActionNameOffScreenPosition.position;
                this.enemyActionName.text = power.Power.Power.Name;
                // Unlike the player branch, the first name is tested untrimmed, so a first name
                // made only of spaces still selects FullName.
                this.enemyActionUnitName.text = !string.IsNullOrEmpty(power.Unit.Unit.FirstName) ? power.Unit.Unit.FullName : power.Unit.Unit.UnitClassName;
                this.enemyActionUnitPortrait.SetPortrait(power.Unit.Unit);

                // Same 1.4 s timeline as the player banner, on the enemy objects.
                if (this.enemyNameSequence == null)
                {
                    this.enemyNameSequence = DOTween.Sequence();
                    this.enemyNameSequence.Append(
                        this.enemyActionCanvasGroup.DOFade(1f, 0.2f)
                    );
                    this.enemyNameSequence.Join(
                        this.enemyActionRectTransform.DOAnchorPos(enemyStartingAnchoredPosition, 0.2f)
                            .SetEase(Ease.InQuad)
                    );
                    this.enemyNameSequence.AppendInterval(1f);
                    this.enemyNameSequence.Append(
                        this.enemyActionCanvasGroup.DOFade(0f, 0.2f)
                    );
                    this.enemyNameSequence.Join(
                        this.enemyActionRectTransform.DOAnchorPos(this.enemyActionNameOffScreenPosition.anchoredPosition, 0.2f, true)
                            .SetEase(Ease.InQuad)
                    );
                    this.enemyNameSequence.SetAutoKill(false);
                }
                else
                {
                    this.enemyNameSequence.Restart();
                }
            }
        }
    }
}
