// Stand-in for Unity's Post-processing stack v2 (UnityEngine.Rendering.PostProcessing): volumes, layers and profiles whose effect settings keep their values; nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    [Serializable]
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;
        public ParameterOverride() { }
        public ParameterOverride(T value) { this.value = value; }
        public static implicit operator T(ParameterOverride<T> prop) => prop.value;
    }

    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = true };
    }

    public sealed class AmbientOcclusion : PostProcessEffectSettings { }
    public sealed class Bloom : PostProcessEffectSettings { }
    public sealed class ColorGrading : PostProcessEffectSettings { }
    public sealed class Vignette : PostProcessEffectSettings { }
    public sealed class DepthOfField : PostProcessEffectSettings { public FloatParameter focusDistance = new FloatParameter { value = 10f }; }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        /// <summary>The profile's settings of this type; one is added (and kept) the first time it is asked for.</summary>
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings
        {
            foreach (var s in settings)
                if (s is T found) { outSetting = found; return true; }
            // The real profile reports false and gives null when it holds no settings of the type,
            // but this stub creates them and always reports true.
            outSetting = CreateInstance<T>();
            settings.Add(outSetting);
            return true;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        public float weight = 1f;
        public float priority;
        public PostProcessProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    public sealed class PostProcessLayer : MonoBehaviour { }
}
