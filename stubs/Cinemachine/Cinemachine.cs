// Stand-in for Cinemachine (virtual cameras, brain, noise, impulse sources, post-processing extension): components that keep their values; the brain's live camera is the enabled virtual camera of highest priority; no blends, no shake.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Cinemachine
{
    public interface ICinemachineCamera { int Priority { get; set; } }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour, ICinemachineCamera
    {
        internal static readonly List<CinemachineVirtualCameraBase> live = new List<CinemachineVirtualCameraBase>();

        public int m_Priority = 10;
        public int Priority { get => m_Priority; set => m_Priority = value; }

        protected virtual void OnEnable() { live.Remove(this); live.Add(this); }
        protected virtual void OnDisable() => live.Remove(this);
    }

    public class CinemachineVirtualCamera : CinemachineVirtualCameraBase
    {
        public T GetCinemachineComponent<T>() where T : CinemachineComponentBase => GetComponentInChildren<T>();
    }

    public abstract class CinemachineComponentBase : MonoBehaviour { }

    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public float m_FrequencyGain = 1f;
    }

    public class CinemachineBlend
    {
        public float Duration { get; set; }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        /// <summary>Cuts only: there is never a blend in progress.</summary>
        public CinemachineBlend ActiveBlend => null;

        /// <summary>The enabled virtual camera of highest priority; the most recently enabled wins a tie.</summary>
        public ICinemachineCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineVirtualCameraBase best = null;
                foreach (var cam in CinemachineVirtualCameraBase.live)
                    if (cam != null && (best == null || cam.Priority >= best.Priority)) best = cam;
                return best;
            }
        }
    }

    [System.Serializable]
    public class CinemachineImpulseDefinition
    {
        public float m_AmplitudeGain = 1f;
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition m_ImpulseDefinition = new CinemachineImpulseDefinition();
        public void GenerateImpulse() { }
    }
}

namespace Cinemachine.PostFX
{
    public class CinemachinePostProcessing : MonoBehaviour
    {
        public PostProcessProfile m_Profile;
        public PostProcessProfile Profile => m_Profile;
    }
}
