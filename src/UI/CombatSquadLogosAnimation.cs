/*
 * A sprite animation that reports its own completion back to the squad-logos animator it was
 * configured with; until Configure has been called, finishing the animation notifies no one.
 */
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class CombatSquadLogosAnimation : ImageSpriteAnimator
    {  
        #region Properties

        private CombatSquadLogosAnimator controller;
        
        #endregion

        #region Lifecycle

        public void Configure(CombatSquadLogosAnimator controller)
        {
            this.controller = controller;
        }

        protected override void AnimationComplete()
        {
            if (controller != null)
            {
                controller.AnimationComplete(this);
            }
        }
        
        #endregion
    }
}
