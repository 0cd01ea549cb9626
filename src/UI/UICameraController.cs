/*
 * Extends the world camera with a fast-forward switch that only enables or disables its VHS effect
 * renderer component.
 */
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class UICameraController : WorldCameraController
    {
        [Header("UI Camera")]
                
        [SerializeField]
        protected VHSEffectRenderer vhsEffect;
        

        public void EnableFastForwardEffect(bool doEnable)
        {
            vhsEffect.enabled = doEnable;
        }
    }
}
