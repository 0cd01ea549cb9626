/*
 * Plays two full-screen UI animations, a unit level-up and a recruitment reveal. Each runs as a
 * coroutine that resets the panel, waits for the unit's art to arrive through a loader callback,
 * then builds and runs one DOTween sequence. PrepareForAnimation puts every element back to a
 * hidden, off-screen or enlarged start state. The sequence then slides, fades and scales the
 * elements in, adds text cells from a reusable pool, and ends by collapsing scaleRoot and calling
 * AnimationComplete. AnimationComplete hides the panel, releases the portrait sprite and raises
 * OnAnimationComplete; this is also the path for a null unit and for StopLevelUpAnimation.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW.UI
{
    public class UnitLevelUpPanel : GameMonoBehaviour
    {
        /// <summary>
        /// Starts with an empty delegate so it can be invoked with no null check when nothing has
        /// subscribed.
        /// </summary>
        public event System.Action OnAnimationComplete = delegate () { };

        /// <summary>
        /// Set only by OnUnitAssetLoaded and never cleared, so it holds whichever asset finished
        /// loading last.
        /// </summary>
        public UnitAsset UnitAsset { get; private set; }
        public NavigableButton MouseBackButton { get { return mouseBackButton; } }

        /// <summary>
        /// PrepareForAnimation moves this to rootOffscreenLeft, and both sequences then slide its
        /// anchored position to zero.
        /// </summary>
        [SerializeField] private RectTransform motionRoot;
        /// <summary>
        /// Reset to scale one before each play and squashed to (0, 8) by the last tween, which is
        /// the exit effect.
        /// </summary>
        [SerializeField] private RectTransform scaleRoot;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private RectTransform topFrame;
        [SerializeField] private RectTransform bottomFrame;
        [SerializeField] private Image portraitImage;
        [SerializeField] private UnitPortrait unitPortrait;
        [SerializeField] private RectTransform levelUpTitle;
        [SerializeField] private TextMeshProUGUI levelText;
        [Header("Upgrades")]
        [SerializeField] private UnitLevelUpPanelUpgradeCell upgradeCellTemplate;
        [Header("Recruitment")]
        [SerializeField] private AnimatingPanel recruitmentNameLevelClassRoot;
        [SerializeField] private TextMeshProUGUI recruitedUnitName;
        [SerializeField] private TextMeshProUGUI recruitedUnitLevelText;
        [SerializeField] private TextMeshProUGUI recruitedUnitClassText;
        [SerializeField] private RectTransform recruitmentSubtext;
        [SerializeField] private UnitActorUI unitActorUI;
        [SerializeField] private Image recruitmentBackgroundImage;
        [Header("Fixed Positions")]
        [SerializeField] private RectTransform rootOffscreenLeft;
        [SerializeField] private RectTransform topFrameOffscreenLeft;
        [SerializeField] private RectTransform topFrameOffscreenRight;
        [SerializeField] private RectTransform bottomFrameOffscreenLeft;
        [SerializeField] private RectTransform bottomFrameOffscreenRight;
        [Header("Mouse")]
        [SerializeField] private NavigableButton mouseBackButton;
        [Header("Audio")]
        [SerializeField] private AudioClip screenAppearsAudio;
        [SerializeField] private AudioClip levelNumberChangesAudio;
        [SerializeField] private AudioClip recruitTextHitAudio;
        [SerializeField] private AudioClip screenDisappearsAudio;

        /// <summary>
        /// Every public entry point checks this, so Init runs once, lazily, before first use.
        /// </summary>
        private bool isInitialized = false;
        private Sequence levelUpSequence;
        private Sequence recruitmentSequence;
        /// <summary>
        /// Set just before UnitAssetLoader.Load and cleared in OnUnitAssetLoaded; the coroutines
        /// poll it every frame. When no class data is found it is never set, so the wait ends at
        /// once.
        /// </summary>
        private bool isWaitingForUnitAssetLoad = false;
        /// <summary>
        /// Set only by PlayRecruitment. OnUnitAssetLoaded reads it to decide whether to show the
        /// animated actor, then clears it.
        /// </summary>
        private bool showUnitActorAnimations = false;
        private List<UnitLevelUpPanelUpgradeCell> upgradeCells = new List<UnitLevelUpPanelUpgradeCell>();

        /// <summary>
        /// Hides the template so it never shows as a cell of its own.
        /// </summary>
        private void Init()
        {
            upgradeCellTemplate.Hide();

            isInitialized = true;
        }

        /// <summary>
        /// Shows the level counting up by one, then one cell per positive stat gain, visible trait,
        /// power and visible card, then exits. The coroutine yields until the sequence finishes.
        /// </summary>
        public IEnumerator PlayLevelUp(Unit unit, Unit.LevelUpgradeInfo levelUpgradeInfo)
        {
            if (!isInitialized)
                Init();

            // A null unit still goes through AnimationComplete, so anything waiting on
            // OnAnimationComplete is released.
            if (unit == null)
            {
                AnimationComplete();
                yield break;
            }

            PrepareForAnimation();

            int targetLevel = levelUpgradeInfo.level;
            // Example: for levelUpgradeInfo.level 5 the panel first shows 4, and the squash
            // tween's callback swaps it to 5.
            levelText.text = (targetLevel - 1).ToString();

            unitPortrait.SetLevelUpPortrait(unit);
            if (unit.UnitClassData != null)
            {
                isWaitingForUnitAssetLoad = true;
                UnitAssetLoader.Load(gameObject, unit.UnitClassData.sprite, OnUnitAssetLoaded,
                    UnitAssetLoader.SubAsset.Recruitment, UnitAssetLoader.SubAsset.Map);
            }
            // Polls once per frame because the loader's callback may arrive on a later frame.
            while (isWaitingForUnitAssetLoad)
                yield return null;

            levelUpSequence = DOTween.Sequence();

            levelUpSequence.AppendCallback(() => { AudioController.Play(screenAppearsAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            // Slide in 0.3 s, then both frames for 0.2 s together. The portrait fades in and then
            // tints to white. After a 0.3 s pause the title and level number shrink from scale 5
            // to 1.
            levelUpSequence.Append(motionRoot.DOAnchorPos(Vector2.zero, 0.3f).SetEase(Ease.InQuad));
            levelUpSequence.Append(topFrame.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.InQuad).OnStart(() => { topFrame.gameObject.SetActive(true); }));
            levelUpSequence.Join(bottomFrame.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.InQuad).OnStart(() => { bottomFrame.gameObject.SetActive(true); }));
            levelUpSequence.Append(portraitImage.DOFade(1f, 0.3f).OnStart(() => { portraitImage.gameObject.SetActive(true); }));
            levelUpSequence.Append(portraitImage.DOColor(Color.white, 0.3f));
            levelUpSequence.AppendInterval(0.3f);
            levelUpSequence.Append(levelUpTitle.DOScale(Vector3.one, 0.3f).SetEase(Ease.InQuad).OnStart(() => { levelUpTitle.gameObject.SetActive(true); }));
            // Join starts this with the title, and SetDelay makes the number begin 0.2 s later.
            levelUpSequence.Join(levelText.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.InQuad).SetDelay(0.2f).OnStart(() => { levelText.gameObject.SetActive(true); }));

            levelUpSequence.AppendInterval(0.5f);
            levelUpSequence.AppendCallback(() => { AudioController.Play(levelNumberChangesAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            levelUpSequence.AppendInterval(0.2f);
            // Squashes the number to a thin, tall sliver in 0.1 s and swaps the text while it is
            // unreadable. The next tween grows it back in 0.1 s, which gives a flip effect.
            levelUpSequence.Append(levelText.transform.DOScale(new Vector3(0.05f, 7f), 0.1f).SetEase(Ease.InQuad).OnComplete(() =>
            {
                levelText.text = targetLevel.ToString();
            }));
            levelUpSequence.Append(levelText.transform.DOScale(Vector3.one, 0.1f).SetEase(Ease.OutQuad));

            // Cells are started 0.2 s apart while each is given a show time of 0.4 s. If a cell is
            // still visible when the next is requested, GetPooledUpgradeCell creates another.
            float upgradeShowTime = 0.4f;
            float upgradeIntervalTime = 0.2f;

            // Only positive amounts add a cell. The int cast drops any fractional part, so 2.5
            // would show as 2.
            if (levelUpgradeInfo.shieldUpgrade > 0)
            {
                levelUpSequence.AppendCallback(() =>
                {
                    string text = string.Format(Game.GetUIString("unitLevelUpPanelShieldUpgrade"), (int)levelUpgradeInfo.shieldUpgrade);
                    GetPooledUpgradeCell().Show(text, upgradeShowTime);
                });
                levelUpSequence.AppendInterval(upgradeIntervalTime);
            }
            if (levelUpgradeInfo.armorUpgrade > 0)
            {
                levelUpSequence.AppendCallback(() =>
                {
                    string text = string.Format(Game.GetUIString("unitLevelUpPanelArmorUpgrade"), (int)levelUpgradeInfo.armorUpgrade);
                    GetPooledUpgradeCell().Show(text, upgradeShowTime);
                });
                levelUpSequence.AppendInterval(upgradeIntervalTime);
            }
            if (levelUpgradeInfo.healthUpgrade > 0)
            {
                levelUpSequence.AppendCallback(() =>
                {
                    string text = string.Format(Game.GetUIString("unitLevelUpPanelHealthUpgrade"), (int)levelUpgradeInfo.healthUpgrade);
                    GetPooledUpgradeCell().Show(text, upgradeShowTime);
                });
                levelUpSequence.AppendInterval(upgradeIntervalTime);
            }
            // Names are copied into locals while the sequence is built, so each callback captures
            // its own value. Hidden traits add neither a cell nor an interval.
            if (levelUpgradeInfo.traits != null && levelUpgradeInfo.traits.Count > 0)
            {
                int count = levelUpgradeInfo.traits.Count;
                for (int i = 0; i < count; ++i)
                {
                    if (levelUpgradeInfo.traits[i].TraitData.hidden) // Skip hidden traits.
                        continue;

                    string traitName = levelUpgradeInfo.traits[i].Name;
                    levelUpSequence.AppendCallback(() =>
                    {
                        string text = string.Format(Game.GetUIString("unitLevelUpPanelNewTraitUpgrade"), traitName);
                        GetPooledUpgradeCell().Show(text, upgradeShowTime);
                    });
                    levelUpSequence.AppendInterval(upgradeIntervalTime);
                }
            }
            if (levelUpgradeInfo.powers != null && levelUpgradeInfo.powers.Count > 0)
            {
                int count = levelUpgradeInfo.powers.Count;
                for (int i = 0; i < count; ++i)
                {
                    string newPowerName = levelUpgradeInfo.powers[i].Name;
                    levelUpSequence.AppendCallback(() =>
                    {
                        string text = string.Format(Game.GetUIString("unitLevelUpPanelNewPowerUpgrade"), newPowerName);
                        GetPooledUpgradeCell().Show(text, upgradeShowTime);
                    });
                    levelUpSequence.AppendInterval(upgradeIntervalTime);
                }
            }
            // Each visible card adds one cell plus a 0.2 s interval, so three visible cards
            // lengthen the sequence by 0.6 s.
            if (levelUpgradeInfo.camaraderieCards != null && levelUpgradeInfo.camaraderieCards.Count > 0)
            {
                int count = levelUpgradeInfo.camaraderieCards.Count;
                for (int i = 0; i < count; ++i)
                {
                    // Skip quirk and hidden cards.
                    if (levelUpgradeInfo.camaraderieCards[i].IsQuirk || levelUpgradeInfo.camaraderieCards[i].Hidden)
                        continue;

                    string cardName = levelUpgradeInfo.camaraderieCards[i].Name;
                    levelUpSequence.AppendCallback(() =>
                    {
                        string text = string.Format(Game.GetUIString("unitLevelUpPanelNewCampingCardUpgrade"), cardName);
                        GetPooledUpgradeCell().Show(text, upgradeShowTime);
                    });
                    levelUpSequence.AppendInterval(upgradeIntervalTime);
                }
            }

            // Holds the finished screen for 1.8 s, then plays the exit sound, waits 0.2 s and
            // collapses scaleRoot.
            levelUpSequence.AppendInterval(1.8f);
            levelUpSequence.AppendCallback(() => { AudioController.Play(screenDisappearsAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            levelUpSequence.AppendInterval(0.2f);
            levelUpSequence.Append(scaleRoot.DOScale(new Vector3(0f, 8f), 0.1f).SetEase(Ease.InQuad));
            // Completion runs as the sequence's last step. Killing the sequence skips it, which is
            // why StopLevelUpAnimation calls AnimationComplete itself.
            levelUpSequence.AppendCallback(AnimationComplete);
            
            yield return levelUpSequence.WaitForCompletion();
            
        }

        /// <summary>
        /// Kill without completion skips the remaining callbacks, including the appended
        /// AnimationComplete, so it is called directly here. Only levelUpSequence is killed.
        /// </summary>
        public void StopLevelUpAnimation()
        {
            if (!isInitialized)
                Init();

            levelUpSequence.Kill();
            AnimationComplete();
        }

        /// <summary>
        /// Same entry slide and exit collapse as the level-up. In between it shows the name,
        /// starting level and class, then the subtext. When a unit asset is present, the asset's
        /// recruited animation clips also play in order on unitActorUI.
        /// </summary>
        public IEnumerator PlayRecruitment(UnitData unit)
        {
            if (!isInitialized)
                Init();

            if (unit == null)
            {
                AnimationComplete();
                yield break;
            }

            PrepareForAnimation();

            unitPortrait.SetLevelUpPortrait(unit.id);

            var unitClassData = Game.GetUnitClassDataForUnit(unit.id);
            if (unitClassData != null)
            {
                isWaitingForUnitAssetLoad = true;
                // Makes OnUnitAssetLoaded show and start the actor, which the level-up path does
                // not.
                showUnitActorAnimations = true;

                UnitAssetLoader.Load(gameObject, unitClassData.sprite, OnUnitAssetLoaded,
                    UnitAssetLoader.SubAsset.Recruitment, UnitAssetLoader.SubAsset.Map);
            }
            while (isWaitingForUnitAssetLoad)
                yield return null;

            // Looked up again after loading. With no class data the class text is left empty.
            UnitClassData unitClass = Game.GetUnitClassDataForUnit(unit.id);
            // First and last name joined with one space.
            recruitedUnitName.text = string.Format("{0} {1}", unit.GetLocalizedFirstName(Game), unit.GetLocalizedLastName(Game));
            recruitedUnitLevelText.text = Tools.GetPooledStringFromInt(unit.initialLevel);
            recruitedUnitClassText.text = unitClass != null ? unitClass.GetLocalizedName(Game) : string.Empty;

            recruitmentSequence = DOTween.Sequence();

            recruitmentSequence.AppendCallback(() => { AudioController.Play(screenAppearsAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            recruitmentSequence.Append(motionRoot.DOAnchorPos(Vector2.zero, 0.3f).SetEase(Ease.InQuad));
            recruitmentSequence.Append(topFrame.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.InQuad).OnStart(() => { topFrame.gameObject.SetActive(true); }));
            recruitmentSequence.Join(bottomFrame.DOAnchorPos(Vector2.zero, 0.2f).SetEase(Ease.InQuad).OnStart(() => { bottomFrame.gameObject.SetActive(true); }));
            recruitmentSequence.Append(portraitImage.DOFade(1f, 0.3f).OnStart(() => { portraitImage.gameObject.SetActive(true); }));
            recruitmentSequence.Append(portraitImage.DOColor(Color.white, 0.3f));
            recruitmentSequence.AppendInterval(0.3f);
            recruitmentSequence.AppendCallback(() => { recruitmentNameLevelClassRoot.SetVisible(true); });
            // Waits for the name panel's own animate-in time plus 0.5 s before the subtext grows
            // in.
            recruitmentSequence.AppendInterval(recruitmentNameLevelClassRoot.DefaultAnimateInTime + 0.5f);
            recruitmentSequence.Append(recruitmentSubtext.DOScale(Vector3.one, 0.3f).SetEase(Ease.InQuad).OnStart(() => { recruitmentSubtext.gameObject.SetActive(true); }));

            recruitmentSequence.AppendCallback(() => { AudioController.Play(recruitTextHitAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            recruitmentSequence.AppendInterval(0.5f);

            // Reflects the last asset that finished loading, since UnitAsset is not reset between
            // plays.
            if (UnitAsset != null)
            {
                recruitmentSequence.AppendCallback(() => { AudioController.Play(UnitAsset.recruitedAnimationSequenceAudioClip, mixerType: AudioController.MixerGroup.UIDucking); });

                // Each clip's Duration is appended as an interval so the next clip starts as it
                // ends. For example, clips of 1.2 s and 0.8 s give 2 s before the end idle.
                int count = UnitAsset.recruitedAnimationSequence.Count;
                for (int i = 0; i < count; ++i)
                {
                    int counter = i; //This lets us capture and persist this value (if we didn't do this we would get the last index upon execution of the lambda function because they're stored by reference)
                    recruitmentSequence.AppendCallback(() =>
                    {
                        unitActorUI.PlayAnimation(UnitAsset.recruitedAnimationSequence[counter]);
                    });
                    // Duration is read when the sequence is built, not when the clip plays.
                    recruitmentSequence.AppendInterval(UnitAsset.recruitedAnimationSequence[counter].Duration);
                }

                recruitmentSequence.AppendCallback(() =>
                {
                    unitActorUI.PlayAnimation(UnitAsset.recruitedEndIdle);
                });
                recruitmentSequence.AppendInterval(0.5f); // Wait a half second before the scene moves.
            }

            recruitmentSequence.AppendCallback(() => { AudioController.Play(screenDisappearsAudio, mixerType: AudioController.MixerGroup.UIDucking); });
            recruitmentSequence.AppendInterval(0.2f);
            recruitmentSequence.Append(scaleRoot.DOScale(new Vector3(0f, 8f), 0.1f).SetEase(Ease.InQuad));
            recruitmentSequence.AppendCallback(AnimationComplete);

            yield return recruitmentSequence.WaitForCompletion();
        }

        /// <summary>
        /// Resets every animated element so each play looks the same, however the last one ended.
        /// Title, level number and subtext go to scale 5 so they can shrink in. Frames, portrait
        /// and text stay inactive until their tween's OnStart turns them on. It also hides every
        /// pooled cell. Only levelUpSequence is killed here.
        /// </summary>
        private void PrepareForAnimation()
        {
            gameObject.SetActive(true);

            levelUpSequence.Kill();

            scaleRoot.localScale = Vector3.one;
            levelUpTitle.localScale = Vector3.one * 5f;
            levelText.transform.localScale = Vector3.one * 5f;
            recruitmentSubtext.localScale = Vector3.one * 5f;
            // These set world positions, while the tweens animate the anchored position to zero.
            motionRoot.position = rootOffscreenLeft.position;
            topFrame.position = topFrameOffscreenLeft.position;
            bottomFrame.position = bottomFrameOffscreenRight.position;
            canvasGroup.alpha = 1f;
            // Color.clear is black with zero alpha. DOFade to 1 first shows a black silhouette,
            // and DOColor to white then reveals the sprite's own colors.
            portraitImage.color = Color.clear;
            topFrame.gameObject.SetActive(false);
            bottomFrame.gameObject.SetActive(false);
            portraitImage.gameObject.SetActive(false);
            levelUpTitle.gameObject.SetActive(false);
            levelText.gameObject.SetActive(false);

            // The zero duration hides the name panel at once instead of animating it out.
            recruitmentNameLevelClassRoot.SetVisible(false, 0f); // Don't animate out.
            recruitmentSubtext.gameObject.SetActive(false);
            unitActorUI.PauseCurrentAnimation();
            unitActorUI.SetVisible(false);
            // OnUnitAssetLoaded shows the background again once the new asset arrives.
            recruitmentBackgroundImage.gameObject.SetActive(false);

            int cellCount = upgradeCells.Count;
            for (int i = 0; i < cellCount; ++i)
                upgradeCells[i].Hide();
        }

        /// <summary>
        /// Returns the first cell that is not visible. Otherwise it clones the template under the
        /// same parent, hides the clone and adds it to the pool. The pool only grows to the largest
        /// number of cells visible at one time.
        /// </summary>
        private UnitLevelUpPanelUpgradeCell GetPooledUpgradeCell()
        {
            int count = upgradeCells.Count;
            for (int i = 0; i < count; ++i)
            {
                if (!upgradeCells[i].IsVisible)
                    return upgradeCells[i];
            }

            UnitLevelUpPanelUpgradeCell cell = Instantiate(upgradeCellTemplate, upgradeCellTemplate.transform.parent);
            cell.Hide();
            upgradeCells.Add(cell);
            return cell;
        }

        /// <summary>
        /// Deactivates the panel, unloads the portrait sprite and clears the reference, then raises
        /// the event last, so handlers see the panel already inactive.
        /// </summary>
        private void AnimationComplete()
        {
            gameObject.SetActive(false);
            Resources.UnloadAsset(portraitImage.sprite);
            portraitImage.sprite = null;
            OnAnimationComplete();
        }

        /// <summary>
        /// Callback given to UnitAssetLoader.Load by both coroutines. It stores the asset and shows
        /// its recruited background in either mode.
        /// </summary>
        private void OnUnitAssetLoaded(UnitAsset unitAsset)
        {
            UnitAsset = unitAsset;

            recruitmentBackgroundImage.sprite = UnitAsset.recruitedBackground;
            recruitmentBackgroundImage.gameObject.SetActive(true);

            // The actor appears only for recruitment with a start idle clip. Otherwise it stays
            // hidden as PrepareForAnimation left it.
            if (showUnitActorAnimations && UnitAsset.recruitedStartIdle != null)
            {
                unitActorUI.SetUnitAsset(UnitAsset);
                unitActorUI.SetVisible(true);
                unitActorUI.PlayAnimation(UnitAsset.recruitedStartIdle);
            }

            // Clearing the wait flag releases the coroutine's polling loop. The actor flag is
            // reset so that a later level-up load does not show the actor.
            isWaitingForUnitAssetLoad = false;
            showUnitActorAnimations = false;
        }
    }
}
