using DG.Tweening;
using Peltetix.Audio;
using Peltetix.SRRW.AI;
using Peltetix.SRRW.Character.Enum;
using Peltetix.SRRW.Engine.Battle;
using Peltetix.SRRW.Engine.Interactions;
using Peltetix.SRRW.Input;
using Peltetix.SRRW.Utilities;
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
