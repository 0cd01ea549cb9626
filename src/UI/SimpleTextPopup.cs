/*
 * Shows a text popup that fades and scales in, with an optional blackout behind it, an optional
 * border flash and an optional automatic fade-out. Configure stores the flags that later
 * UpdateView calls read. UpdateView stops any running coroutine and tween, then either fades out
 * or activates the object and applies the text, blackout and border. The fades run as coroutines
 * that wait on DOTween tweens and need both root and canvasGroup; without them, showing and hiding
 * only toggle the GameObject.
 */
using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class SimpleTextPopup : GameMonoBehaviour
    {
        [Header("Timings")]
        [SerializeField]
        private float autoFadeOutStartTime = 2f;
        [SerializeField]
        private float borderFlashDuration = 1f;
        [SerializeField]
        private float oneBorderFlashTime = 0.1f;

        [SerializeField]
        private RectTransform root;
        [SerializeField]
        private TextMeshProUGUI text;
        [SerializeField]
        private Image blackoutBG;
        [SerializeField]
        private Image border;

        [SerializeField]
        private CanvasGroup canvasGroup;

        [SerializeField]
        private AudioClip openAudio;

        private bool isInitialized;
        private bool useBlackout;
        private bool autoFadeOut;
        private bool flashBorderOnOpen;

        private Color borderStartingColour;

        private Vector3 rootStartingScale;

        public string Text
        {
            get
            {
                return this.text.text;
            }
        }

        public bool IsVisible
        {
            get
            {
                return this.gameObject.activeSelf;
            }
        }

        public bool IsFadedIn
        {
            get
            {
                if (this.root != null && this.canvasGroup != null)
                {
                    // Exact comparisons mean a popup caught mid-fade counts as not faded in, so
                    // the next show replays the intro.
                    return this.IsVisible && this.root.localScale == this.rootStartingScale && this.canvasGroup.alpha == 1f;
                }
                else
                {
                    return this.IsVisible;
                }
            }
        }

        private void Init()
        {
            if (this.text != null)
            {
                this.text.text = string.Empty;
            }

            if (this.border != null)
            {
                this.borderStartingColour = this.border.color;
            }

            if (this.root != null)
            {
                // Cached once, so the scale at the first UpdateView is the resting scale for all
                // later fades.
                this.rootStartingScale = this.root.transform.localScale;
            }

            this.isInitialized = true;
        }

        private void OnDisable()
        {
            this.StopAllCoroutines();
            this.StopAllTweens();
            // Marks the object itself inactive when a parent's deactivation disables it, so
            // IsVisible reports false afterwards.
            this.gameObject.SetActive(false);
        }

        /// <summary>
        /// Configures the controller for future times its views get updated.
        /// </summary>
        /// <param name="useBlackout">Control if the view should have a blackout placed behind it.</param>
        /// <param name="autoFadeOut">If true, the view will fade away by itself after a time.</param>
        /// <param name="flashBorderOnOpen">If true, the border (when present) will be flashed on open.</param>
        public void Configure(bool useBlackout = false, bool autoFadeOut = false, bool flashBorderOnOpen = false)
        {
            this.useBlackout = useBlackout;
            this.autoFadeOut = autoFadeOut;
            this.flashBorderOnOpen = flashBorderOnOpen;
        }

        /// <summary>
        /// Changes the view to fit new data, if passed.
        /// </summary>
        /// <param name="doShow">Enable or disable the view.</param>
        /// <param name="text">The text to display, if enabling. If the view is enabling, nothing is passed and the popup
        /// already had <see cref="Text"/> text, we will use that.</param>
        public void UpdateView(bool doShow, string text = null)
        {
            if (!this.isInitialized) this.Init();

            // Stopping first keeps an earlier auto fade-out timer or fade from acting on the new
            // state.
            this.StopAllCoroutines();
            this.StopAllTweens();

            if (!doShow)
            {
                this.FadeOut();
                return;
            }

            this.FadeIn();

            //Update text
            this.UpdateText(text);

            //Update blackout
            this.UpdateBlackOut();

            //Update border flash
            this.UpdateBorderFlash();
        }

        public void UpdatePosition(Vector3 position)
        {
            if (this.root == null)
            {
                return;
            }

            this.root.position = position;
        }

        private void UpdateText(string text)
        {
            // A null text keeps the previous message, while an empty string clears it.
            if (text == null)
            {
                return;
            }

            this.text.text = text;
        }

        private void UpdateBlackOut()
        {
            if(this.blackoutBG == null)
            {
                return;
            }

            this.blackoutBG.enabled = this.useBlackout;
        }

        private void UpdateBorderFlash()
        {
            if (this.border == null)
            {
                return;
            }

            // Restored before any new flash so a flash cut short by StopAllTweens does not leave
            // the border at its flash colour.
            this.border.color = this.borderStartingColour;

            if (this.flashBorderOnOpen)
            {
                // Example: the defaults 1 / 0.1 give 10 yoyo loops, five trips to white and back.
                // The cast truncates, so 1 / 0.3 gives 3, and an odd count ends white, which
                // OnBorderFlashComplete resets.
                int loops = (int)(this.borderFlashDuration / this.oneBorderFlashTime);
                this.border.DOColor(Color.white, this.oneBorderFlashTime).SetLoops(loops, LoopType.Yoyo).OnComplete(this.OnBorderFlashComplete);
            }
        }

        private void FadeIn(float time = 0.2f)
        {
            // Activated before the coroutine starts, since Unity cannot start coroutines on an
            // inactive object.
            this.gameObject.SetActive(true);

            if (this.canvasGroup != null && this.root != null)
            {
                this.StartCoroutine(this.DoFadeIn(time));
            }
        }

        private void FadeOut(float time = 0.2f)
        {
            // When the object is inactive in the hierarchy no coroutine can run, so it is simply
            // deactivated.
            if (this.canvasGroup != null && this.root != null && this.gameObject.activeInHierarchy)
            {
                this.StartCoroutine(this.DoFadeOut(time));
            }
            else
            {
                this.gameObject.SetActive(false);
            }
        }

        private IEnumerator DoFadeIn(float time)
        {
            //Play audio
            if (this.AudioController != null)
            {
                // The open sound plays on every show, including re-shows that skip the fade.
                this.AudioController.Play(this.openAudio, 1f, false, Peltetix.SRRW.UI.AudioController.MixerGroup.UI);
            }

            if (!this.IsFadedIn)
            {
                //Prepare animation
                this.canvasGroup.alpha = 0f;
                // The fade-in starts transparent at 1.2 times the resting scale and shrinks to it;
                // the wait tracks only the alpha tween, which has the same duration as the scale
                // tween.
                this.root.localScale = this.rootStartingScale * 1.2f;

                //Make animation
                this.root.DOScale(this.rootStartingScale, time);
                Tween t = this.canvasGroup.DOFade(1f, time);

                //Wait for animation to finish
                yield return t.WaitForCompletion();
            }

            // After the delay this calls FadeOut, which starts the fade-out as a new coroutine
            // from inside this one.
            if (this.autoFadeOut)
            {
                //Yield auto timer
                yield return Tools.GetPooledWaitForSeconds(this.autoFadeOutStartTime);

                //Fade popup away
                this.FadeOut();
            }

            yield break;
        }

        private IEnumerator DoFadeOut(float time)
        {
            // Snaps to fully shown first, so a fade-out always starts from full alpha and resting
            // scale even if a fade-in was interrupted.
            this.canvasGroup.alpha = 1f;
            this.root.localScale = this.rootStartingScale;

            //Make animation
            this.root.DOScale(this.rootStartingScale * 0.8f, time);
            // Shrinks to 0.8 times the resting scale while fading; the object is deactivated only
            // after the alpha tween completes, which also runs OnDisable.
            Tween t = this.canvasGroup.DOFade(0f, time);

            //Wait for animation to finish
            yield return t.WaitForCompletion();

            //De-activate
            this.gameObject.SetActive(false);

            yield break;
        }

        private void OnBorderFlashComplete()
        {
            // Returns the border to the colour cached by Init once the flash loops finish.
            this.border.color = this.borderStartingColour;
        }

        private void StopAllTweens()
        {
            if (this.canvasGroup != null)
            {
                this.canvasGroup.DOKill();
            }

            if (this.border != null)
            {
                this.border.DOKill();
            }
        }
    }
}
