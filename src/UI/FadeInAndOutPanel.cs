/*
 * Swaps panel content behind a full blackout. Show fades a blackout CanvasGroup in, reveals the
 * content while covered, then fades the blackout away. Hide does the reverse and deactivates the
 * GameObject at the end. Each direction uses one DOTween sequence that is built on first use, kept
 * alive with SetAutoKill(false) and replayed with Restart. Starting one direction pauses the
 * other. While a transition runs, the content takes no raycasts and the blackout blocks them.
 * Subclasses can override the three virtual methods that raise the completion and midpoint events.
 */
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine;
using Ease = DG.Tweening.Ease;
using System;
using TweenSettingsExtensions = DG.Tweening.TweenSettingsExtensions;

namespace Peltetix.SRRW.UI
{

    public class FadeInAndOutPanel : GameMonoBehaviour
    {
        #region Inspector 
        [Header ( "Show Hide Transition" )] 
        [SerializeField] private CanvasGroup blackoutCanvasGroup;
        [SerializeField] private CanvasGroup contentCanvasGroup;
        /// <summary>
        /// These three durations are read when a sequence is first built, so changing them
        /// afterwards does not alter an existing sequence. With the defaults, each transition takes
        /// 0.5 + 0.2 + 0.5 = 1.2 seconds.
        /// </summary>
        public float       fadeIntoBlackoutTime   = 0.5f;
        public float       onBlackoutTime         = 0.2f;
        public float       fadeOutFromBlackoutTime  = 0.5f;

        [SerializeField] private bool startOnBlackout;

        [SerializeField] private Image blackoutImage;
        #endregion

        #region Events 
        public event Action OnShowAnimationComplete = delegate { };
        public event Action OnHideAnimationComplete = delegate { };
        public event Action OnHideAnimationMidPoint = delegate { };
        #endregion
        #region Properties 
        public bool IsShowing => isShowing;
        #endregion
        #region Internal Vars 

        protected  bool         isInitialized;
        private    Sequence     showSequence;
        private    Sequence     hideSequence;
        /// <summary>
        /// Starts false, so a hide request before any show is ignored by the equality check in
        /// SetVisible.
        /// </summary>
        private    bool         isShowing;
        #endregion
        #region Runtime 

        /// <summary>
        /// Content always starts transparent; startOnBlackout decides whether the blackout starts
        /// out covering it.
        /// </summary>
        protected virtual void Init () {
            blackoutCanvasGroup.alpha       = startOnBlackout ? 1 : 0;
            contentCanvasGroup.alpha        = 0;
            isInitialized                   = true;
        }
        #endregion
        #region Interface 
        public void SetVisible ( bool isVisible ) {
            
            if ( !isInitialized ) {
                Init ();
            }

            // Repeating the current state does nothing, so a transition in progress is not
            // restarted.
            if ( isVisible == isShowing ) {
                return;
            }


            // The object is activated first so the sequence's visible steps take effect; hide
            // deactivates it again at its end.
            gameObject.SetActive ( true );
            isShowing = isVisible;

            contentCanvasGroup.blocksRaycasts = false;
            
            if ( isVisible ) {
                
                
                // Pausing the hide sequence stops it from later deactivating the object or raising
                // its events over the new show.
                if ( hideSequence !=null ) {
                    hideSequence.Pause ();
                }

                // Build the sequence
                if ( showSequence == null ) {
                    showSequence = DOTween.Sequence ();
                    showSequence.SetAutoKill ( false );
                    
                    // Content is cleared at the start so it is revealed only while the blackout
                    // fully covers it. With the defaults it appears at 0.7 seconds.
                    showSequence.AppendCallback ( () => { contentCanvasGroup.alpha = 0; } );
                    showSequence.AppendCallback ( ()=> contentCanvasGroup.blocksRaycasts = false );
                    showSequence.AppendCallback ( ()=> blackoutCanvasGroup.blocksRaycasts = true );
                    showSequence.Append ( blackoutCanvasGroup.DOFade ( 1 , fadeIntoBlackoutTime ).SetEase ( Ease.InQuad ) );
                    showSequence.AppendInterval ( onBlackoutTime );
                    showSequence.AppendCallback ( ()=> contentCanvasGroup.alpha = 1 );
                    
                    showSequence.Append ( blackoutCanvasGroup.DOFade ( 0 , fadeOutFromBlackoutTime ).SetEase ( Ease.InQuad ) );
                    showSequence.AppendCallback ( ()=> blackoutCanvasGroup.blocksRaycasts = false );
                    showSequence.AppendCallback ( ()=> contentCanvasGroup.blocksRaycasts = true );

                    showSequence.AppendCallback ( ShowAnimationComplete );
                }
                else {
                    showSequence.Restart ();
                }

            } else {
                if ( showSequence != null ) {
                    showSequence.Pause ();
                }

                
                // Build the sequence
                if ( hideSequence == null ) {
                    hideSequence = DOTween.Sequence ();
                    hideSequence.SetAutoKill ( false );
                    
                    
                    hideSequence.AppendCallback ( ()=> contentCanvasGroup.blocksRaycasts = false );
                    hideSequence.AppendCallback ( ()=> blackoutCanvasGroup.blocksRaycasts = true );
                    hideSequence.Append ( blackoutCanvasGroup.DOFade ( 1 , fadeIntoBlackoutTime ).SetEase ( Ease.InQuad ) );
                    
                    hideSequence.AppendCallback ( () => contentCanvasGroup.alpha = 0 );
                    // The midpoint fires at the end of the fade-in, while the blackout covers
                    // everything and the content is already hidden. With the defaults this is at
                    // 0.5 seconds.
                    hideSequence.AppendCallback ( HideAnimationMidPoint );

                    

                    hideSequence.AppendInterval ( onBlackoutTime );

                    
                    
                    
                    hideSequence.Append ( blackoutCanvasGroup.DOFade ( 0 , fadeOutFromBlackoutTime ).SetEase ( Ease.InQuad ) );


                    // Runs after the blackout has faded out, so the panel disappears only once the
                    // transition has visibly finished.
                    hideSequence.AppendCallback ( () => gameObject.SetActive ( false ) );
                    
                    hideSequence.AppendCallback ( HideAnimationComplete );
                }
                else {
                    hideSequence.Restart ();
                }

            }
        }

        /// <summary>
        /// The blackout image is optional; with none assigned, the call does nothing.
        /// </summary>
        public void SetBlackoutImageColour ( Color color ) {
            if ( blackoutImage == null ) {
                return;
            }
            blackoutImage.color = color;
        }
        #endregion
        #region Overrides 

        protected virtual void ShowAnimationComplete () {
            OnShowAnimationComplete ();
        }

        protected virtual void HideAnimationMidPoint () {
            OnHideAnimationMidPoint ();
        }

        protected virtual void HideAnimationComplete () {
            OnHideAnimationComplete ();
        }
        #endregion

    }

}
