using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Peltetix.SRRW.UI
{
    public class DebugAnimatingPanel : MonoBehaviour
    {
        public AnimatingPanel panel;
        public NavigableButton button;

        List<AnimatingPanel> panels = new List<AnimatingPanel>();

        private void Start()
        {

        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.S))
            {
                panel.SetVisible(true);
            }

            if (Input.GetKeyDown(KeyCode.H))
            {
                panel.SetVisible(false);
            }

            if (Input.GetKeyDown(KeyCode.Q))
            {
                panel.SetPosition(new Vector3(500f, 200f), 2f, true, Ease.OutQuad);
            }

            if (Input.GetKeyDown(KeyCode.W))
            {
                panel.SetPosition(new Vector3(0f, 0f), 2f, true, Ease.OutQuad);
            }

            if (Input.GetKeyDown(KeyCode.I))
            {
                StartCoroutine(DoAnimate(true));
            }

            if (Input.GetKeyDown(KeyCode.O))
            {
                StartCoroutine(DoAnimate(false));
            }

            if (Input.GetKeyDown(KeyCode.T))
            {
                StartCoroutine(DoThing());
            }

            if (Input.GetKeyDown(KeyCode.D))
            {
                button.SetEnabled(!button.IsEnabled);
            }
        }

        /// <summary>
        /// Changes the visibility of each listed panel in turn, waiting 0.3 seconds between them so
        /// the panels animate one after another.
        /// </summary>
        private IEnumerator DoAnimate(bool animateIn)
        {
            for (int i = 0, imax = panels.Count; i < imax; i++)
            {
                panels[i].SetVisible(animateIn);
                yield return Tools.GetPooledWaitForSeconds(0.3f);
            }
        }

        private IEnumerator DoThing()
        {
            Vector3 pos = new Vector3(300f, 300f);
            // Hides the panel with the default call and then with zero duration, then sets the
            // same position directly and through SetPosition with zero duration.
            panel.SetVisible(false);
            panel.SetVisible(false, 0f);
            panel.transform.localPosition = pos;
            panel.SetPosition(pos, 0f, true, Ease.OutQuad);

            yield return null;
        }

        
    }
}
