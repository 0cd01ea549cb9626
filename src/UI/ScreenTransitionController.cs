/*
 * Plays full-screen scene transitions as coroutine pairs: an In coroutine covers the screen and
 * its Out coroutine uncovers it, using a colour fade, a loading screen, top and bottom closing
 * panels, a shader cutoff over a screenshot, or a glass shatter. Apart from the hideOnly paths,
 * each first runs CheckTransitionIn or CheckTransitionOut as a nested coroutine and reads its last
 * value, so overlapping requests share one counter and only the first In and the Out that returns
 * the count to zero animate. Most call ResetAll first, and EndTransition clears the busy flag.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class ScreenTransitionController : MonoBehaviour
    {
        [Header("Animating Panel Transitions")]
        [SerializeField]
        private AnimatingPanel fadeInAndOut;

        [SerializeField]
        private Image fadeInAndOutImage;

        [SerializeField]
        private AnimatingPanel loadingScreen;

        [SerializeField]
        private TextMeshProUGUI loadingScreenText;

        [SerializeField]
        private AnimatingPanel closeFromTopAndBottomTop;

        [SerializeField]
        private AnimatingPanel closeFromTopAndBottomBottom;

        [Header("Screen Capture Transitions")]
        [SerializeField]
        private RawImage screenImage;

        [SerializeField]
        private Material mapToCombatInMaterial;

        [SerializeField]
        private Material mapToCampingInMaterial;

        [SerializeField]
        private Material mapToSquadSelectInMaterial;

        [SerializeField]
        private Material mapToHierarchyInMaterial;

        [SerializeField]
        private GlassShatterTransitionController glassShatterTransitionController;

        [Header("Screenshot Reference Camera")]
        [SerializeField]
        private Camera screenshotReferenceCamera;

        /// <summary>
        /// Screenshot or caller texture shown by the glass crack; TransitionFromMapToCombatOut
        /// destroys it, so this controller owns it even when a caller passed it in.
        /// </summary>
        private Texture2D glassShatterTexture;

        /// <summary>
        /// Number of In requests not yet matched by an Out; every In adds one whether it plays or
        /// is skipped, CheckTransitionOut floors it at zero and CancelMapToHierarchyTransition
        /// resets it.
        /// </summary>
        private int transitionCount;
        /// <summary>
        /// Set when a check lets a transition play and cleared by EndTransition; waiting checks
        /// poll it every frame.
        /// </summary>
        private bool transitionInProgress;

        public bool TransitionInProgress => transitionInProgress;

        public IEnumerator FadeToColourIn(float time, Color color)
        {
            // Yielded as a nested coroutine, the check runs to its end before the next line; its
            // last value, read through Current, is true only for the request allowed to animate.
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            fadeInAndOutImage.color = color;
            fadeInAndOut.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator FadeToColourOut(float time, Color color, bool hideOnly = false)
        {
            // hideOnly shows the panel instantly without touching the counter or the busy flag,
            // does nothing while any In request is unmatched, and leaves the screen covered rather
            // than uncovering it.
            if (hideOnly)
            {
                if (transitionCount > 0) yield break;

                ResetAll();

                fadeInAndOutImage.color = color;
                fadeInAndOut.SetVisible(true, 0);

                yield return null;
            }
            else
            {
                var check = CheckTransitionOut();
                yield return check;

                if (check.Current == false) yield break;

                ResetAll();

                fadeInAndOutImage.color = color;
                fadeInAndOut.SetVisible(true, 0);

                // One frame passes between the instant show and the timed hide, so the two
                // visibility changes fall in separate frames.
                yield return null;

                fadeInAndOut.SetVisible(false, time);

                yield return Tools.GetPooledWaitForSeconds(time);

                yield return EndTransition();
            }
        }

        public IEnumerator FadeToLoadingScreenIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            // Same counter rules as FadeToColourIn, with the loading panel in place of the tinted
            // image.
            loadingScreen.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator FadeToLoadingScreenOut(float time, bool hideOnly = false)
        {
            if (hideOnly)
            {
                // Same hideOnly rule as FadeToColourOut: skipped while an In request is unmatched,
                // otherwise the loading panel is shown at once and left up.
                if (transitionCount > 0) yield break;

                ResetAll();

                loadingScreen.SetVisible(true, 0);

                yield return null;
            }
            else
            {
                var check = CheckTransitionOut();
                yield return check;

                if (check.Current == false) yield break;

                ResetAll();

                loadingScreen.SetVisible(true, 0);

                yield return null;

                loadingScreen.SetVisible(false, time);

                yield return Tools.GetPooledWaitForSeconds(time);

                yield return EndTransition();
            }
        }

        public IEnumerator TransitionFromMapToCombatIn(float time, Texture2D texture = null)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            // Check if use provided texture
            if (texture == null)
            {
                // ReadPixels copies from the current render target, so the capture waits until the
                // frame has finished rendering.
                yield return new WaitForEndOfFrame();
                glassShatterTexture = GetScreenTexture();
            }
            else
            {
                glassShatterTexture = texture;
            }

            // Unlike the other covering transitions this one does not call ResetAll, so panels
            // left visible stay as they are while the crack plays.
            glassShatterTransitionController.PlayGlassCrackAnimation(glassShatterTexture);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToCombatOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            glassShatterTransitionController.PlayGlassFallAnimation();

            yield return Tools.GetPooledWaitForSeconds(time);

            glassShatterTransitionController.Stop();

            // The texture is destroyed after Stop, including one a caller passed to the In step,
            // so callers must not keep using it afterwards.
            if (glassShatterTexture != null) Destroy(glassShatterTexture);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromCombatToMapIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            // Both halves animate in over the same duration.
            closeFromTopAndBottomTop.SetVisible(true, time);
            closeFromTopAndBottomBottom.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();

        }

        /// <summary>
        /// Shows both closing panels at once, then hides them over time.
        /// </summary>
        public IEnumerator TransitionFromCombatToMapOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0f);
            closeFromTopAndBottomBottom.SetVisible(true, 0f);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToCutsceneIn(float time = 1f)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            yield return new WaitForEndOfFrame();

            screenImage.texture = GetScreenTexture();

            // The material is cloned so tweening _Cutoff changes only this copy and not the shared
            // asset; ResetAll later destroys it if its name contains MapTo.
            var material = Object.Instantiate(mapToCampingInMaterial);
            screenImage.material = material;
            screenImage.gameObject.SetActive(true);

            material.SetFloat("_Cutoff", 0f);

            // _Cutoff goes from 0 to 1 over time with an InQuad ease, changing slowly at first;
            // WaitForCompletion holds the coroutine until the tween ends.
            yield return material.DOFloat(1f, "_Cutoff", time).SetEase(Ease.InQuad).WaitForCompletion();

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToCutsceneOut(float time = 0.5f)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0f);
            closeFromTopAndBottomBottom.SetVisible(true, 0f);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromCutsceneToMapIn(float time = 1f)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            // Fades the tinted panel to black over time, the same effect as FadeToColourIn with
            // Color.black.
            fadeInAndOutImage.color = Color.black;
            fadeInAndOut.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromCutsceneToMapOut(float time = 0.5f)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0f);
            closeFromTopAndBottomBottom.SetVisible(true, 0f);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToCampingIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            yield return new WaitForEndOfFrame();

            screenImage.texture = GetScreenTexture();

            var material = Object.Instantiate(mapToCampingInMaterial);
            screenImage.material = material;
            screenImage.gameObject.SetActive(true);

            material.SetFloat("_Cutoff", 0f);

            yield return material.DOFloat(1f, "_Cutoff", time).SetEase(Ease.InQuad).WaitForCompletion();

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToCampingOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0f);
            closeFromTopAndBottomBottom.SetVisible(true, 0f);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromCampingToMapIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            fadeInAndOutImage.color = Color.black;
            // The fade runs for a fixed 3 seconds whatever time is passed in.
            fadeInAndOut.SetVisible(true, 3f);

            yield return Tools.GetPooledWaitForSeconds(3f);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromCampingToMapOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0f);
            closeFromTopAndBottomBottom.SetVisible(true, 0f);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToHierarchyIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            yield return new WaitForEndOfFrame();

            screenImage.texture = GetScreenTexture();

            var material = Object.Instantiate(mapToHierarchyInMaterial);
            screenImage.material = material;
            screenImage.gameObject.SetActive(true);

            material.SetFloat("_Cutoff", 0f);

            yield return material.DOFloat(1f, "_Cutoff", time).SetEase(Ease.InQuad).WaitForCompletion();

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToHierarchyOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0);
            closeFromTopAndBottomBottom.SetVisible(true, 0);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }


        /// <summary>
        /// Hides every transition element at once and zeroes the counter so the next In request is
        /// the first again; the busy flag is left as it is.
        /// </summary>
        public void CancelMapToHierarchyTransition()
        {
            ResetAll();

            transitionCount = 0;
        }

        public IEnumerator TransitionFromHierarchyToMapIn(float time)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            yield return new WaitForEndOfFrame();

            screenImage.texture = GetScreenTexture();

            var material = Object.Instantiate(mapToHierarchyInMaterial);
            screenImage.material = material;
            screenImage.gameObject.SetActive(true);

            material.SetFloat("_Cutoff", 0f);

            yield return material.DOFloat(1f, "_Cutoff", time).SetEase(Ease.InQuad).WaitForCompletion();

            yield return EndTransition();
        }

        public IEnumerator TransitionFromHierarchyToMapOut(float time)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0);
            closeFromTopAndBottomBottom.SetVisible(true, 0);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToSquadSelectIn(float time = 1f)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            yield return new WaitForEndOfFrame();

            screenImage.texture = GetScreenTexture();

            var material = Object.Instantiate(mapToSquadSelectInMaterial);
            screenImage.material = material;
            screenImage.gameObject.SetActive(true);

            material.SetFloat("_Cutoff", 0f);

            yield return material.DOFloat(1f, "_Cutoff", time).SetEase(Ease.InQuad).WaitForCompletion();

            yield return EndTransition();
        }

        public IEnumerator TransitionFromMapToSquadSelectOut(float time = 0.5f)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0);
            closeFromTopAndBottomBottom.SetVisible(true, 0);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromSquadSelectToMapIn(float time = 1f)
        {
            var check = CheckTransitionIn();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, time);
            closeFromTopAndBottomBottom.SetVisible(true, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }

        public IEnumerator TransitionFromSquadSelectToMapOut(float time = 0.5f)
        {
            var check = CheckTransitionOut();
            yield return check;

            if (check.Current == false) yield break;

            ResetAll();

            closeFromTopAndBottomTop.SetVisible(true, 0);
            closeFromTopAndBottomBottom.SetVisible(true, 0);

            yield return null;

            closeFromTopAndBottomTop.SetVisible(false, time);
            closeFromTopAndBottomBottom.SetVisible(false, time);

            yield return Tools.GetPooledWaitForSeconds(time);

            yield return EndTransition();
        }


        /// <summary>
        /// Allocates a new texture on each call that the caller must destroy; it must run after
        /// rendering, which the In coroutines ensure with WaitForEndOfFrame.
        /// </summary>
        public Texture2D GetScreenTexture()
        {
            if (screenshotReferenceCamera != null)
            {
                // With a reference camera only its viewport is read: on a 1920x1080 screen a rect
                // of (0.25, 0, 0.5, 1) gives a 960x1080 texture read from pixel x 480, y 0; the
                // int casts drop fractional pixels.
                var width = (int)(Screen.width * screenshotReferenceCamera.rect.width);
                var height = (int)(Screen.height * screenshotReferenceCamera.rect.height);

                var texture = new Texture2D(width, height, TextureFormat.ARGB32, false);

                Rect rect = new Rect(Screen.width * screenshotReferenceCamera.rect.x, Screen.height * screenshotReferenceCamera.rect.y, width, height);

                texture.ReadPixels(rect, 0, 0);

                // Apply uploads the read pixels so the texture can be drawn.
                texture.Apply();

                return texture;
            }
            else
            {
                // Without a reference camera the whole screen is captured.
                var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.ARGB32, false);

                Rect rect = new Rect(0, 0, Screen.width, Screen.height);

                texture.ReadPixels(rect, 0, 0);

                texture.Apply();

                return texture;
            }
        }

        /// <summary>
        /// Hides all four panels instantly and removes the screenshot display, so each transition
        /// starts from a blank overlay.
        /// </summary>
        private void ResetAll()
        {
            fadeInAndOut.SetVisible(false, 0);
            loadingScreen.SetVisible(false, 0);
            closeFromTopAndBottomTop.SetVisible(false, 0);
            closeFromTopAndBottomBottom.SetVisible(false, 0);

            // The material is checked only when a texture was present, and only a material whose
            // name contains MapTo is destroyed and cleared; any other is kept.
            if (screenImage.texture != null)
            {
                Destroy(screenImage.texture);
                screenImage.texture = null;

                if (screenImage.material != null && screenImage.material.name.Contains("MapTo"))
                {
                    Destroy(screenImage.material);
                    screenImage.material = null;
                }
            }
            screenImage.gameObject.SetActive(false);
        }

        /// <summary>
        /// Registers an In request: the one that brings the count to 1 takes the busy flag and
        /// yields true; later ones yield false each frame until the running transition ends, then
        /// finish with a last value of false, which also holds if the loop never runs, since
        /// Current then stays false.
        /// </summary>
        private IEnumerator<bool> CheckTransitionIn()
        {
            transitionCount += 1;

            if (transitionCount == 1)
            {
                transitionInProgress = true;

                yield return true;
            }
            else
            {
                while (transitionInProgress) yield return false;
            }
        }

        /// <summary>
        /// Registers an Out request: the one that reaches zero yields true and takes the busy flag;
        /// others wait until the count is zero and the busy flag clears, then finish false.
        /// Example: In, In, Out, Out gives counts 1, 2, 1, 0, so only the first In and the last Out
        /// animate.
        /// </summary>
        private IEnumerator<bool> CheckTransitionOut()
        {
            transitionCount = Mathf.Max(transitionCount - 1, 0);

            if (transitionCount == 0)
            {
                transitionInProgress = true;

                yield return true;
            }
            else
            {
                while (transitionCount > 0) yield return false;

                while (transitionInProgress) yield return false;
            }
        }

        /// <summary>
        /// Waits one frame before clearing the busy flag, so checks waiting on it resume no earlier
        /// than the frame after the animation time ends.
        /// </summary>
        private IEnumerator EndTransition()
        {
            yield return null;

            transitionInProgress = false;
        }

        /// <summary>
        /// Cycles the loading text through zero to three dots every half second, a two-second loop
        /// that never ends by itself and stops only when its coroutine is stopped.
        /// </summary>
        private IEnumerator LoopingLoadingScreenText()
        {
            while (true)
            {
                loadingScreenText.text = "Loading";
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                loadingScreenText.text = "Loading.";
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                loadingScreenText.text = "Loading..";
                yield return Tools.GetPooledWaitForSeconds(0.5f);
                loadingScreenText.text = "Loading...";
                yield return Tools.GetPooledWaitForSeconds(0.5f);
            }
        }
    }
}
