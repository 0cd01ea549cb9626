/*
 * Provides a single scene-wide access point to the world, combat and audio controllers for the
 * combat animation editor scene, and switches the view between normal and interstitial combat
 * layouts. Awake publishes the instance and Start makes the units visible through the world
 * controller. Changing InterstitialMode repositions the units first and then starts a camera
 * transition coroutine on the world controller.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Peltetix.SRRW.UI;
using Peltetix.SRRW.Data;

namespace Peltetix.SRRW.Editor
{
    [ExecuteInEditMode]
    public class CombatAnimationEditorController : MonoBehaviour
    {
        public const string EDITOR_SCENE = "Assets/_StarRenegadesRebelWars/Scenes/Editor/CombatAnimationEditor.unity";
        /// <summary>
        /// Set in Awake, so it holds whichever instance awoke last.
        /// </summary>
        public static CombatAnimationEditorController Instance { get; private set; }

        /// <summary>
        /// True only in play mode while the active scene is the editor scene; in edit mode or in
        /// any other scene it is false even though this component runs there.
        /// </summary>
        public static bool IsEditing()
        {
            return SceneManager.GetActiveScene().path == EDITOR_SCENE && Application.isPlaying;
        }

        [SerializeField] private WorldController worldController;
        public WorldController WorldController { get { return worldController; } }
        [SerializeField] private CombatController combatController;
        public CombatController CombatController { get { return combatController; } }
        [SerializeField] private AudioController audioController;
        public AudioController AudioController { get { return audioController; } }

        [Space]
        public LevelAsset defaultLevel;

        private bool interstitialMode = false;
        /// <summary>
        /// The setter acts only when the value actually changes, so assigning the current value
        /// starts no duplicate camera coroutine.
        /// </summary>
        public bool InterstitialMode 
        { 
            get
            {
                return interstitialMode;
            }
            set
            {
                if (interstitialMode != value)
                {
                    interstitialMode = value;
                    if (interstitialMode)
                    {
                        worldController.SetUnitsInInterstitialCombatPositions();
                        // The coroutine runs on the world controller, so it keeps running
                        // independently of this component.
                        worldController.StartCoroutine(worldController.TransitionCameraToInterstitial(true));
                    }
                    else
                    {
                        worldController.SetUnitsInNormalCombatPositions();
                        worldController.StartCoroutine(worldController.TransitionCameraToNormal());
                    }
                }
            }
        }

        private bool requiresReload = false;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            worldController.ToggleUnits(true);
        }
    }
}
