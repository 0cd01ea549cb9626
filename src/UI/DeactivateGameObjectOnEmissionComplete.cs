using UnityEngine;

namespace Peltetix.SRRW.UI
{
    /// <summary>
    /// Attach this behaviour to a GameObject to have it deactivated after its
    /// attached particle system is no longer alive.
    /// 
    /// This allows for a particle system with a long particle lifetime to delay
    /// deactivation of the GameObject (or by extension the particle system) in
    /// order for it to completely deteriorate.
    /// </summary>
    public class DeactivateGameObjectOnEmissionComplete : MonoBehaviour
    {
        [SerializeField]
        private ParticleSystem particleSystem;

        private void Update()
        {
            // Passing true also checks child particle systems, so the object stays active until
            // every particle in the hierarchy has died.
            if (this.particleSystem != null && !this.particleSystem.IsAlive(true))
            {
                this.gameObject.SetActive(false);
            }
        }
    }
}
