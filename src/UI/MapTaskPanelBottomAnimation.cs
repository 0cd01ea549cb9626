/*
 * Loops a small animation in which two pairs of dots glide from their start positions to left and
 * right end targets. Start records where the first dots sit, and every cycle hides all four dots
 * and puts them back at those positions. After startDelay the first pair is shown and tweened, the
 * second pair follows timeAfterFirstToStartSecondDot later, and the cycle then waits for the
 * second move plus endDelay. With the default values one cycle takes 1 + 0.3 + 0.3 + 0 = 1.6
 * seconds. The loop starts when the component is enabled and stops when it is disabled.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class MapTaskPanelBottomAnimation : MonoBehaviour
    {
        [SerializeField] private RectTransform leftDot1;
        [SerializeField] private RectTransform leftDot2;
        [SerializeField] private RectTransform leftEndTarget;
        [SerializeField] private RectTransform rightDot1;
        [SerializeField] private RectTransform rightDot2;
        [SerializeField] private RectTransform rightEndTarget;

        [SerializeField] private float startDelay = 1f;
        [SerializeField] private float firstDotMoveTime = 0.3f;
        [SerializeField] private float timeAfterFirstToStartSecondDot = 0.3f;
        [SerializeField] private float secondDotMoveTime = 0.3f;
        [SerializeField] private float endDelay;
        [SerializeField] private Ease moveEase = Ease.OutQuad;

        private Vector3 leftDotsStartingLocalPosition;
        private Vector3 rightDotsStartingLocalPosition;

        private void Start()
        {
            // Both dots on a side return to the position of that side's first dot, so the second
            // dot's own position in the scene is never used.
            leftDotsStartingLocalPosition = leftDot1.localPosition;
            rightDotsStartingLocalPosition = rightDot1.localPosition;
        }

        private void OnEnable()
        {
            StartCoroutine(DelayedStart());
        }

        private void OnDisable()
        {
            StopAllCoroutines();
        }

        private IEnumerator DelayedStart()
        {
            // On the first enable OnEnable runs before Start, so this short wait lets Start record
            // the starting positions before ResetPositions uses them.
            yield return Tools.GetPooledWaitForSeconds(0.1f);
            while (true)
            {
                ResetPositions();
                yield return Tools.GetPooledWaitForSeconds(startDelay);
                leftDot1.gameObject.SetActive(true);
                rightDot1.gameObject.SetActive(true);
                leftDot1.DOMove(leftEndTarget.position, firstDotMoveTime).SetEase(moveEase);
                rightDot1.DOMove(rightEndTarget.position, firstDotMoveTime).SetEase(moveEase);
                yield return Tools.GetPooledWaitForSeconds(timeAfterFirstToStartSecondDot);
                leftDot2.gameObject.SetActive(true);
                rightDot2.gameObject.SetActive(true);
                leftDot2.DOMove(leftEndTarget.position, secondDotMoveTime).SetEase(moveEase);
                rightDot2.DOMove(rightEndTarget.position, secondDotMoveTime).SetEase(moveEase);
                // The wait starts when the second pair begins moving, so the next reset comes
                // right after the second move finishes plus endDelay.
                yield return Tools.GetPooledWaitForSeconds(secondDotMoveTime + endDelay);
            }
        }

        private void ResetPositions()
        {
            leftDot1.gameObject.SetActive(false);
            leftDot2.gameObject.SetActive(false);
            rightDot1.gameObject.SetActive(false);
            rightDot2.gameObject.SetActive(false);

            leftDot1.localPosition = leftDotsStartingLocalPosition;
            leftDot2.localPosition = leftDotsStartingLocalPosition;
            rightDot1.localPosition = rightDotsStartingLocalPosition;
            rightDot2.localPosition = rightDotsStartingLocalPosition;
        }
    }
}
