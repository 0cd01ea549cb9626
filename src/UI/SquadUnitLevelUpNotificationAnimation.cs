/*
 * Plays a looping "level up" hint in which up to three arrow images blink in sequence. Init builds
 * one DOTween sequence before calling the base Init. The sequence makes the arrows transparent,
 * fades them in one after another, fades them out in the same order, then pauses. It then restarts
 * forever. Any arrow left unassigned is skipped in every step, so the loop simply gets shorter.
 * With all three assigned, one loop lasts 0.1 + 3×0.2 + 0.1 + 3×0.2 + 0.8 = 2.2 seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// The sequence field is built once per Init call and is kept after it finishes, so the same
    /// timeline can be played again.
    /// </summary>
    public class SquadUnitLevelUpNotificationAnimation : AnimatingPanel
    {
        // Fields - Serialized
        #region Fields - Serialized
        [Header("Level Up Notification")]
        [SerializeField] private Image levelUpNotificationArrow1;
        [SerializeField] private Image levelUpNotificationArrow2;
        [SerializeField] private Image levelUpNotificationArrow3;
        #endregion

        // Fields
        #region Fields
        private Sequence levelUpNotificationSequence;
        #endregion

        // Init
        #region Init

        protected override void Init()
        {
            // Shared duration for all six fades. Changing it scales both the fade-in and fade-out
            // halves, e.g. 0.3 gives a 2.8-second loop with three arrows.
            float arrowRevealTime = 0.2f;
            this.levelUpNotificationSequence = DOTween.Sequence();
            // Without this, DOTween would destroy the sequence after it completes, and the stored
            // reference could no longer be replayed.
            this.levelUpNotificationSequence.SetAutoKill(false);
            // This zero-length callback runs at the start of every loop. It forces alpha back to 0
            // while keeping each image's RGB, so each cycle fades in from fully transparent
            // whatever state the previous one ended in.
            this.levelUpNotificationSequence.AppendCallback(() =>
            {
                if (this.levelUpNotificationArrow1 != null)
                {
                    this.levelUpNotificationArrow1.color = new Color(this.levelUpNotificationArrow1.color.r, this.levelUpNotificationArrow1.color.g, this.levelUpNotificationArrow1.color.b, 0.0f);
                }
                if (this.levelUpNotificationArrow2 != null)
                {
                    this.levelUpNotificationArrow2.color = new Color(this.levelUpNotificationArrow2.color.r, this.levelUpNotificationArrow2.color.g, this.levelUpNotificationArrow2.color.b, 0.0f);
                }
                if (this.levelUpNotificationArrow3 != null)
                {
                    this.levelUpNotificationArrow3.color = new Color(this.levelUpNotificationArrow3.color.r, this.levelUpNotificationArrow3.color.g, this.levelUpNotificationArrow3.color.b, 0.0f);
                }
            });
            // Short gap between the reset and the first fade-in.
            this.levelUpNotificationSequence.AppendInterval(0.1f);
            // Append chains the tweens one after another rather than in parallel, so arrow 2
            // starts fading only once arrow 1 is fully opaque.
            if (this.levelUpNotificationArrow1 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow1.DOFade(1.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            if (this.levelUpNotificationArrow2 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow2.DOFade(1.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            if (this.levelUpNotificationArrow3 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow3.DOFade(1.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            this.levelUpNotificationSequence.AppendInterval(0.1f);
            // Fade-out runs in the same order as fade-in, so arrow 1 disappears first.
            if (this.levelUpNotificationArrow1 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow1.DOFade(0.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            if (this.levelUpNotificationArrow2 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow2.DOFade(0.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            if (this.levelUpNotificationArrow3 != null)
            {
                this.levelUpNotificationSequence.Append(this.levelUpNotificationArrow3.DOFade(0.0f, arrowRevealTime).SetEase(Ease.Linear));
            }
            // Longest hold in the loop: all arrows stay hidden for 0.8 seconds before the next
            // cycle.
            this.levelUpNotificationSequence.AppendInterval(0.8f);
            // -1 means loop forever, and Restart jumps back to the start, so the reset callback
            // runs again on each loop.
            this.levelUpNotificationSequence.SetLoops(-1, LoopType.Restart);
            // Runs after the sequence exists, so anything the base Init triggers already has a
            // complete timeline.
            base.Init();
        }

        #endregion
    }
}
