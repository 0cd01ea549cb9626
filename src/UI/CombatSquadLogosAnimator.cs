/*
 * Drives the combat phase banners. Each play method initializes on first use, hides every phase
 * root, activates this object, and stops its coroutines and DOTween tweens; it then shows one
 * phase root and starts that phase's sprite animation. When a configured animation finishes, it
 * calls back into AnimationComplete, which deactivates the whole object and raises
 * OnAnimationComplete. The skip methods reach that same end state at once without playing
 * anything. The execution phase has no animation of its own and replays the intro instead.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CombatSquadLogosAnimator : GameMonoBehaviour
    {
        #region Data

        [SerializeField] private Transform root = default;
        [SerializeField] private CanvasGroup canvasGroup = default;
        
        [Header("Intro Phase")]
        [SerializeField] private GameObject introPhaseRoot = default;
        [SerializeField] private CombatSquadLogosAnimation introPhaseAnimation = default;
        
        [Header("Player Phase")]
        [SerializeField] private GameObject playerPhaseRoot = default;
        [SerializeField] private ParticleSystem playerPhaseParticles = default;
        [SerializeField] private CombatSquadLogosAnimation playerPhaseAnimation = default;
        
        [Header("Enemy Phase")]
        [SerializeField] private GameObject enemyPhaseRoot = default;
        [SerializeField] private ParticleSystem enemyPhaseParticles = default;
        [SerializeField] private CombatSquadLogosAnimation enemyPhaseAnimation = default;

        [Header("Execution Phase")]
        [SerializeField] private GameObject executionPhaseRoot = default;

        /// <summary>
        /// Set by Init. Each play and skip entry point checks it first, so the wiring happens on
        /// first use rather than in a Unity lifecycle callback.
        /// </summary>
        private bool isInitialized;

        #endregion

        #region Events

        /// <summary>
        /// Starts as an empty delegate, so it can be invoked without a null check even when nothing
        /// has subscribed.
        /// </summary>
        public event Action OnAnimationComplete = () => { };

        #endregion

        #region Lifecycle

        /// <summary>
        /// Hides all phase roots and registers this animator with the three phase animations, so
        /// that each of their completions routes back to AnimationComplete.
        /// </summary>
        private void Init()
        {
            DisableAllPhaseRoots();
            
            introPhaseAnimation.Configure(this);
            playerPhaseAnimation.Configure(this);
            enemyPhaseAnimation.Configure(this);

            isInitialized = true;
        }

        #endregion

        #region Public

        public void PlayIntroPhaseAnimation(float startDelay = 0f, float endDelay = 0f)
        {
            if (!isInitialized) { Init(); }
            PrepareForAnimation();

            introPhaseRoot.SetActive(true);
            introPhaseAnimation.Play(startDelay, endDelay);
        }

        public void PlayPlayerPhaseAnimation(float startDelay = 0f, float endDelay = 0f)
        {
            if (!isInitialized) { Init(); }
            PrepareForAnimation();
            
            playerPhaseRoot.SetActive(true);
            playerPhaseAnimation.Play(startDelay, endDelay);
        }

        /// <summary>
        /// Shows the player root and then immediately deactivates this object, so
        /// OnAnimationComplete fires synchronously inside this call and nothing is played.
        /// </summary>
        public void SkipPlayerPhaseAnimation()
        {
            if (!isInitialized) { Init(); }
            PrepareForAnimation();
            
            playerPhaseRoot.SetActive(true);
            gameObject.SetActive(false);
            OnAnimationComplete();
        }
        
        public void PlayEnemyPhaseAnimation(float startDelay = 0f, float endDelay = 0f)
        {
            if (!isInitialized) { Init(); }
            PrepareForAnimation();
            
            enemyPhaseRoot.SetActive(true);
            enemyPhaseAnimation.Play(startDelay, endDelay);
        }
        
        public void SkipEnemyPhaseAnimation()
        {
            if (!isInitialized) { Init(); }
            PrepareForAnimation();
            
            enemyPhaseRoot.SetActive(true);
            gameObject.SetActive(false);
            OnAnimationComplete();
        }

        /// <summary>
        /// Uses the intro root and animation. executionPhaseRoot is hidden by PrepareForAnimation
        /// and is not shown by this path.
        /// </summary>
        public void PlayExecutionPhaseAnimation(float startDelay = 0f, float endDelay = 0f)
        {
            PlayIntroPhaseAnimation(startDelay, endDelay);   
        }
        
        /// <summary>
        /// Called by whichever phase animation finishes. The argument is not inspected, so every
        /// phase ends the same way: the object goes inactive and one event fires.
        /// </summary>
        public void AnimationComplete(CombatSquadLogosAnimation animation)
        {
            gameObject.SetActive(false);
            OnAnimationComplete();
        }
        
        #endregion

        #region Private

        /// <summary>
        /// Kills DOTween tweens that target the canvas group and the root transform, so a fade or
        /// move left over from an earlier phase does not keep running over the new one. A null
        /// field is skipped.
        /// </summary>
        private void StopAllTweens()
        {
            if (canvasGroup != null)
            {
                canvasGroup.DOKill();
            }

            if (root != null)
            {
                root.DOKill();
            }
        }

        private void DisableAllPhaseRoots()
        {
            introPhaseRoot.SetActive(false);
            playerPhaseRoot.SetActive(false);
            enemyPhaseRoot.SetActive(false);
            executionPhaseRoot.SetActive(false);
        }

        /// <summary>
        /// Resets to a clean slate for a single phase. It clears every phase root, reactivates this
        /// object after an earlier completion or skip deactivated it, and cancels any running
        /// coroutines and tweens.
        /// </summary>
        private void PrepareForAnimation()
        {
            DisableAllPhaseRoots();
            
            gameObject.SetActive(true);

            StopAllCoroutines();
            StopAllTweens();
        }

        #endregion
    }
}
