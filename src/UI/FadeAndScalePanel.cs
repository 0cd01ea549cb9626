/*
 * Shows or hides a panel by fading a CanvasGroup while scaling a root transform. On show it
 * shrinks from an enlarged scale to 1; on hide it goes from 1 down to a smaller scale. SetVisible
 * kills running tweens and calls the OnShowBegin/OnHideBegin hooks. It then either finishes at
 * once or starts both tweens. The fade's completion runs OnShowHideTweenComplete, which snaps the
 * final alpha, scale and active state and raises the matching event. Subclasses extend Init and
 * the begin hooks.
 */
using DG.Tweening;
using UnityEngine;
using System;


namespace Peltetix.SRRW.UI
{

    public class FadeAndScalePanel : GameMonoBehaviour
    {
        #region Inspector 
        [Header ( "Show Hide Transition" )] 
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Transform scaleRoot;
        [SerializeField] private float transitionInFromScale = 1.2f;
        [SerializeField] private float transitionOutToScale = 0.7f;
        #endregion

        #region Events 
        public event Action OnShowAnimationComplete = delegate { };
        public event Action OnHideAnimationComplete = delegate { };
        #endregion
        #region Properties 
        public bool IsShowing => isShowing;
        #endregion

        protected bool isInitialized;

        private bool  isShowing;
        
        private GameObject  myGameObject;

        #region Runtime 
        protected virtual void Init () {

            myGameObject                    = gameObject;
            isInitialized                   = true;
        }
        #endregion
        #region Interface 
        public void SetVisible ( bool doShow , float time = 0.2f ) {

            if ( !isInitialized ) {
                Init ();
            }
            
            // Unity's overloaded null check here also catches a destroyed object.
            if ( myGameObject == null ) {
                return;
            }
            
            // Killing without completing means an interrupted tween never runs its completion
            // callback, so only the new transition reports completion.
            canvasGroup.DOKill ();
            scaleRoot.DOKill ();


            if ( doShow ) {
                OnShowBegin ();
            } else {
                OnHideBegin ();
            }
            
                
            // Showing an already fully shown panel, or hiding an inactive one, finishes at once.
            // The begin hooks and completion events still fire.
            if ( doShow && canvasGroup.alpha == 1f && myGameObject.activeSelf) {
                OnShowHideTweenComplete ( doShow );
                return;
            }

            if ( !doShow && !myGameObject.activeSelf ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }


            if ( time <= 0 ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }


            // Set before the tween so IsShowing reports the target state during the animation.
            isShowing                       = doShow;
            myGameObject.SetActive ( true );
            
            
            // Block input during animation
            canvasGroup.blocksRaycasts = false;
            
            
            // Get the output scale value
            Vector3 endScale                     = doShow ? Vector3.one : Vector3.one * transitionOutToScale ;
            // Example with the defaults: a show starts at scale 1.2 and shrinks to 1, and a hide
            // goes from 1 to 0.7. The fade starts from the current alpha.
            scaleRoot.localScale            = doShow ? Vector3.one * transitionInFromScale : Vector3.one;

            
            // Build tween
            canvasGroup.DOFade ( doShow ? 1f : 0 , time )
                .OnComplete ( () => OnShowHideTweenComplete ( doShow ) );
            scaleRoot.DOScale ( endScale , time );
        }
        #endregion
        #region Overrides 
        protected virtual void OnShowBegin () { }

        protected virtual void OnHideBegin () { }
        #endregion
        #region Internal Functions 
        /// <summary>
        /// Also restores raycast blocking and resets scale to 1, so the next transition starts from
        /// a known state even after an instant finish.
        /// </summary>
        private void OnShowHideTweenComplete ( bool visible ) {
            
            canvasGroup.alpha               = visible ? 1 : 0;
            canvasGroup.blocksRaycasts      = true;
            
            
            scaleRoot.localScale            = Vector3.one;

            myGameObject.SetActive ( visible );

            isShowing                       = visible;

            if ( visible ) {
                OnShowAnimationComplete ();
            } else {
                OnHideAnimationComplete ();
            }
        }
        #endregion
    }
}
