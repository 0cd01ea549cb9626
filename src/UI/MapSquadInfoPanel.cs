/*
 * Shows a floating info panel for a map squad: the adversary or leader portrait, name, class, rank
 * and personality badges, plus engage and inspect buttons. Configure stores the squad, places the
 * panel, computes the squad's behaviour summary, previews its movement path on the map and then
 * calls Refresh. Refresh reads the input listener's scheme whenever a button is assigned, so
 * SetInputListener is expected to run first. Button visibility depends on the shared
 * hideAllButtons and isFreeLookMode flags and on the input scheme, and both Refresh and
 * OnInputSchemeChanged recompute it. Showing subscribes confirm and button handlers, and hiding
 * removes them.
 */
using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MapSquadInfoPanel : BaseAnimatingMapInfoPanel
    {
        [Header("Squad Info Panel")]
        [SerializeField] private RectTransform cachedRectTransform = null;
        [SerializeField] private TextMeshProUGUI adversaryNameText = null;
        [SerializeField] private TextMeshProUGUI adversaryClassText = null;
        [SerializeField] private TextMeshProUGUI adversaryRankNameText = null;
        [SerializeField] private GameObject squadPortraitRoot = null;
        [SerializeField] private AdversaryUnitPortrait squadPortrait = null;
        [SerializeField] private TextMeshProUGUI squadBehaviourText = null;
        [SerializeField] private TextMeshProUGUI squadBehaviourTime = null;
        [SerializeField] private GameObject squadBehaviourTimeRoot = null;
        [SerializeField] private ObjectPool adversaryBadgePool = null;

        [Header("Engage Squad")]
        [SerializeField] private NavigableButton engageSquadButton = null;
        [SerializeField] private Image engageSquadInputButton = null;
        [SerializeField] private GameObject engageSquadDescriptionRoot = null;
        [SerializeField] private TextMeshProUGUI engageSquadText = null;

        [Header("Inspect Squad")]
        [SerializeField] private NavigableButton inspectSquadButton = null;
        [SerializeField] private Image inspectSquadInputButton = null;

        [Header("Personality")]
        [SerializeField] private GameObject personalityRoot = null;
        [SerializeField] private ObjectPool personalityPool = null;

        /// <summary>
        /// Supplies the current input scheme and the button prompt sprites; the two action names
        /// select which sprite each prompt shows.
        /// </summary>
        private GameInputListener inputListener = null;
        private string executeAction = null;
        private string inspectSquadAction = null;

        /// <summary>
        /// When set, the panel is for looking only: confirm input is ignored, and the engage button
        /// and description stay hidden.
        /// </summary>
        private bool isFreeLookMode = false;

        /// <summary>
        /// Computed once in Configure and reused by each Refresh, so a Refresh on its own does not
        /// pick up changes in the squad's behaviour.
        /// </summary>
        private Squad.BehaviourSummary behaviourSummary;
        private bool hideAllButtons;

        public event Action OnShowSquadDetails = () => { };

        public Squad Squad { get; private set; }

        public void SetInputListener(GameInputListener inputListener, string executeAction, string inspectSquadAction)
        {
            // Unsubscribes from any previous listener first, so swapping listeners does not leave
            // the old one calling into this panel.
            if(this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged -= OnInputSchemeChanged;
            }

            this.inputListener = inputListener;
            this.executeAction = executeAction;
            this.inspectSquadAction = inspectSquadAction;

            if (this.inputListener != null)
            {
                this.inputListener.OnInputSchemeChanged += OnInputSchemeChanged;
                // Syncs prompt sprites and button visibility to the scheme active now, because the
                // event only fires on later changes.
                OnInputSchemeChanged(this.inputListener.CurrentInputScheme);
            }
        }

        public void Configure(Squad squad, Vector3 position, bool isFreeLookMode = false)
        {
            Squad = squad;
            this.isFreeLookMode = isFreeLookMode;

            cachedRectTransform.position = position;
            behaviourSummary = squad.CalculateCurrentBehaviourSummary();

            MapController.ShowSquadMovementPreview(squad, behaviourSummary.path);

            Refresh();
        }

        public void Refresh()
        {
            // Cells from the previous Refresh go back to the pool first, so repeated refreshes do
            // not stack duplicate personality badges.
            personalityPool.Clear<MapSquadInfoAdversaryPersonalityCell>();
            // The adversary layout needs both an adversary and its unit. Otherwise the panel falls
            // back to the leader portrait and the squad name.
            if(Squad.Adversary != null && Squad.AdversaryUnit != null)
            {
                squadPortrait.SetPortrait(Squad.Adversary, Squad);
                squadPortraitRoot.SetActive(Squad.Adversary != null);

                adversaryNameText.text = Squad.Adversary.FullName;
                adversaryClassText.text = Squad.AdversaryUnit.UnitClassName;
                adversaryClassText.gameObject.SetActive(true);
                adversaryRankNameText.text = Squad.AdversaryRank.Name;
                adversaryRankNameText.gameObject.SetActive(true);

                bool hasPersonality = false;
                // A cell is made only for badges tagged PERSONALITY, and none at all when the
                // adversary's rank hides them. The section root shows only if at least one cell
                // was made.
                if (!Squad.Adversary.Rank.HidePersonalityBadges)
                {
                    foreach (AdversaryBadgeData badge in Squad.Adversary.Badges)
                    {
                        if (badge.uiTagsHash.Contains(UITags.PERSONALITY))
                        {
                            personalityPool.Obtain<MapSquadInfoAdversaryPersonalityCell>().Configure(badge);
                            hasPersonality = true;
                        }
                    }
                }

                personalityRoot.SetActive(hasPersonality);
            }
            else
            {
                squadPortrait.SetPortrait(Squad.Leader);
                squadPortraitRoot.SetActive(Squad.Leader != null);

                adversaryNameText.text = Squad.Name;
                adversaryClassText.gameObject.SetActive(false);
                adversaryRankNameText.gameObject.SetActive(false);
                personalityRoot.SetActive(false);
            }

            // A name that is empty or only whitespace hides the text object; for example, a name
            // of two spaces trims to empty.
            adversaryNameText.gameObject.SetActive(!string.IsNullOrEmpty(adversaryNameText.text.Trim()));

            // Behaviour text and time are always hidden here; the null checks allow prefabs that
            // lack them.
            if (squadBehaviourText != null)
            {
                squadBehaviourText.gameObject.SetActive(false);
            }

            if (squadBehaviourTimeRoot != null)
            {
                squadBehaviourTimeRoot.SetActive(false);
            }

            if(engageSquadDescriptionRoot != null)
            {
                // The description shows only outside free look mode and when the behaviour summary
                // is neither AttackPlayer nor Patrolling.
                engageSquadDescriptionRoot.SetActive(!isFreeLookMode && behaviourSummary.type != Squad.BehaviourSummary.Type.AttackPlayer && behaviourSummary.type != Squad.BehaviourSummary.Type.Patrolling);
            }

            if (engageSquadButton != null)
            {
                // On-screen buttons are hidden under keyboard and mouse. Under any other scheme,
                // engage needs free look off and buttons not hidden, while inspect needs an
                // adversary.
                engageSquadButton.SetVisible(!hideAllButtons && !isFreeLookMode && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            if(engageSquadText != null)
            {
                engageSquadText.text = Squad.EngageLabel;
            }

            if (inspectSquadButton != null)
            {
                inspectSquadButton.SetVisible(!hideAllButtons && (Squad.Adversary != null) && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }
        }

        public void HideAllButtons(bool doHide)
        {
            hideAllButtons = doHide;
            // With a listener, the scheme handler recomputes both buttons and their prompts.
            // Without one, only the engage button is updated, and it skips the scheme check.
            if(inputListener != null)
            {
                OnInputSchemeChanged(inputListener.CurrentInputScheme);
            }
            else
            {
                if (engageSquadButton != null)
                {
                    engageSquadButton.SetVisible(!hideAllButtons && !isFreeLookMode);
                }
            }
        }

        protected override void ShowInternal(float time = -1f)
        {
            // These handlers are removed in HideInternal. Without that pairing, a hidden panel
            // would still engage on confirm, and repeated shows would engage more than once per
            // press.
            MapController.InputListener.OnConfirm += OnConfirm;

            if (engageSquadButton != null)
            {
                engageSquadButton.OnSelected += OnEngageSquadButtonSelected;
            }

            if (inspectSquadButton != null)
            {
                inspectSquadButton.OnSelected += OnInspectSquadButtonSelected;
            }

            // A negative time means no duration was given, so the default-duration overload is
            // used.
            if (time < 0.0f)
            {
                SetVisible(true);
            }
            else
            {
                SetVisible(true, time);
            }
        }

        protected override void HideInternal(float time = -1f)
        {
            MapController.InputListener.OnConfirm -= OnConfirm;

            if (engageSquadButton != null)
            {
                engageSquadButton.OnSelected -= OnEngageSquadButtonSelected;
            }

            if (inspectSquadButton != null)
            {
                inspectSquadButton.OnSelected -= OnInspectSquadButtonSelected;
            }

            if (time < 0.0f)
            {
                SetVisible(false);
            }
            else
            {
                SetVisible(false, time);
            }
        }

        private void OnEngageSquadButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                // The button is deselected at once so it acts as a single press, then it takes the
                // same path as confirm input.
                button.Select(false);
                OnConfirm();
            }
        }

        private void OnInspectSquadButtonSelected(NavigableButton button, bool isSelected)
        {
            if (isSelected)
            {
                button.Select(false);
                OnShowSquadDetails();
            }
        }

        private void OnConfirm()
        {
            // Confirm does nothing while the map controller is busy or the panel is in free look
            // mode.
            if (MapController.IsBusy || isFreeLookMode)
            {
                return;
            }

            Game.PlayerSquad.EngageSquad(Squad);
        }

        private void OnInputSchemeChanged(ControllerSupport.GameInputScheme inputScheme)
        {
            if (engageSquadInputButton != null)
            {
                engageSquadInputButton.sprite = inputListener.GetPlatformSpriteForInputAction(executeAction);
            }

            if (inspectSquadInputButton != null)
            {
                inspectSquadInputButton.sprite = inputListener.GetPlatformSpriteForInputAction(inspectSquadAction);
            }

            // Each prompt icon is hidden when the listener has no sprite for its action under the
            // current scheme.
            if (engageSquadInputButton != null)
            {
                engageSquadInputButton.gameObject.SetActive(engageSquadInputButton.sprite != null);
            }

            if (inspectSquadInputButton != null)
            {
                inspectSquadInputButton.gameObject.SetActive(inspectSquadInputButton.sprite != null);
            }

            if (engageSquadButton != null)
            {
                engageSquadButton.SetVisible(!hideAllButtons && !isFreeLookMode && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }

            if (inspectSquadButton != null)
            {
                // Squad is null-checked here because this handler can run from SetInputListener
                // before any Configure.
                inspectSquadButton.SetVisible(!hideAllButtons && (Squad?.Adversary != null) && inputListener.CurrentInputScheme != ControllerSupport.GameInputScheme.KeyboardMouse);
            }
        }
    }
}
