/*
 * Drives one portrait on the combat timeline. It shows the acting unit, or the two units of a
 * combo power, along with the power's target, a stagger value and round markers, and it plays
 * DOTween animations for being set, hastened, delayed, interrupted, killed or removed. Callers
 * pass in a controller, a time and unit data through the setters and UpdateView, which stores the
 * data, refreshes each sub-view in turn and then picks a PortraitState. Hover, select and cancel
 * clicks on its buttons are forwarded to the controller. For time-shift previews it clones itself
 * once and loops the clone's slide toward the shifted position until the slide is stopped or this
 * portrait is destroyed.
 */
using Cinemachine;
using DG.Tweening;
using Peltetix.SRRW.Engine;
using static Peltetix.SRRW.Engine.Combat;
using System.Collections;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// A timeline entry for one unit or power. Each public entry point first runs Init if the
    /// isInitialized flag is unset, so callers can use the setters and animations before anything
    /// else has initialised the portrait.
    /// </summary>
    public class CombatTimelinePortrait : CombatTimelineObject
    {
        // ----------
        // Enums
        // ----------

        public enum PortraitState
        {
            /// <summary>
            /// The value of CurrentPortraitState, chosen at the end of UpdateView from the
            /// combination of power, execution and preview flag passed in.
            /// </summary>
            Disabled,
            Pending,
            Executing,
            ExecutingPreview
        }

        // ----------
        // Serialized Inspector Attributes
        // ----------

        [Header("Portrait")]

        [SerializeField]
        private RectTransform portraitRoot = default;

        /// <summary>
        /// Hidden for combo powers, flipped for enemies and tinted red by the kill animation.
        /// StopAllAnimationsAndResetState sets it back to white.
        /// </summary>
        [SerializeField]
        private Image portraitImage = default;

        [SerializeField]
        private UnitPortrait unitPortrait = default;

        [SerializeField]
        private Image portraitFrame = default;

        /// <summary>
        /// Changed only on the time-shift clone, which is faded to half alpha so it reads as a
        /// ghost of this portrait.
        /// </summary>
        [SerializeField]
        private CanvasGroup portraitCanvasGroup = default;

        [Header("Colours")]

        [SerializeField]
        private Color frameColourEnemy = default;

        /// <summary>
        /// Also used for the target frame, so the frame colour follows the side of whichever unit
        /// the frame shows.
        /// </summary>
        [SerializeField]
        private Color frameColourPlayer = default;

        [Header("Combo Portraits")]

        [SerializeField]
        private GameObject comboPortraitRoot = default;

        /// <summary>
        /// Filled only when the unit's power is a combo power and both of its combo units exist.
        /// </summary>
        [SerializeField]
        private UnitPortrait comboUnitPortrait1 = default;

        [SerializeField]
        private UnitPortrait comboUnitPortrait2 = default;

        [Header("Power")]

        [SerializeField]
        private Image powerCategoryImage = default;

        [SerializeField]
        private Image powerCategoryImageBG = default;

        [Header("Target")]

        [SerializeField]
        private GameObject targetImageRoot = default;

        [SerializeField]
        private UnitPortrait targetUnitPortrait = default;

        [SerializeField]
        private Image targetFrame = default;

        [Header("Preview Mode")]

        [SerializeField]
        private Image setInTimelineArrow = default;

        /// <summary>
        /// Shown only for preview portraits whose round lies beyond the controller's current round.
        /// </summary>
        [SerializeField]
        private GameObject futureRoundDisplay = default;

        [SerializeField]
        private TextMeshProUGUI futureRoundText = default;

        [Header("Animations")]

        [SerializeField]
        private RectTransform animationRoot = default;

        /// <summary>
        /// Delay shakes go on this separate transform, so they can be killed without touching the
        /// scale, rotation and move tweens on animationRoot.
        /// </summary>
        [SerializeField]
        private RectTransform animationShakeRoot = default;

        /// <summary>
        /// Faded out by the removal, interrupt and kill animations. Its world position is the
        /// starting point for the drop and drift moves.
        /// </summary>
        [SerializeField]
        private CanvasGroup animationCanvasGroup = default;

        [SerializeField]
        private AnimatingPanel previewAnimationRoot = default;

        [SerializeField]
        private AnimatingPanel setInTimelineAnimationRoot = default;

        [SerializeField]
        private AnimatingPanel normalHighlightAnimationRoot = default;

        [SerializeField]
        private AnimatingPanel targetedHighlightAnimationRoot = default;

        /// <summary>
        /// These four labels start disabled. PlayTextAnimation enables one and ResetTextAnimation
        /// disables it again.
        /// </summary>
        [SerializeField]
        private TextMeshProUGUI hastenedText = default;

        [SerializeField]
        private TextMeshProUGUI delayedText = default;

        [SerializeField]
        private TextMeshProUGUI interruptedText = default;

        [SerializeField]
        private TextMeshProUGUI killedText = default;

        [SerializeField]
        private GameObject criticalText = default;

        [SerializeField]
        private GameObject breakText = default;

        [Header("Audio")]

        [SerializeField]
        private AudioClip audioHastenedAnimation = default;

        [SerializeField]
        private AudioClip audioDelayedAnimation = default;

        [SerializeField]
        private AudioClip audioInterruptedAnimation = default;

        /// <summary>
        /// One clip is picked at random when an enemy portrait is set. With an empty array nothing
        /// plays.
        /// </summary>
        [SerializeField]
        private AudioClip[] audioEnemySetInTimeline = default;

        [Header("Mouse")]

        [SerializeField]
        private NavigableButton mouseHoverButton = default;

        /// <summary>
        /// Optional. It is null-checked everywhere and is shown only while a hovered player unit is
        /// executing.
        /// </summary>
        [SerializeField]
        private NavigableButton mouseCancelPowerButton = default;

        [Header("Stagger")]

        [SerializeField]
        private GameObject staggerRoot = default;

        [SerializeField]
        private TextMeshProUGUI staggerText = default;

        // ----------
        // Private Members
        // ----------

        private CombatTimelineController controller = default;
        /// <summary>
        /// Lazily created clone used to preview a time shift. This portrait owns it and destroys it
        /// in OnDestroy.
        /// </summary>
        private CombatTimelinePortrait timeShiftPreviewCopy = default;
        /// <summary>
        /// The looping slide of the clone. It is replaced on each PlayTimeShiftAnimation and killed
        /// when the preview stops.
        /// </summary>
        private Sequence timeShiftSequence = default;
        /// <summary>
        /// Parent for the clone. When it is null, the clone is parented next to this portrait.
        /// </summary>
        private Transform nonCollatedParent = default;
        /// <summary>
        /// Holds the running flash loop so that a new preview request can stop the old one first.
        /// </summary>
        private Coroutine staggerPreviewCoroutine = default;
        /// <summary>
        /// The stagger value to flash, computed as current stagger plus the preview delta.
        /// </summary>
        private int previewStaggerAmount = 0;
        /// <summary>
        /// Captured in Init before any preview turns the text red, so UpdateStagger can restore the
        /// original colour.
        /// </summary>
        private Color startingStaggerTextColour = default;

        private bool isHiddenViaAnimation = false;

        // ----------
        // Properties
        // ----------

        public CombatUnit CombatUnit { get; private set; }
        public UnitPower UnitPower { get; private set; }
        public PortraitState CurrentPortraitState { get; private set; }
        public CombatPowerExecution PowerExecution { get; private set; }
        public bool IsPreview { get; private set; }
        public bool IsCollated { get; private set; }

        /// <summary>
        /// Set by the removal, interrupt and kill animations and cleared by
        /// StopAllAnimationsAndResetState.
        /// </summary>
        public bool IsHiddenViaAnimation
        {
            get
            {
                return isHiddenViaAnimation;
            }
            set
            {
                isHiddenViaAnimation = value;

                // A hidden portrait drops its hover highlight at once, so no highlight stays on an
                // invisible entry.
                if ( isHiddenViaAnimation &&
                     mouseHoverButton != null )
                {
                    mouseHoverButton.Highlight( false );
                }
            }
        }

        /// <summary>
        /// These two flags mirror the critical and break labels, because ShowCriticalHitLabel and
        /// ShowBreakLabel set each flag and its label together.
        /// </summary>
        public bool IsCritical { get; private set; }
        public bool IsBreak { get; private set; }
        /// <summary>
        /// The last target passed to PlayTimeShiftAnimation. It is not updated when the target
        /// equals the current Position.
        /// </summary>
        public Vector3 TimeShiftPreviewPosition { get; private set; }

        // ----------
        // Unity Methods
        // ----------

        protected override void Init()
        {
            // Passing zero as the second argument hides every overlay at once, so a fresh portrait
            // starts with no highlight, label or stagger showing.
            previewAnimationRoot.SetVisible( false, 0 );
            normalHighlightAnimationRoot.SetVisible( false, 0 );
            targetedHighlightAnimationRoot.SetVisible( false, 0 );
            setInTimelineAnimationRoot.SetVisible(false, 0 );
            hastenedText.enabled = false;
            delayedText.enabled = false;
            interruptedText.enabled = false;
            killedText.enabled = false;
            criticalText.SetActive( false );
            breakText.SetActive( false );
            staggerRoot.SetActive( false );

            // Must run before any stagger preview has recoloured the text, otherwise the red
            // colour would become the stored default.
            startingStaggerTextColour = staggerText.color;

            // Handlers are added here. Init is expected to run only once per portrait, or the
            // handlers would be added again.
            mouseHoverButton.OnHighlighted += MouseHoverButton_OnHighlighted;
            mouseHoverButton.OnSelected += MouseHoverButton_OnSelected;

            // The cancel button is optional. It starts hidden until a qualifying hover shows it.
            if (mouseCancelPowerButton != null)
            {
                mouseCancelPowerButton.SetVisible( false );
                mouseCancelPowerButton.OnSelected += MouseCancelPowerButton_OnSelected;
            }

            // The base Init runs last, after this portrait's own widgets are prepared.
            base.Init();
        }

        /// <summary>
        /// The clone lives under a different parent, so it would outlive this portrait unless it is
        /// destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if ( timeShiftPreviewCopy != null )
            {
                Destroy( timeShiftPreviewCopy.gameObject );
            }
        }

        // ----------
        // Public Methods
        // ----------

        public void SetController( CombatTimelineController controller )
        {
            // The setters only store their value and refresh nothing. UpdateView must run
            // afterwards for changes such as the round or collation to reach the arrow and round
            // display.
            if ( !isInitialized )
            {
                Init();
            }

            this.controller = controller;
        }

        public void SetNonCollatedParent( Transform parent )
        {
            if ( !isInitialized )
            {
                Init();
            }

            nonCollatedParent = parent;
        }

        public void SetCombatTime( CombatTime combatTime )
        {
            if ( !isInitialized )
            {
                Init();
            }

            this.combatTime = combatTime;
        }

        public void SetIsCollated( bool isCollated )
        {
            if ( !isInitialized )
            {
                Init();
            }

            IsCollated = isCollated;
        }

        public void ShowCriticalHitLabel( bool doShow )
        {
            IsCritical = doShow;
            criticalText.SetActive( doShow );
        }

        public void ShowBreakLabel( bool doShow )
        {
            IsBreak = doShow;
            breakText.SetActive( doShow );
        }

        /// <summary>
        /// Forwards to the clone if one exists. Before the first time-shift preview this does
        /// nothing.
        /// </summary>
        public void ShowBreakLabelOnTimeShiftCopy( bool doShow )
        {
            if ( timeShiftPreviewCopy != null )
            {
                timeShiftPreviewCopy.ShowBreakLabel( doShow );
            }
        }

        /// <summary>
        /// Shows the live stagger value in its original colour. Called on every UpdateView and at
        /// the end of each stagger preview.
        /// </summary>
        public void UpdateStagger()
        {
            if ( !isInitialized )
            {
                Init();
            }

            // For example, an executing unit whose power has a TimeDamageDefense of 100 or more
            // counts as at max stagger, and its stagger display is hidden.
            bool isPowerAtMaxStagger = CombatUnit != null && CombatUnit.State == CombatUnit.UnitState.Executing && CombatUnit.CurrentPowerExecution != null && CombatUnit.CurrentPowerExecution.power.Power.TimeDamageDefense >= 100;

            // Only enemy units show stagger, and only when the power they are executing does not
            // have full stagger defence.
            staggerRoot.SetActive( CombatUnit != null && CombatUnit.IsEnemyUnit && !isPowerAtMaxStagger );

            if ( CombatUnit != null )
            {
                staggerText.text = Tools.GetPooledStringFromInt( CombatUnit.CurrentStagger );
                staggerText.color = startingStaggerTextColour;
            }
        }

        /// <summary>
        /// The red half of the preview flash. It writes the stored preview amount without changing
        /// the unit.
        /// </summary>
        public void UpdateStaggerForPreview()
        {
            if ( !isInitialized )
            {
                Init();
            }

            if ( CombatUnit != null )
            {
                staggerText.text = Tools.GetPooledStringFromInt( previewStaggerAmount );
                staggerText.color = Color.red;
            }
        }

        /// <summary>
        /// Starts or stops a flash between the live and previewed stagger. Requires CombatUnit to
        /// be set, because the preview amount is read from it.
        /// </summary>
        public void ShowStaggerPreview( bool doShow, int previewDelta )
        {
            if ( !isInitialized )
            {
                Init();
            }

            // For example, a current stagger of 40 and a previewDelta of 15 make the preview flash
            // 55 in red, alternating with 40 every 0.3 seconds.
            previewStaggerAmount = CombatUnit.CurrentStagger + previewDelta;

            // Any earlier flash is stopped first, so two loops never write the text at the same
            // time.
            if ( staggerPreviewCoroutine != null )
            {
                StopCoroutine( staggerPreviewCoroutine );
            }

            // Unity cannot start a coroutine on an inactive object, so an inactive portrait, or a
            // request to hide the preview, simply shows the live value.
            if ( doShow &&
                 isActiveAndEnabled )
            {
                staggerPreviewCoroutine = StartCoroutine( DoStaggerPreview() );
            }
            else
            {
                UpdateStagger();
            }
        }


        public void SetMouseButtonEnabled( bool isEnabled )
        {
            if ( !isInitialized )
            {
                Init();
            }

            mouseHoverButton.SetEnabled( isEnabled );
        }

        /// <summary>
        /// Re-applies the stored unit, power, execution and preview flag, for example after the
        /// round or collation has changed.
        /// </summary>
        public void UpdateView()
        {
            if ( !isInitialized )
            {
                Init();
            }

            UpdateView( CombatUnit, UnitPower, PowerExecution, IsPreview );
        }

        /// <summary>
        /// Stores the given data and redraws the portrait. The optional arguments default to null
        /// and false, which yields the Pending state.
        /// </summary>
        public void UpdateView( CombatUnit combatUnit, UnitPower power = default, CombatPowerExecution powerExecution = default, bool isPreview = false )
        {
            if ( !isInitialized )
            {
                Init();
            }

            CombatUnit = combatUnit;
            UnitPower = power;
            PowerExecution = powerExecution;
            IsPreview = isPreview;

            // With no unit, the data is cleared and the time is reset to round -1. Visuals and
            // CurrentPortraitState are left unchanged.
            if ( combatUnit == null )
            {
                combatTime = new CombatTime( -1, 0 );
                return;
            }

            // The sub-views read the properties that were just assigned, so those assignments must
            // come first.
            UpdatePortrait();
            UpdateComboPortraits();
            UpdatePowerCategory();
            UpdateTargetIcon();
            UpdateSetInTimelineArrow();
            UpdatePreviewVisuals();
            UpdateStagger();

            if ( combatUnit == null )
            {
                CurrentPortraitState = PortraitState.Disabled;
            }
            else if ( power != default && isPreview )
            {
                CurrentPortraitState = PortraitState.ExecutingPreview;
            }
            else if ( power != default && powerExecution != default )
            {
                CurrentPortraitState = PortraitState.Executing;
            }
            else
            {
                CurrentPortraitState = PortraitState.Pending;
            }
        }

        /// <summary>
        /// These highlight methods only show their overlay panel. StopAllAnimationsAndResetState
        /// hides them again.
        /// </summary>
        public void PlayTimelinePreviewAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }
            
            previewAnimationRoot.SetVisible( true );
        }

        public void PlaySetInTimelineAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }
            
            setInTimelineAnimationRoot.SetVisible( true );

            // The sound plays only for enemy units and only when an audio controller is available.
            // Random.Range with int bounds excludes the upper bound, so three clips give index 0,
            // 1 or 2.
            if ( CombatUnit != null &&
                 CombatUnit.IsEnemyUnit &&
                 AudioController != null &&
                 audioEnemySetInTimeline.Length > 0 )
            {
                AudioClip clip = audioEnemySetInTimeline[Random.Range( 0, audioEnemySetInTimeline.Length )];
                AudioController.Play( clip, 0.15f, false, AudioController.MixerGroup.CombatActions );
            }
        }

        public void PlayNormalHighlightAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }

            normalHighlightAnimationRoot.SetVisible( true );
        }

        public void PlayTargetedHighlightAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }
            
            targetedHighlightAnimationRoot.SetVisible( true );
        }

        public void PlayEnemyHighlightAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }
            
            targetedHighlightAnimationRoot.SetVisible( true );
        }

        /// <summary>
        /// Fades the portrait out and shrinks it to half size over 0.3 seconds, then marks it
        /// hidden.
        /// </summary>
        public void PlayRemoveFromTimelineAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }

            // Earlier fades and moves are killed first, so they cannot fight the new tweens.
            animationCanvasGroup.DOKill();
            animationRoot.DOKill();

            animationCanvasGroup.DOFade( 0f, 0.3f ).SetEase( Ease.OutQuad );
            animationRoot.DOScale( Vector3.one * 0.5f, 0.3f ).SetEase( Ease.OutQuad );

            IsHiddenViaAnimation = true;
        }

        public void PlayHastenedTimelineAnimation()
        {
            PlayTextAnimation( hastenedText, audioHastenedAnimation );
        }

        /// <summary>
        /// The shake runs on its own root. Killing it first stops a second delay from stacking
        /// shakes.
        /// </summary>
        public void PlayDelayedTimelineAnimation()
        {
            animationShakeRoot.DOKill();
            animationShakeRoot.DOShakeAnchorPos( 0.4f, 25f, 40 );

            PlayTextAnimation( delayedText, audioDelayedAnimation );
        }

        /// <summary>
        /// PlayTextAnimation runs first, which also performs the lazy Init before the tweens below.
        /// </summary>
        public void PlayInterruptedTimelineAnimation()
        {
            PlayTextAnimation( interruptedText, audioInterruptedAnimation );

            animationCanvasGroup.DOKill();
            animationRoot.DOKill();

            animationCanvasGroup.DOFade( 0, 0.5f ).SetEase( Ease.OutQuad );
            // The portrait is tilted 15 degrees at once and then dropped 5 world units. InBack
            // makes it rise slightly before it falls.
            animationRoot.localRotation = Quaternion.Euler( 0, 0, -15 );
            animationRoot.DOMoveY( animationCanvasGroup.transform.position.y - 5, 0.5f ).SetEase( Ease.InBack );

            IsHiddenViaAnimation = true;
        }

        /// <summary>
        /// Turns the portrait red and sends it spinning down and sideways while it fades. The
        /// killed label stays visible longer than the portrait.
        /// </summary>
        public void PlayKilledAnimation()
        {
            if ( !isInitialized )
            {
                Init();
            }

            animationCanvasGroup.DOKill();
            animationRoot.DOKill();
            killedText.DOKill();

            killedText.enabled = true;
            killedText.color = Color.red;
            portraitImage.color = Color.red;

            animationCanvasGroup.DOFade( 0, 0.5f ).SetEase( Ease.InQuart );
            // A 180 degree turn in 0.1 seconds, repeated 5 times incrementally, gives 900 degrees
            // over the same 0.5 seconds as the fade.
            animationRoot.DOLocalRotate( new Vector3( 0f, 0f, 180f ), 0.1f ).SetLoops( 5, LoopType.Incremental );
            animationRoot.DOMoveY( animationCanvasGroup.transform.position.y - 10, 0.5f ).SetEase( Ease.InBack );

            // The sideways drift has a size from 1 to 3 and a random sign. For example, 2.4
            // becomes -2.4 about half the time.
            float offset = Random.Range( 1f, 3f );
            offset = Random.Range( 0f, 1f ) > 0.5f ? offset : -offset;
            animationRoot.DOMoveX( animationCanvasGroup.transform.position.x + offset, 0.5f ).SetEase( Ease.Linear );

            // The label fades only after a 1.3 second delay, so it remains readable after the
            // portrait itself has gone.
            killedText.DOFade( 0, 0.5f ).SetEase( Ease.InQuart ).SetDelay( 1.3f );

            IsHiddenViaAnimation = true;
        }

        /// <summary>
        /// Shows a half-transparent clone of this portrait sliding from its current spot to the
        /// shifted position on a loop.
        /// </summary>
        public void PlayTimeShiftAnimation( Vector3 timeShiftPosition )
        {
            if ( !isInitialized )
            {
                Init();
            }

            // A shift to the current position is ignored, and any clone animation already running
            // is left as it is.
            if ( timeShiftPosition == Position )
            {
                return;
            }

            TimeShiftPreviewPosition = timeShiftPosition;

            if ( timeShiftPreviewCopy == null )
            {
                // The clone is made only once and then reused. It receives the same controller so
                // that its arrow and round display use the same rounds.
                timeShiftPreviewCopy = Instantiate( this, nonCollatedParent != null ? nonCollatedParent : Transform.parent );
                timeShiftPreviewCopy.SetController( controller );
            }

            // The clone is reset and refreshed from this portrait's current data, in preview mode,
            // before it is placed back at this portrait's position.
            timeShiftPreviewCopy.StopAllAnimationsAndResetState();
            timeShiftPreviewCopy.portraitCanvasGroup.alpha = 0.5f;
            timeShiftPreviewCopy.UpdateView( CombatUnit, UnitPower, PowerExecution, isPreview: true );
            timeShiftPreviewCopy.SetVisible( true, 0 );
            timeShiftPreviewCopy.SetTargetInstantly( Position );

            // The previous loop is killed without completing, so it does not snap the clone to its
            // old target.
            timeShiftSequence?.Kill( false );

            timeShiftSequence = DOTween.Sequence();
            // Each cycle is a 0.5 second slide followed by a 0.3 second pause. SetLoops(-1)
            // repeats it until the loop is killed.
            timeShiftSequence.Append( timeShiftPreviewCopy.Transform.DOMoveX( timeShiftPosition.x, 0.5f ).SetEase( timeShiftPreviewCopy.easeType ) );
            timeShiftSequence.AppendInterval( 0.3f );
            timeShiftSequence.SetLoops( -1 );
        }

        /// <summary>
        /// Returns every animated part to its rest state: white image, full alpha, unit scale, no
        /// rotation or offset, overlays hidden, labels reset and the time-shift clone hidden.
        /// </summary>
        public void StopAllAnimationsAndResetState()
        {
            if ( !isInitialized )
            {
                Init();
            }

            portraitImage.color = Color.white;
            animationCanvasGroup.DOKill();
            animationCanvasGroup.alpha = 1;
            animationRoot.DOKill();
            animationRoot.localScale = Vector3.one;
            animationRoot.localRotation = Quaternion.identity;
            animationRoot.anchoredPosition = Vector2.zero;
            animationShakeRoot.DOKill();

            previewAnimationRoot.SetVisible( false, 0 );
            normalHighlightAnimationRoot.SetVisible( false, 0 );
            targetedHighlightAnimationRoot.SetVisible( false, 0 );
            setInTimelineAnimationRoot.SetVisible( false, 0 );

            ResetTextAnimation( hastenedText );
            ResetTextAnimation( delayedText );
            ResetTextAnimation( interruptedText );
            ResetTextAnimation( killedText );

            // On the clone this call goes one level deeper, and it ends there as long as the clone
            // has no clone of its own.
            StopTimeShiftPreviewAnimationAndResetState();

            IsHiddenViaAnimation = false;
        }

        /// <summary>
        /// Does nothing if no clone exists yet. Otherwise it kills the loop and hides the clone
        /// without destroying it, so it can be reused.
        /// </summary>
        public void StopTimeShiftPreviewAnimationAndResetState()
        {
            if ( timeShiftPreviewCopy != null )
            {
                timeShiftSequence?.Kill( false );

                timeShiftPreviewCopy.StopAllAnimationsAndResetState();
                timeShiftPreviewCopy.SetVisible( false, 0 );
            }
        }

        // ----------
        // Private Methods
        // ----------

        private void UpdatePortrait()
        {
            if ( portraitImage == null ||
                 unitPortrait == null )
            {
                return;
            }

            if ( UnitPower != null &&
                 UnitPower.IsComboPower )
            {
                portraitImage.gameObject.SetActive( false );
            }
            else if ( CombatUnit != null )
            {
                unitPortrait.SetPortrait( CombatUnit.Unit );
                // An x scale of -1 mirrors the picture, so enemies face the opposite way to player
                // units. The same rule applies to the combo and target portraits.
                portraitImage.transform.localScale = CombatUnit.IsPlayerUnit ? Vector3.one : new Vector3( -1, 1, 1);
                portraitImage.gameObject.SetActive( true );

                portraitFrame.color = CombatUnit.IsPlayerUnit ? frameColourPlayer : frameColourEnemy;
            }
            else
            {
                portraitImage.gameObject.SetActive( false );
            }
        }

        /// <summary>
        /// Both combo units must resolve. If either is null, the combo display is hidden rather
        /// than shown half filled.
        /// </summary>
        private void UpdateComboPortraits()
        {
            if ( comboPortraitRoot == null ||
                 comboUnitPortrait1 == null ||
                 comboUnitPortrait2 == null )
            {
                return;
            }

            if ( CombatUnit != null &&
                 UnitPower != null &&
                 UnitPower.IsComboPower )
            {
                Unit unit1 = UnitPower.GetPrimaryComboUnit();
                Unit unit2 = UnitPower.GetSecondaryComboUnit();

                if ( unit1 != null &&
                     unit2 != null )
                {
                    comboUnitPortrait1.SetPortrait( unit1 );
                    comboUnitPortrait1.transform.localScale = CombatUnit.IsPlayerUnit ? Vector3.one : new Vector3( -1, 1, 1 );
                    comboUnitPortrait2.SetPortrait( unit2 );
                    comboUnitPortrait2.transform.localScale = CombatUnit.IsPlayerUnit ? Vector3.one : new Vector3( -1, 1, 1 );
                    comboPortraitRoot.SetActive( true );
                }
                else
                {
                    comboPortraitRoot.SetActive( false );
                }
            }
            else
            {
                comboPortraitRoot.SetActive( false );
            }
        }

        private void UpdatePowerCategory()
        {
            if ( powerCategoryImage == null )
            {
                return;
            }

            powerCategoryImageBG.gameObject.SetActive( false );
        }

        /// <summary>
        /// Shows the target of the power execution, with a frame coloured by the target's side. It
        /// is hidden when there is no execution or no target.
        /// </summary>
        private void UpdateTargetIcon()
        {
            if ( targetImageRoot == null ||
                 targetUnitPortrait == null )
            {
                return;
            }

            if ( PowerExecution != null )
            {
                if ( PowerExecution.target != null )
                {
                    targetUnitPortrait.SetPortrait( PowerExecution.target.Unit );
                    targetUnitPortrait.transform.localScale = PowerExecution.target.IsPlayerUnit ? Vector3.one : new Vector3( -1, 1, 1 );
                    targetFrame.color = PowerExecution.target.IsPlayerUnit ? frameColourPlayer : frameColourEnemy;
                    targetImageRoot.SetActive( true );
                }
                else
                {
                    targetImageRoot.SetActive( false );
                }
            }
            else
            {
                targetImageRoot.SetActive( false );
            }
        }

        /// <summary>
        /// The arrow marks portraits whose round matches the round the controller is showing.
        /// Collated portraits never show it.
        /// </summary>
        private void UpdateSetInTimelineArrow()
        {
            if ( setInTimelineArrow == null ||
                 controller == null )
            {
                return;
            }

            setInTimelineArrow.enabled = combatTime.Rounds == controller.CurrentDisplayedRound && !IsCollated;
        }

        /// <summary>
        /// For example, a preview portrait at round 2, while the current round is 1, shows the
        /// future-round marker with the text 3, because rounds are stored from zero and displayed
        /// from one.
        /// </summary>
        private void UpdatePreviewVisuals()
        {
            if ( futureRoundDisplay == null ||
                 futureRoundText == null)
            {
                return;
            }

            futureRoundDisplay.SetActive( IsPreview && combatTime.Rounds > controller.CurrentRound );
            futureRoundText.text = Tools.GetPooledStringFromInt( combatTime.Rounds + 1 );
        }

        /// <summary>
        /// Pops a label in and out. The text starts at five times its size, bounces down to double
        /// size in 0.5 seconds, shakes for 0.5 seconds, and fades from 1 to 1.5 seconds.
        /// </summary>
        private void PlayTextAnimation( TextMeshProUGUI text, AudioClip audio )
        {
            if ( !isInitialized )
            {
                Init();
            }

            // Earlier tweens on the label are killed, so a repeated hasten or delay restarts the
            // effect cleanly.
            text.DOKill();
            text.transform.DOKill();

            text.enabled = true;
            text.color = Color.white;
            text.transform.localScale = Vector3.one * 5;
            text.DOFade( 0, 0.5f ).SetEase( Ease.InQuart ).SetDelay( 1 );
            text.transform.DOScale( 2, 0.5f ).SetEase( Ease.OutBounce ).OnComplete( () =>
            {
                text.transform.DOShakePosition( 0.5f, 5f, 100 );
            } );

            // The clip is skipped if it is already playing, so several portraits animating
            // together do not stack the same sound.
            if ( !AudioController.IsAudioClipPlaying( audio ) )
            {
                AudioController.Play( audio, 1, false, AudioController.MixerGroup.UIDucking );
            }
        }

        /// <summary>
        /// Undoes PlayTextAnimation, including the scale and shake offset, and leaves the label
        /// disabled.
        /// </summary>
        private void ResetTextAnimation( TextMeshProUGUI text )
        {
            text.DOKill();
            text.color = Color.white;
            text.enabled = false;

            text.transform.DOKill();
            text.transform.localScale = Vector3.one;
            text.transform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Alternates between the preview and live stagger every 0.3 seconds. The loop never ends
        /// on its own, and only ShowStaggerPreview stops it.
        /// </summary>
        private IEnumerator DoStaggerPreview()
        {
            while ( true )
            {
                UpdateStaggerForPreview();
                yield return Tools.GetPooledWaitForSeconds( 0.3f );

                UpdateStagger();
                yield return Tools.GetPooledWaitForSeconds( 0.3f );
            }
        }

        #region Event Handlers

        /// <summary>
        /// Hover is reported to the controller. The cancel button appears only while the hovered
        /// unit is a player unit that is currently executing.
        /// </summary>
        private void MouseHoverButton_OnHighlighted( NavigableButton button, bool isHighlighted )
        {
            if ( controller != null )
            {
                controller.OnPortraitHighlightedByMouse( this, isHighlighted );
            }
            
            if ( mouseCancelPowerButton != null )
            {
                mouseCancelPowerButton.SetVisible( isHighlighted && CombatUnit != null && CombatUnit.IsPlayerUnit && CombatUnit.State == CombatUnit.UnitState.Executing );
            }
        }

        /// <summary>
        /// Clicking the portrait is reported to the controller along with this portrait.
        /// </summary>
        private void MouseHoverButton_OnSelected( NavigableButton button, bool isSelected )
        {
            if ( controller != null )
            {
                controller.OnPortraitSelectedByMouse( this, isSelected );
            }
        }

        /// <summary>
        /// Clicking the cancel button is passed to the controller, which decides whether the power
        /// is cancelled.
        /// </summary>
        private void MouseCancelPowerButton_OnSelected( NavigableButton button, bool isSelected )
        {
            if ( controller != null )
            {
                controller.OnPortraitCancelPowerSelectedByMouse( this, isSelected );
            }
        }

        #endregion
    }
}
