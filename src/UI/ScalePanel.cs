/*
 * Shows or hides a panel by scaling a root transform, then activates or deactivates the GameObject
 * when done. SetVisible records the target state, activates the object, kills running scale
 * tweens, and either snaps to the end or tweens. Completion resets scale to 1, sets the active
 * state and raises the matching event.
 */
using DG.Tweening;
using UnityEngine;
using System;


namespace Peltetix.SRRW.UI
{

    public class ScalePanel : GameMonoBehaviour
    {
        #region Inspector 
        [Header ( "Show Hide Transition" )]
        [SerializeField] private Transform scaleRoot;
        /// <summary>
        /// Unset vectors default to zero, so a show would grow from nothing and a hide would shrink
        /// to nothing.
        /// </summary>
        [SerializeField] private Vector3 transitionInFromScale;
        [SerializeField] private Vector3 transitionOutToScale;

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

        #region Runtime 
        protected virtual void Init () {
            isInitialized                   = true;
        }
        #endregion
        #region Interface 
        public void SetVisible ( bool visible , float time ) {

            if ( !isInitialized ) {
                Init ();
            }

            if ( visible ) {
                OnShowBegin ();
            } else {
                OnHideBegin ();
            }

            // Unlike the fade panels, there is no shortcut for an already shown or hidden panel;
            // each call replays the transition and raises its event.
            isShowing                       = visible;
            
            gameObject.SetActive ( true );
            
            
            // Build tween
            scaleRoot.DOKill ();
            // Zero or negative time skips the tween but still sets the active state and raises the
            // event.
            if ( time <= 0 ) {
                OnShowHideTweenComplete ( visible );
                return;
            }

            // Get the output scale value
            Vector3 endScale                     = visible ? Vector3.one : transitionOutToScale ;
            scaleRoot.localScale            = visible ? transitionInFromScale : Vector3.one;

            scaleRoot.DOScale ( endScale , time ).OnComplete ( () => OnShowHideTweenComplete ( visible ) );
        }
        #endregion
        #region Overrides 
        protected virtual void OnShowBegin () { }

        protected virtual void OnHideBegin () { }
        #endregion
        #region Internal Functions 
        private void OnShowHideTweenComplete ( bool visible ) {
            
            // Scale returns to 1 after a hide too, so the inactive panel is ready at its normal
            // size.
            scaleRoot.localScale            = Vector3.one;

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
