/*
 * Flips an Image through a sprite array at a set framerate in a coroutine. It can loop, waits
 * before and after playback, and ends in a virtual AnimationComplete hook for subclasses. Stop,
 * which also runs on disable, ends the coroutine and hides the image.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.UI
{
   public class ImageSpriteAnimator : GameMonoBehaviour
   {
      [SerializeField]
      private Image image = null;
      [SerializeField]
      private bool playOnEnable = false;
      public bool isLooping = false;
      [SerializeField]
      private float framerate = 15.0f;
      [SerializeField]
      private Sprite[] sprites = null;

      private void OnEnable()
      {
         if (this.playOnEnable)
         {
            this.Play( 0.0f, 0.0f );
         }
      }

      private void OnDisable()
      {
         this.Stop();
      }

      public void Play( float startDelay = 0.0f, float endDelay = 0.0f )
      {
         this.image.enabled = true;

         // With one sprite or none, the image is shown as it is and no coroutine starts. An
         // inactive object does not start one either.
         if (this.sprites.Length > 1)
         {
            this.StopAllCoroutines();
            this.image.sprite = sprites[0];

            if (this.isActiveAndEnabled)
            {
               this.StartCoroutine( this.DoPlay( startDelay, endDelay ) );
            }
         }
      }

      public void PlaySpriteAnimation( SpriteAnimationAsset animationAsset )
      {
         this.Stop();
         this.sprites = new Sprite[animationAsset.frames.Count];

         for (int i = 0, count = this.sprites.Length; i < count; ++i)
         {
            this.sprites[i] = animationAsset.frames[i];
         }

         this.framerate = animationAsset.fps;
         this.Play();
      }

      public void SetImageToNativeSize()
      {
         this.image.SetNativeSize();
      }

      public Vector2 GetImageSizeDelta()
      {
         return this.image.rectTransform.sizeDelta;
      }

      public virtual void Stop()
      {
         this.StopAllCoroutines();
         this.image.enabled = false;
      }

      public void SetSprites( Sprite[] newSprites )
      {
         this.Stop();
         // The array is copied, so later edits to the caller's array do not change the animation.
         // Playback is stopped and not restarted.
         this.sprites = new Sprite[newSprites.Length];

         for (int i = 0, count = this.sprites.Length; i < count; ++i)
         {
            this.sprites[i] = newSprites[i];
         }
      }

      private IEnumerator DoPlay( float startDelay, float endDelay )
      {
         yield return Tools.GetPooledWaitForSeconds( startDelay );

         // isLooping is read after each pass, so clearing it lets the current pass finish. While
         // it stays true, endDelay and AnimationComplete are never reached.
         do
         {
            int currentSprite = 0;
            int lastSprite = this.sprites.Length - 1;
            float targetSprite = 0.0f;

            // Frames advance by framerate times each frame's delta time, so slow frames skip
            // sprites. At 15 fps with 4 sprites and 0.1 s frames, the position goes 1.5, 3.0, 4.5.
            // That shows sprites 1 and 3, then sprite 3 again after clamping, and the pass ends.
            while (targetSprite < this.sprites.Length)
            {
               targetSprite += this.framerate * Time.deltaTime;
               currentSprite = (int) targetSprite;

               if (currentSprite > lastSprite)
               {
                  currentSprite = lastSprite;
               }

               this.image.sprite = this.sprites[currentSprite];
               yield return null;
            }
         }
         while (this.isLooping);

         yield return Tools.GetPooledWaitForSeconds( endDelay );
         this.AnimationComplete();
      }

      protected virtual void AnimationComplete()
      {
      }
   }
}
