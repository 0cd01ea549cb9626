/*
 * Fades a CanvasGroup in or out with a configurable ease and sets the GameObject's active state to
 * match. Awake, or the first SetVisible, sets the starting alpha and active state from
 * startFadedIn. SetVisible kills any running fade, calls a begin hook, and either completes at
 * once or tweens alpha. Completion snaps alpha, restores raycast blocking, sets the active state
 * and raises the matching event.
 */
using DG.Tweening;
using UnityEngine;
using Ease = DG.Tweening.Ease;
using System;
using TweenSettingsExtensions = DG.Tweening.TweenSettingsExtensions;

namespace Peltetix.SRRW.UI
{

    public class FadePanel : GameMonoBehaviour
    {
        #region Inspector 
        [Header ( "Show Hide Transition" )] 
        [SerializeField] private CanvasGroup     canvasGroup;
        [SerializeField] private Ease ease = Ease.Linear;
        [SerializeField] private bool startFadedIn;
        #endregion

        #region Events 
        public event Action OnShowAnimationComplete = delegate { };
        public event Action OnHideAnimationComplete = delegate { };
        #endregion
        #region Properties 

        /// <summary>
        /// True during a fade in either direction, since any alpha above 0 on an active object
        /// counts.
        /// </summary>
        public bool IsShowing => canvasGroup.alpha > 0 && gameObject.activeInHierarchy;

        #endregion

        protected  bool         isInitialized;
        
        private void Awake () {
            if ( !isInitialized ) {
                Init ();
            }
        }

        #region Runtime 

        /// <summary>
        /// Also deactivates the object when it starts faded out. Awake runs only once the object is
        /// first active, which is why SetVisible also calls Init.
        /// </summary>
        protected virtual void Init () {
            canvasGroup.alpha               = startFadedIn ? 1 : 0;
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

            if ( doShow ) {
                OnShowBegin ();
            } else {
                OnHideBegin ();
            }


            // Showing a fully shown panel, hiding an inactive one, or passing zero or negative
            // time all finish without a tween. The completion event is still raised.
            if ( doShow && canvasGroup.alpha == 1f && gameObject.activeSelf) {
                OnShowHideTweenComplete ( doShow );
                return;
            }

            if ( !doShow && !gameObject.activeSelf ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }


            if ( time <= 0 ) {
                OnShowHideTweenComplete ( doShow );
                return;
            }
            
            // Activation must come before the fade, or a show on a hidden panel would animate
            // nothing visible.
            gameObject.SetActive(true);

            // Block input during animation
            canvasGroup.blocksRaycasts      = false;

            
            // Build tween
            canvasGroup.DOFade ( doShow ? 1f : 0 , time )
                .SetEase ( ease )
                .OnComplete ( () => OnShowHideTweenComplete ( doShow ) );
        }
        #endregion
        #region Overrides 
        protected virtual void OnShowBegin () { }

        protected virtual void OnHideBegin () { }
        #endregion
        #region Internal Functions 
        /// <summary>
        /// Alpha is snapped to exactly 0 or 1 so the shortcut checks in SetVisible see a clean end
        /// state.
        /// </summary>
        private void OnShowHideTweenComplete ( bool visible ) {
            
            canvasGroup.alpha               = visible ? 1 : 0;
            canvasGroup.blocksRaycasts      = true;
            
            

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
