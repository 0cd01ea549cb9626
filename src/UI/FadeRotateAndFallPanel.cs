/*
 * Shows a panel by fading it in while it slides from an entry marker to its resting position and
 * turns from an entry angle. Hides it by fading out while sliding to an exit marker and turning to
 * an exit angle. Init records the resting world position and rotation. SetVisible kills running
 * tweens, picks start and end values based on whether the panel was already showing, and runs
 * three tweens of equal length. Only the fade's completion finishes the transition: it snaps
 * alpha, position, rotation and active state and raises the event.
 */
using DG.Tweening;
using UnityEngine;
using Ease = DG.Tweening.Ease;
using System;
using TweenSettingsExtensions = DG.Tweening.TweenSettingsExtensions;

namespace Peltetix.SRRW.UI
{

    public class FadeRotateAndFallPanel : GameMonoBehaviour
    {

        #region Inspector 
        [Header ( "Show Hide Transition" )] 
        [SerializeField] private CanvasGroup     canvasGroup;
        [SerializeField] private RectTransform   translationRoot;
        [SerializeField] private RectTransform   rotationRoot;
        [SerializeField] private Ease            fadeEase = Ease.Linear;
        [SerializeField] private Ease            translateEase = Ease.Linear;
        [SerializeField] private Ease            rotateEase = Ease.Linear;
        [SerializeField] private bool startFadedIn;

        /// <summary>
        /// Only the world position of these markers is read, at the start or end of a transition.
        /// </summary>
        [SerializeField] private RectTransform enterFromPosition;
        [SerializeField] private RectTransform exitToPosition;

        /// <summary>
        /// Degrees about Z. A show with enterFromRotation 15, for example, starts at 15 degrees and
        /// turns back to the resting angle.
        /// </summary>
        [SerializeField] private float enterFromRotation;
        [SerializeField] private float exitToRotation;
        #endregion

        #region Events 
        public event Action OnShowAnimationComplete = delegate { };
        public event Action OnHideAnimationComplete = delegate { };
        #endregion
        #region Properties 

        public bool IsShowing => canvasGroup.alpha > 0 && gameObject.activeInHierarchy;

        #endregion

        protected  bool         isInitialized;
        private Vector3 startingPosition;
        private Vector3 startingRotation;
        
        private void Awake () {
            if ( !isInitialized ) {
                Init ();
            }
        }


        #region Runtime 

        protected virtual void Init () {
            canvasGroup.alpha               = startFadedIn ? 1 : 0;
            // Resting values are captured once at Init, so later moves of the panel are not picked
            // up as its resting place.
            startingPosition    = translationRoot.position;
            startingRotation    = rotationRoot.rotation.eulerAngles;
            gameObject.SetActive ( startFadedIn );
            isInitialized                   = true;
        }
        #endregion
        #region Public Interface 
        public void SetVisible ( bool doShow , float time ) {

            if ( !isInitialized ) {
                Init ();
            }
            
            canvasGroup.DOKill ();
            translationRoot.DOKill ();
            rotationRoot.DOKill ();

            if ( doShow ) {
                OnShowBegin ();
            } else {
                OnHideBegin ();
            }

            // Fast-track for state already at end gameState
            if ( doShow && canvasGroup.alpha == 1f && gameObject.activeSelf) {
                OnShowHideTweenComplete ( doShow );
                return;
            }

            if ( !doShow && !gameObject.activeSelf ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }


            // A zero duration finishes without tweening.
            if ( time == 0 ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }


            // Read before activation, because IsShowing depends on the object being active in the
            // hierarchy.
            bool alreadyShowing = IsShowing;
            
            gameObject.SetActive(true);

            // Block input during animation
            canvasGroup.blocksRaycasts      = false;


            
            // Build tween
            canvasGroup.DOFade ( doShow ? 1f : 0 , time )
                .SetEase ( fadeEase )
                .OnComplete ( () => OnShowHideTweenComplete ( doShow ) );

            // Showing while already showing returns to rest, and hiding while showing slides to
            // the exit marker. Showing from hidden first jumps to the entry marker. A hide while
            // active but fully transparent keeps the resting position as its target.
            Vector3 translationEnd = startingPosition;
            if ( alreadyShowing && doShow ) {
                translationEnd = startingPosition;
            }
            else if ( alreadyShowing && !doShow ) {
                translationEnd = exitToPosition.position;
            }
            else if ( !alreadyShowing && doShow ) {
                translationRoot.position = enterFromPosition.position;
                translationEnd  = startingPosition;
            }

            translationRoot.DOMove ( translationEnd , time )
                .SetEase ( translateEase );

            Vector3 rotationEnd = startingRotation;
            if ( alreadyShowing && doShow ) {
                rotationEnd = startingRotation;
            }
            else if ( alreadyShowing && !doShow ) {
                // The exit rotation is a plain Z angle, not relative to the resting rotation.
                rotationEnd =  new Vector3 ( 0 , 0 , exitToRotation );
            }
            else if ( !alreadyShowing && doShow ) {
                rotationRoot.rotation = Quaternion.Euler ( 0, 0 , enterFromRotation);
                rotationEnd = startingRotation;
            }

            // RotateMode.Fast turns the shortest way, so a target more than 180 degrees away spins
            // in the other direction.
            rotationRoot.DOLocalRotate (rotationEnd, time, RotateMode.Fast)
                .SetEase ( rotateEase);
        }
        #endregion
        #region Overrides 
        protected virtual void OnShowBegin () { }

        protected virtual void OnHideBegin () { }
        #endregion
        #region Internal Functions 
        private void OnShowHideTweenComplete ( bool visible ) {
            
            // for a 2d canvas group set the alpha to a round number
            canvasGroup.alpha               = visible ? 1 : 0;
            canvasGroup.blocksRaycasts      = true;
            // A hidden panel is parked at the exit marker; the next show moves it to the entry
            // marker before tweening.
            translationRoot.position        = visible ? startingPosition : exitToPosition.position;
            // Rotation is reset to identity after both show and hide.
            rotationRoot.localRotation      = Quaternion.identity;

            gameObject.SetActive ( visible );


            if ( visible ) {
                OnShowAnimationComplete ();
            } else {
                OnHideAnimationComplete ();
            }
        }
        #endregion
    }

}
