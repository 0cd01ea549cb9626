/*
 * Editor settings for a map point light: range, color, intensity, a shadow strength limited to 0–1
 * in the inspector, and height. A Refresh hook raises OnRefresh only in play mode.
 */
using System;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
    [CreateAssetMenu(fileName = "MapPointLight", menuName = "SR/WoMBAT/Map Point Light Asset")]
    public class MapPointLightAsset : ScriptableObject
    {
        public float range = 10;
        public Color color = Color.white;
        public float intensity = 1;
        [Range(0, 1)] public float shadowStrength = 1;
        public float height = -0.2f;

        public event Action OnRefresh = () => { };
        [Space][InspectorButton("Refresh", true)][SerializeField] bool refresh;
        void Refresh() { if (Application.isPlaying) OnRefresh.Invoke(); }
    }
}
