/*
 * Bundles a level's composition with the ambient audio clip that plays there.
 */
using UnityEngine;
using Peltetix.SRRW.Graphics;

namespace Peltetix.SRRW.Data
{
    public class LevelAsset : ScriptableObject
    {
        public LevelComposition levelComposition;
        public AudioClip ambientAudio;
    }
}
