/*
 * Stores a sprite animation as an asset. It holds a frame list and a color map list played at a
 * frame rate, placement vectors and a collision rect, loop delay bounds, shadow and tilt flags,
 * and audio settings. Duration derives the playback length from the frame count and fps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltetix.SRRW.Data
{
  public class SpriteAnimationAsset : ScriptableObject
  {
    [Header("Sprites")]
    public float fps = 20;
    public List<Sprite> frames = new List<Sprite>();
    public List<Sprite> colorMaps = new List<Sprite>();

    [Header("Vectors")]
    public Vector2 anchor;
    public Vector2 pivot;
    public Vector2 visualCenter;
    public Rect collision;
    [InspectorButton("CopyVectorsFromAnotherSpriteAnimation", true)]
    [SerializeField]
    private bool copyVectorsFromAnotherSpriteAnimation;
    public float loopDelayMin;
    public float loopDelayMax;


    [Header("Map")]
    public bool castShadows = true;
    public bool receiveShadows = true;
    public bool tilted = true;

    [Header("Audio")]
    public AudioClip audioClip;
    public float audioDelay;
    public float audioVolume = 1;
    public bool stopAudioWithAnimation;

    public float Duration
    {
      get
      {
        // A non-positive fps returns -1 and avoids the division. Otherwise 10 frames at the
        // default 20 fps give 0.5 seconds.
        return fps <= 0 ? -1 : frames.Count / fps;
      }
    }

    public void GenerateColorMaps(ColorPaletteData colorPaletteData, string id)
    {
    }

    private void CopyVectorsFromAnotherSpriteAnimation()
    {
    }
  }
}
