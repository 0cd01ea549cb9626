/*
 * Shows a slider that fills with elapsed time and, when full, calls the stored callback once and
 * deactivates itself.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

namespace Peltetix.SRRW.UI
{
    public class MapWaitActionController : GameMonoBehaviour
    {
        [SerializeField] private Slider timeSlider = null;

        private Action callback;
        public void Activate(Action callback)
        {
            this.callback = callback;
            timeSlider.value = 0f;
            gameObject.SetActive(true);
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // The value grows by elapsed seconds and is compared against 1, so the callback fires
            // about one second after Activate.
            timeSlider.value += Time.deltaTime;

            if (timeSlider.value >= 1f)
            {
                // The callback runs before Deactivate, and the inactive object stops updating, so
                // it fires once per Activate.
                callback();
                Deactivate();
            }
        }
    }
}
