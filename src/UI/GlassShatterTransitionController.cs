/*
 * Drives a full-screen glass break transition. The crack step puts a texture on the shared glass
 * material, shows every shard with a slight tilt and grow, and flashes a light. The fall step
 * gives the shards a rising force and sweeps a trigger from its start to an end point, and each
 * shard starts falling only once the trigger touches it. Stop undoes both steps and hides the
 * object.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Peltetix.SRRW.UI
{
    public class GlassShatterTransitionController : MonoBehaviour
    {
        [SerializeField] private GlassShatterTransitionShard[] glassShards;
        [SerializeField] private Material glassMaterial;
        [SerializeField] private Light pointLight;
        [SerializeField] private Transform movingTrigger;
        [SerializeField] private Transform movingTriggerEndPosition;
        [SerializeField] private float triggerMoveTime = 2F;

        /// <summary>
        /// Raised when the trigger reaches its end point, which is when the fall tween completes.
        /// It starts as an empty delegate so Invoke needs no null check.
        /// </summary>
        public Action OnAllShardsMovementStarted = () => { };

        private bool isInitialized;

        private Vector3 movingTriggerStartPosition;

        private Tween lightTween;
        private Tween movingTriggerTween;

        /// <summary>
        /// Runs once, on the first call to any public method. It hides the shards, gives them the
        /// trigger to watch, and saves the trigger's position so Stop can put it back there.
        /// </summary>
        private void Init()
        {
            if (isInitialized)
            {
                return;
            }

            for (var i = 0; i < glassShards.Length; i++)
            {
                glassShards[i].gameObject.SetActive(false);
                glassShards[i].SetTriggerTarget(movingTrigger);
            }

            movingTriggerStartPosition = movingTrigger.position;

            isInitialized = true;
        }

        public void PlayGlassCrackAnimation(Texture2D texture)
        {
            Init();

            gameObject.SetActive(true);

            glassMaterial.mainTexture = texture;
            
            for (var i = 0; i < glassShards.Length; i++)
            {
                glassShards[i].gameObject.SetActive(true);
                glassShards[i].PlayGlassCrackAnimation();
            }
            
            // The light jumps to intensity 10 and then fades to 0 over one second.
            pointLight.intensity = 10;
            lightTween = pointLight.DOIntensity(0,1);
        }

        public void PlayGlassFallAnimation()
        {
            Init();
            
            gameObject.SetActive(true);
            for (var i = 0; i < glassShards.Length; i++)
            {
                glassShards[i].gameObject.SetActive(true);
                glassShards[i].PlayConstantForceAnimation();
            }

            movingTriggerTween = movingTrigger.DOMove(movingTriggerEndPosition.position, triggerMoveTime)
                                              .OnComplete(() => { OnAllShardsMovementStarted.Invoke(); });
        }

        public void Stop()
        {
            Init();
            
            lightTween?.Kill();
            movingTriggerTween?.Kill();
            
            for (var i = 0; i < glassShards.Length; i++)
            {
                glassShards[i].ResetTransform();
                glassShards[i].gameObject.SetActive(false);
            }

            movingTrigger.position = movingTriggerStartPosition;
            
            gameObject.SetActive(false);
        }
    }
}
