/*
 * Keeps one actor slot for each configured position in the palette swap viewer scene, plus a set
 * of portrait widgets. Other code uses them to show a sprite animation with a colour palette at a
 * slot, or to preview portraits. Awake publishes the instance and sizes the actor array to match
 * normalPositions. Actors are created on first use and afterwards are only hidden or shown.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;

using Peltetix.SRRW.Data;
using Peltetix.SRRW.Graphics;
using Peltetix.SRRW.UI;
using static Peltetix.SRRW.Engine.Combat;

namespace Peltetix.SRRW.Editor
{
   [ExecuteInEditMode]
   public class PaletteSwapViewerController : MonoBehaviour
   {
      public const string EDITOR_SCENE = "Assets/_StarRenegadesRebelWars/Scenes/Editor/PaletteSwapViewer.unity";

      [SerializeField]
      private UnitActor unitActorPrefab = null;
      [SerializeField]
      private Transform[] normalPositions = null;
      [SerializeField]
      private GameObject portraitContainer = null;
      [SerializeField]
      private UnitPortrait levelUpPortrait = null;
      [SerializeField]
      private UnitPortrait portrait96x96 = null;
      [SerializeField]
      private UnitPortrait portrait64x64 = null;
      [SerializeField]
      private UnitPortrait portrait32x32 = null;

      private UnitActor[] normalActors = null;

      public static PaletteSwapViewerController Instance
      {
         get;
         private set;
      }

      public static bool IsEditing()
      {
         // True only while the game is playing with this viewer scene active, matched by the
         // scene's asset path.
         return SceneManager.GetActiveScene().path == EDITOR_SCENE && Application.isPlaying;
      }

      public UnitActor GetActorAtPosition( Position position )
      {
         // A slot counts as filled only when its actor exists, is active, and has both an
         // animation and a palette. Cleared or never-used slots return null.
         if (this.normalActors[(int) position] != null && this.normalActors[(int) position].gameObject.activeSelf && 
             this.normalActors[(int) position].CurrentAnimation != null && this.normalActors[(int) position].ColorPalette != null)
         {
            return this.normalActors[(int) position];
         }

         return null;
      }

      public void SetActorAtPosition( Position position, SpriteAnimationAsset spriteAnimation, Texture2D colorPalette )
      {
         UnitActor actor = this.normalActors[(int) position];

         // The first request for a slot instantiates the prefab under that slot's transform. Later
         // calls reuse and reconfigure the same actor.
         if (actor == null)
         {
            actor = UnityEngine.Object.Instantiate( this.unitActorPrefab, this.normalPositions[(int) position] ) as UnitActor;
            this.normalActors[(int) position] = actor;
         }

         actor.CurrentAnimation = spriteAnimation;
         actor.ColorPalette = colorPalette;
         actor.ConfigureFor3D();
         actor.gameObject.SetActive( true );
      }

      public void ClearActorAtPosition( Position position )
      {
         // The actor is emptied and hidden but kept for reuse. An empty slot is left alone.
         UnitActor actor = this.normalActors[(int) position];

         if (actor != null)
         {
            actor.CurrentAnimation = null;
            actor.ColorPalette = null;
            actor.gameObject.SetActive( false );
         }
      }

      public bool IsDisplayingPortraits()
      {
         return this.portraitContainer.activeSelf;
      }

      public void DisplayPortraits( UnitAsset unitAsset, string unitPath, Texture2D colorPalette )
      {
         this.levelUpPortrait.SetLevelUpPortrait( unitPath, colorPalette );
         this.portrait96x96.SetPortrait( unitAsset, colorPalette );
         this.portrait64x64.SetPortrait( unitAsset, colorPalette );
         this.portrait32x32.SetPortrait( unitAsset, colorPalette );
         this.portraitContainer.SetActive( true );
      }

      public void HidePortraits()
      {
         this.portraitContainer.SetActive( false );
      }

      private void Awake()
      {
         PaletteSwapViewerController.Instance = this;
         // Hidden from the hierarchy only in play mode, since ExecuteInEditMode also runs Awake
         // while editing.
         this.gameObject.hideFlags = Application.isPlaying ? HideFlags.HideInHierarchy : HideFlags.None;
         this.normalActors = new UnitActor[this.normalPositions.Length];
      }
   }
}
