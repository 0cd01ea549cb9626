/*
 * Controls one piece of the shattered glass. Its first use records the scale, position and
 * rotation it has at that moment, and ResetTransform restores them. Cracking tilts the shard and
 * grows it slightly. The force step ramps up a constant force and sets a random torque, but the
 * body moves only once the controller's trigger enters it and clears isKinematic.
 */
using UnityEngine;
using DG.Tweening;

namespace Peltetix.SRRW.UI
{
    [RequireComponent(typeof(Rigidbody))]
    [RequireComponent(typeof(ConstantForce))]
    public class GlassShatterTransitionShard : MonoBehaviour
    {
        [Header("Glass Break")]
        [SerializeField] private float breakTime = 0.5F;
        [SerializeField] private Vector3 breakScaleFactor = new Vector3(1.02F, 1.02F, 1.02F);

        [Header("Movement Force")]
        [SerializeField] private float xForceTarget = 5F;
        [SerializeField] private float xForceTargetTime = 5F;
        [SerializeField] private float zForceTarget = 5F;
        [SerializeField] private float zForceTargetTime = 5F;

        private bool isInitialized;

        private    Rigidbody     cachedRigidbody;
        private    ConstantForce cachedConstantForce;
        private    Transform     cachedTransform;
        private    Vector3       startingLocalScale;
        private    Vector3       startingPosition;
        private    Quaternion    startingRotation;
        /// <summary>
        /// The transform whose collider releases this shard to physics when it enters. The
        /// controller sets it.
        /// </summary>
        private    Transform     trigger;

        private Tween rotationTween;
        private Tween scaleTween;
        private Tween forceTweenX;
        private Tween forceTweenZ;

        private void Init()
        {
            if (isInitialized)
            {
                return;
            }

            cachedRigidbody = GetComponent<Rigidbody>();
            cachedConstantForce = GetComponent<ConstantForce>();
            cachedTransform = GetComponent<Transform>();
            startingLocalScale = cachedTransform.localScale;
            startingPosition = cachedTransform.position;
            startingRotation = cachedTransform.rotation;
            isInitialized = true;
        }

        public void SetTriggerTarget(Transform trigger)
        {
            this.trigger = trigger;
        }
        
        public void PlayGlassCrackAnimation()
        {
            Init();
            
            rotationTween = cachedTransform.DOLocalRotate(new Vector3(Random.Range(-5, 5), Random.Range(-2, 2)), breakTime);
            // The target is computed from the current scale. With the default factor of 1.02, a
            // scale of 1 grows to 1.02. Cracking again before a reset would compound it to about
            // 1.0404.
            scaleTween = cachedTransform.DOScale(new Vector3(cachedTransform.localScale.x * breakScaleFactor.x, cachedTransform.localScale.y * breakScaleFactor.y, cachedTransform.localScale.z * breakScaleFactor.z), breakTime);
        }

        public void PlayConstantForceAnimation()
        { 
            Init();

            // These locals start at 0 on each call and the tweens capture them. Each fall
            // therefore ramps the x and z force from 0 up to their targets.
            var xForce = 0f;
            var zForce = 0f;
            
            forceTweenX = DOTween.To(() => xForce, x => xForce = x, xForceTarget, xForceTargetTime).OnUpdate(() =>
            {
                // Each tween rewrites only its own axis and reads the other axes back from the
                // current force. The two tweens and the y value therefore don't overwrite one
                // another.
                cachedConstantForce.force = new Vector3(xForce, cachedConstantForce.force.y, cachedConstantForce.force.z);
            });
            forceTweenZ = DOTween.To(() => zForce, x => zForce = x, zForceTarget, zForceTargetTime).OnUpdate(() =>
            {
                cachedConstantForce.force = new Vector3(cachedConstantForce.force.x, cachedConstantForce.force.y, zForce);
            });
            cachedConstantForce.torque = new Vector3(Random.Range(-1,1), Random.Range(-1,1), Random.Range(-1,1));
        }

        public void ResetTransform()
        {
            Init();

            rotationTween?.Kill();
            scaleTween?.Kill();

            forceTweenX?.Kill();
            forceTweenZ?.Kill();
            
            // Turning kinematic on stops physics from moving the shard. It stays in place until
            // the trigger reaches it again.
            cachedRigidbody.isKinematic = true;
            cachedTransform.localScale = startingLocalScale;
            cachedTransform.position = startingPosition;
            cachedTransform.rotation = startingRotation;
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.transform == trigger)
            {
                cachedRigidbody.isKinematic = false;
            }
        }
    }
}
