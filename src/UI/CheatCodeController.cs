/*
 * Watches one Rewired player's button presses for fixed sequences and, when a sequence is entered
 * in full, runs a debug action: opening the debug menu, switching the quick codes on or off, or
 * toggling shadows, post processing and level effects. UpdateInput drives every sequence through
 * UpdateCodeExecution, each with its own progress index, and only then stamps lastInputTime, so
 * the timing check measures the gap since the previous press. Once a sequence completes,
 * skipRemainingInput makes the rest of that call's checks return early. The level effect toggles
 * keep whatever they switched off in lists, and a non-empty list means that effect is currently
 * off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Peltetix.SRRW.Engine;
using Peltetix.SRRW.Graphics;
using DG.Tweening;
using TMPro;


namespace Peltetix.SRRW.UI
{
    public class CheatCodeController : GameInputListener
    {
        public const string A = "A";
        public const string B = "B";
        public const string X = "X";
        public const string Y = "Y";
        public const string UP = "Up";
        public const string DOWN = "Down";
        public const string LEFT = "Left";
        public const string RIGHT = "Right";

        /// <summary>
        /// Gates the eight short sequences; the two long sequences are checked whatever its value,
        /// so the long toggle sequence can switch it back on.
        /// </summary>
        public bool enableQuickCodes = false;

        /// <summary>
        /// Longest allowed gap, in seconds, between two consecutive presses of a sequence; the
        /// first press of a sequence is never timed.
        /// </summary>
        public float buttonPressTimeoutDuration = 1f;

        /// <summary>
        /// Initialised with an empty delegate so it can be invoked with no subscribers.
        /// </summary>
        public event Action OnShowDebugMenu = delegate {};

        /// <summary>
        /// These lists hold what the matching toggle switched off; while one is non-empty its
        /// effect counts as off, and the next toggle restores the entries and empties the list.
        /// </summary>
        private List<BlendModes.BlendModeEffect> cachedBlendModeEffects = new List<BlendModes.BlendModeEffect>();
        private List<ParticleSystem> cachedParticleSystems = new List<ParticleSystem>();
        private List<PIDI_PlanarReflection> cachedReflections = new List<PIDI_PlanarReflection>();
        private List<LevelSubcomponentSprite> waterLevelComponents = new List<LevelSubcomponentSprite>();
        private List<LevelSubcomponentSprite> uvLevelComponents = new List<LevelSubcomponentSprite>();

        /// <summary>
        /// Set when a sequence completes, so later checks in the same UpdateInput call neither
        /// advance nor reset their indices; cleared at the end of that call.
        /// </summary>
        private bool skipRemainingInput = false;
        /// <summary>
        /// Time of the last frame with any button down, written after all sequences have been
        /// checked.
        /// </summary>
        private float lastInputTime = 0f;

        // P1: Up, Up, Down, Down, Left, Right, Left, Right, B, A
        private string[] openDebugMenuCode = new string[] {UP, UP, DOWN, DOWN, LEFT, RIGHT, LEFT, RIGHT, B, A};
        // P1: Up, Up, Down, Down, Left, Right, Left, Right, B, B, A, A
        private string[] toggleQuickCodesCode = new string[] {UP, UP, DOWN, DOWN, LEFT, RIGHT, LEFT, RIGHT, B, B, A, A};
        // P1: Up, Up, Down, Down
        private string[] openDebugMenuQuickCode = new string[] {UP, UP, DOWN, DOWN};
        // P1: Up, Up, Left, Left
        private string[] toggleShadowsQuickCode = new string[] {UP, UP, LEFT, LEFT};
        // P1: Up, Up, Right, Right
        private string[] togglePostProcessingQuickCode = new string[] {UP, UP, RIGHT, RIGHT};
        // P1: Down, Down, Right, Right
        private string[] toggleLevelBlendModesQuickCode = new string[] {DOWN, DOWN, RIGHT, RIGHT};
        // P1: Down, Down, Left, Left
        private string[] toggleLevelReflectionsQuickCode = new string[] {DOWN, DOWN, LEFT, LEFT};
        // P1: Down, Down, Up, Up
        private string[] toggleLevelParticleSystemsQuickCode = new string[] {DOWN, DOWN, UP, UP};
        // P1: Down, Down, Down, Left
        private string[] toggleLevelWaterQuickCode = new string[] {DOWN, DOWN, DOWN, LEFT};
        // P1: Down, Down, Down, Right
        private string[] toggleLevelUVAnimQuickCode = new string[] {DOWN, DOWN, DOWN, RIGHT};

        // Progress index for each code sequence
        private int openDebugMenuIndex = 0;
        private int toggleQuickCodesIndex = 0;
        private int openDebugMenuQuickIndex = 0;
        private int toggleShadowsQuickIndex = 0;
        private int togglePostProcessingQuickIndex = 0;
        private int toggleLevelBlendModesQuickIndex = 0;
        private int toggleLevelReflectionsQuickIndex = 0;
        private int toggleLevelParticleSystemsQuickIndex = 0;
        private int toggleLevelWaterQuickIndex = 0;
        private int toggleLevelUVAnimQuickIndex = 0;

        protected override void UpdateInput(Rewired.Player player)
        {
            // The long sequences are checked first. With quick codes on, the first four presses of
            // either long sequence, Up, Up, Down, Down, also complete the quick debug menu
            // sequence on the fourth press, and the quick checks after it are skipped in that
            // frame.
            UpdateCodeExecution(player, ref openDebugMenuIndex, openDebugMenuCode, OnShowDebugMenu);
            UpdateCodeExecution(player, ref toggleQuickCodesIndex, toggleQuickCodesCode, ToggleQuickCodes);

            if (enableQuickCodes)
            {
                UpdateCodeExecution(player, ref openDebugMenuQuickIndex, openDebugMenuQuickCode, OnShowDebugMenu);
                UpdateCodeExecution(player, ref toggleShadowsQuickIndex, toggleShadowsQuickCode, ToggleShadows);
                UpdateCodeExecution(player, ref togglePostProcessingQuickIndex, togglePostProcessingQuickCode, TogglePostProcessing);
                UpdateCodeExecution(player, ref toggleLevelBlendModesQuickIndex, toggleLevelBlendModesQuickCode, ToggleLevelBlendModes);
                UpdateCodeExecution(player, ref toggleLevelReflectionsQuickIndex, toggleLevelReflectionsQuickCode, ToggleLevelReflections);
                UpdateCodeExecution(player, ref toggleLevelParticleSystemsQuickIndex, toggleLevelParticleSystemsQuickCode, ToggleLevelParticleSystems);
                UpdateCodeExecution(player, ref toggleLevelWaterQuickIndex, toggleLevelWaterQuickCode, ToggleLevelWaterAnimations);
                UpdateCodeExecution(player, ref toggleLevelUVAnimQuickIndex, toggleLevelUVAnimQuickCode, ToggleLevelUVAnimations);
            }


            // Stamped only after the checks above, so IsSpeedRequirementMet compares the current
            // time with the previous press, not with this one.
            if (player.GetAnyButtonDown())
            {
                lastInputTime = UnityEngine.Time.time;
            }

            skipRemainingInput = false;
        }

        /// <summary>
        /// Advances or resets one sequence's index, and only on a frame with some button down. A
        /// press advances the index when it is the expected button and comes in time; any other
        /// press, including a late correct one, puts the index back to 0 rather than 1, so a wrong
        /// press never counts as a new start. Example: after Up, Up the debug code expects Down; a
        /// third Up resets it to 0, and a following Down resets it again because Up is now
        /// expected.
        /// </summary>
        private void UpdateCodeExecution(Rewired.Player player, ref int codeIndex, string[] code, Action codeSuccessEvent)
        {
            if (skipRemainingInput)
                return;

            if (player.GetAnyButtonDown())
            {
                if (IsSpeedRequirementMet(codeIndex) && codeIndex < code.Length && player.GetButtonDown(code[codeIndex]))
                {
                    codeIndex++;
                    // On completion the action runs, the index returns to 0 and the remaining
                    // sequences of this call are skipped.
                    if (codeIndex >= code.Length)
                    {
                        codeSuccessEvent?.Invoke();
                        codeIndex = 0;
                        skipRemainingInput = true;
                    }
                }
                else
                {
                    codeIndex = 0;
                }
            }
        }

        /// <summary>
        /// Example with the default 1 s: previous press at 10.0 s and this one at 10.8 s gives a
        /// gap of 0.8, which passes; at 11.2 s the gap is 1.2 and the sequence resets. A gap
        /// exactly equal to the duration still passes.
        /// </summary>
        private bool IsSpeedRequirementMet(int currentIndex)
        {
            // The 0th input is always met since the input window starts then
            if (currentIndex == 0)
                return true;

            // If it's not the 0th input, ensure that the buttons were pressed within the expected time window
            if ((UnityEngine.Time.time - lastInputTime) <= buttonPressTimeoutDuration)
                return true;

            return false;
        }

        /// <summary>
        /// Flips the quick code gate and, when a TitleController is present, shows or hides its
        /// debug buttons to match.
        /// </summary>
        private void ToggleQuickCodes()
        {
            enableQuickCodes = !enableQuickCodes;
            Debug.Log("CHEATCODE Enable Quick Codes: " + enableQuickCodes);
            if (TitleController != null)
            {
                TitleController.ShowDebugButtons(enableQuickCodes);
            }
        }

        /// <summary>
        /// Flips the stored shadow setting and reads it back for the log.
        /// </summary>
        private void ToggleShadows()
        {
            PlayerProfile.SetToggleShadows(!PlayerProfile.GetToggleShadows());
            Debug.Log("CHEATCODE Enable Shadows: " + PlayerProfile.GetToggleShadows());
        }

        /// <summary>
        /// Flips the stored setting first, then asks each controller that is present to toggle its
        /// own post processing.
        /// </summary>
        private void TogglePostProcessing()
        {
            PlayerProfile.SetTogglePostProcessing(!PlayerProfile.GetTogglePostProcessing());
            if (MapController != null)
            {
                MapController.TogglePostProcessing();
            }
            if (WorldController != null)
            {
                WorldController.TogglePostProcessing();
            }
            if (LevelTesterController != null)
            {
                LevelTesterController.TogglePostProcessing();
            }
            Debug.Log("CHEATCODE Enable Post Processing: " + PlayerProfile.GetTogglePostProcessing());
        }

        private void ToggleLevelBlendModes()
        {
            bool state = ToggleAllComponentsOfType(cachedBlendModeEffects);
            Debug.LogFormat("CHEATCODE Enable Level Blend Modes: {0}", state);
        }

        private void ToggleLevelReflections()
        {
            bool state = ToggleAllComponentsOfType(cachedReflections);
            Debug.LogFormat("CHEATCODE Enable Level Reflections: {0}", state);
        }

        private void ToggleLevelParticleSystems()
        {
            bool state = ToggleAllComponentsOfType(cachedParticleSystems);
            Debug.LogFormat("CHEATCODE Enable Level Particle Systems: {0}", state);
        }

        /// <summary>
        /// Shared by the blend mode, reflection and particle toggles. With an empty cache it
        /// searches the LevelComposition, or the MapComposition when no level exists, including
        /// inactive children. It deactivates the GameObject of each component whose own GameObject
        /// is active, records it, and returns true. With a non-empty cache it reactivates the
        /// recorded objects, empties the cache and returns false. The activeSelf test also keeps a
        /// GameObject holding several such components from being recorded twice, since the first
        /// deactivation makes the test fail for the rest.
        /// </summary>
        private bool ToggleAllComponentsOfType<T>(List<T> cachedList) where T : Component
        {

            // If nothing is cached, then go find things and cache it
            if (cachedList.Count == 0)
            {
                LevelComposition level = FindObjectOfType<LevelComposition>();
                if (level != null)
                {
                    T[] components = level.GetComponentsInChildren<T>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        if (components[i].gameObject.activeSelf)
                        {
                            cachedList.Add(components[i]);
                            components[i].gameObject.SetActive(false);
                        }
                    }
                }
                else
                {
                    MapComposition map = FindObjectOfType<MapComposition>();
                    if (map != null)
                    {
                        T[] components = map.GetComponentsInChildren<T>(true);
                        for (int i = 0; i < components.Length; i++)
                        {
                            if (components[i].gameObject.activeSelf)
                            {
                                cachedList.Add(components[i]);
                                components[i].gameObject.SetActive(false);
                            }
                        }
                    }
                }
                // If nothing was found the cache is still empty, so the next call searches again.
                return true;
            }
            // Otherwise, restore the preious state and clear the cache
            else
            {
                foreach (T cachedComponent in cachedList)
                {
                    // Entries whose objects were destroyed since caching compare equal to null in
                    // Unity and are skipped.
                    if (cachedComponent != null)
                    {
                        cachedComponent.gameObject.SetActive(true);
                    }
                }
                cachedList.Clear();
                return false;
            }
        }

        /// <summary>
        /// Works like ToggleAllComponentsOfType, but it clears the waterEnabled flag instead of
        /// deactivating objects. It searches only a LevelComposition and records only sprites that
        /// are enabled with water on. The logged state is false only when this call switched at
        /// least one sprite off; a call that finds nothing logs true and leaves the list empty.
        /// </summary>
        private void ToggleLevelWaterAnimations()
        {
            bool state = true;
            if (waterLevelComponents.Count == 0)
            {
                LevelComposition level = FindObjectOfType<LevelComposition>();
                if (level != null)
                {
                    LevelSubcomponentSprite[] components = level.GetComponentsInChildren<LevelSubcomponentSprite>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        if (components[i].enabled && components[i].waterEnabled)
                        {
                            waterLevelComponents.Add(components[i]);
                            components[i].waterEnabled = false;
                            state = false;
                        }
                    }
                }
            }
            else
            {
                foreach (LevelSubcomponentSprite cachedComponent in waterLevelComponents)
                {
                    cachedComponent.waterEnabled = true;
                }
                waterLevelComponents.Clear();
            }
            Debug.LogFormat("CHEATCODE Enable Level Water Animations: {0}", state);
        }

        /// <summary>
        /// Same pattern as the water toggle, applied to offsetAnimationEnabled and its own list.
        /// </summary>
        private void ToggleLevelUVAnimations()
        {
            bool state = true;
            if (uvLevelComponents.Count == 0)
            {
                LevelComposition level = FindObjectOfType<LevelComposition>();
                if (level != null)
                {
                    LevelSubcomponentSprite[] components = level.GetComponentsInChildren<LevelSubcomponentSprite>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        if (components[i].enabled && components[i].offsetAnimationEnabled)
                        {
                            uvLevelComponents.Add(components[i]);
                            components[i].offsetAnimationEnabled = false;
                            state = false;
                        }
                    }
                }
            }
            else
            {
                foreach (LevelSubcomponentSprite cachedComponent in uvLevelComponents)
                {
                    cachedComponent.offsetAnimationEnabled = true;
                }
                uvLevelComponents.Clear();
            }
            Debug.LogFormat("CHEATCODE Enable Level UV Animations: {0}", state);
        }
    }
}
