/*
 * Keeps the player's settings in one ProfileData object, loaded lazily from a JSON file on the
 * first access through Data. Getters and setters read and write that object in memory, and a few
 * setters also apply the value to the engine right away. Nothing reaches disk until Save
 * serializes the whole object back through PlatformFileSystem. GetSaveData hands out the same live
 * object with its path for other writers.
 */
using System;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Rewired;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public static class PlayerProfile
    {
        /// <summary>
        /// File name only; the platform file system supplies the folder.
        /// </summary>
        public const string FILENAME = "profile.peltetix";

        /// <summary>
        /// Holds all the data that should eventually make it into the save file.
        /// </summary>
        [System.Serializable]
        public class ProfileData
        {
            // Audio
            public float audioMasterVolumeDB = 0f;
            public float audioMusicMasterVolumeDB = 0f;       // master volume control for background music (and possibly voice or chatter)
            public float audioSfxMasterVolumeDB = 0f;         // master volume control for sound effects

            // Tutorial
            public bool completedTutorial = false;

            // Graphics
            public int vsyncCount = 0;

            // Launcher Options
            public bool alwaysFastForwardInCombat = false;
            public bool alwaysRunOnMap = false;
            public bool instantCampingAnimations = false;
            public bool suppressMapChatter = false;

            // Updates
            public string newestViewedUpdateNoteID;

            // Controller
            public bool disableGamepadInput = false;

            // Save Slots
            public SaveSlotData[] saveSlotData = new SaveSlotData[3];
            /// <summary>
            /// Times are kept as tick counts in longs because JsonUtility does not serialize
            /// TimeSpan or DateTime.
            /// </summary>
            [System.Serializable]
            public struct SaveSlotData
            {
                /// <summary>
                /// Ticks of the elapsed TimeSpan; lastTimePlayed holds DateTime ticks.
                /// </summary>
                public long totalTimePlayed;
                public int rebellionCount;
                public long lastTimePlayed;
            }

            // Language
            public string displayLanguage = "en";

            // Player Settings
            public float screenShakeMultiplier = 1f;
            public int fastForwardSpeedCode = 1;

            // Game Settings
            public int targetFramerate = 60;
            public bool toggleShadows = true;
            public bool togglePostProcessing = true;
            public bool toggleFastForwardEffect = true;
            public bool runInBackground = true;
            public bool enableLetterboxArtwork = true;

            // Achievements
            public AchievementProfile achievementProfile = new AchievementProfile();

            /// <summary>
            /// Chooses the default display language from the current culture: zh-TW, zh-Hant and
            /// zh-CHT all become zh-TW, pt-BR is kept whole, and anything else uses its two-letter
            /// code, so en-US becomes en.
            /// </summary>
            public ProfileData()
            {
                CultureInfo currentCulture = CultureInfo.CurrentCulture;

                if (currentCulture != null)
                {
                    // need to manually map codes that don't have a two-letter equivalent; also ignore CHS and CHT variants
                    if (currentCulture.Name.Equals("zh-TW") || currentCulture.Name.Equals("zh-Hant") || currentCulture.Name.Equals("zh-CHT"))
                    {
                        displayLanguage = "zh-TW";
                    }
                    // any other language variations with 3+ letter codes should be listed here; otherwise, just use the two-letter code
                    else if (currentCulture.Name.Equals("pt-BR"))
                    {
                        displayLanguage = currentCulture.Name;
                    }
                    else
                    {
                        displayLanguage = currentCulture.TwoLetterISOLanguageName;
                    }
                }
            }
        }

        /// <summary>
        /// The loaded profile; null until the first read of Data, then kept for the rest of the
        /// process.
        /// </summary>
        private static ProfileData data;

        /// <summary>
        /// Reading this triggers the profile load, like any other accessor.
        /// </summary>
        public static AchievementProfile Achievements => Data.achievementProfile;

        /// <summary>
        /// Static only and not part of ProfileData, so it is never saved and resets on each run.
        /// </summary>
        public static bool HasPlayedIntroVideo { get; set; }

        /// <summary>
        /// Loads once. An existing file is parsed and a missing one yields defaults. Any read or
        /// parse exception is logged and also yields defaults, which the next Save then writes over
        /// the old file.
        /// </summary>
        private static ProfileData Data
        {
            get
            {
                if (data != null)
                {
                    return data;
                }

                try
                {
                    string path = GetSavePath();

                    if (PlatformFileSystem.Exists(path))
                    {
                        data = JsonUtility.FromJson<ProfileData>(PlatformFileSystem.ReadAllText(path));
                    }
                    else
                    {
                        data = new ProfileData();
                    }
                }
                catch (Exception ex)
                {
                    // Logged rather than rethrown, so callers of any accessor never see a load
                    // exception.
                    Debug.LogException(ex);

                    data = new ProfileData();
                }

                return data;
            }
        }

        // SAVE SLOT HANDLER
        public static void GetSaveSlotInfo(int slot, out TimeSpan totalTimePlayed, out int rebellionCount, out DateTime lastTimePlayed)
        {
            // Recreates three empty slots if the array is null.
            if (Data.saveSlotData == null)
            {
                Data.saveSlotData = new ProfileData.SaveSlotData[3];
            }

            // The slot must index the array or this throws; an unused slot gives a zero TimeSpan
            // and DateTime.MinValue, because both come from a tick value of 0.
            totalTimePlayed = new TimeSpan(Data.saveSlotData[slot].totalTimePlayed);
            rebellionCount = Data.saveSlotData[slot].rebellionCount;
            lastTimePlayed = new DateTime(Data.saveSlotData[slot].lastTimePlayed);
        }

        public static void SetSaveSlotInfo(int slot, TimeSpan totalTimePlayed, int rebellionCount, DateTime lastTimePlayed)
        {
            if (Data.saveSlotData == null)
            {
                // The same guard as in GetSaveSlotInfo, so writing a slot also works on a null
                // array.
                Data.saveSlotData = new ProfileData.SaveSlotData[3];
            }

            // Replaces the whole slot struct; the change reaches disk only on the next Save.
            Data.saveSlotData[slot] = new ProfileData.SaveSlotData
            {
                totalTimePlayed = totalTimePlayed.Ticks,
                rebellionCount = rebellionCount,
                lastTimePlayed = lastTimePlayed.Ticks
            };
        }

        // AUDIO VOLUME HANDLERS
        public static float GetAudioMasterVolume()
        {
            // Every getter goes through Data, so the first call to any of them performs the load.
            return Data.audioMasterVolumeDB;
        }

        /// <summary>
        /// Stored as given, with no range check; callers decide how the decibel value is applied.
        /// </summary>
        public static void SetAudioMasterVolume(float volumeDB)
        {
            Data.audioMasterVolumeDB = volumeDB;
        }

        /// <summary>
        /// Music and sound effect volumes are stored separately from the master volume and are
        /// likewise not applied here.
        /// </summary>
        public static float GetMusicMasterVolume()
        {
            return Data.audioMusicMasterVolumeDB;
        }

        public static void SetMusicMasterVolume(float volumeDB)
        {
            Data.audioMusicMasterVolumeDB = volumeDB;
        }

        public static float GetSfxMasterVolume()
        {
            return Data.audioSfxMasterVolumeDB;
        }

        public static void SetSfxMasterVolume(float volumeDB)
        {
            Data.audioSfxMasterVolumeDB = volumeDB;
        }

        // LOCALIZATION SETTING HANDLERS
        public static string GetDisplayLanguage()
        {
            return Data.displayLanguage;
        }

        /// <summary>
        /// Stored without validation; any culture name string is accepted.
        /// </summary>
        public static void SetDisplayLangauge(string cultureInfoName)
        {
            Data.displayLanguage = cultureInfoName;
        }

        // TUTORIAL TRACKING HANDLERS
        public static bool HasCompletedTutorial()
        {
            return Data.completedTutorial;
        }

        public static void SetCompletedTutorial(bool value)
        {
            Data.completedTutorial = value;
        }

        // PLAYER SETTING HANDLERS
        public static float GetScreenShakeMultiplier()
        {
            return Data.screenShakeMultiplier;
        }

        public static void SetScreenShakeMultiplier(float value)
        {
            Data.screenShakeMultiplier = value;
        }

        public static int GetFastForwardSpeed()
        {
            return Data.fastForwardSpeedCode;
        }

        public static void SetFastForwardSpeed(int value)
        {
            Data.fastForwardSpeedCode = value;
        }

        public static bool GetRunInBackground()
        {
            return Data.runInBackground;
        }

        public static void SetRunInBackground(bool value)
        {
            Data.runInBackground = value;
            // Also applied to the running application at once, not only stored.
            Application.runInBackground = value;
        }

        public static bool GetDisableGamepadInput()
        {
            return Data.disableGamepadInput;
        }

        public static void SetDisableGamepadInput(bool value)
        {
            Data.disableGamepadInput = value;
        }

        public static bool GetAlwaysFastForwardInCombat()
        {
            return Data.alwaysFastForwardInCombat;
        }

        public static void SetAlwaysFastForwardInCombat(bool value)
        {
            Data.alwaysFastForwardInCombat = value;
        }

        public static bool GetAlwaysRunOnMap()
        {
            return Data.alwaysRunOnMap;
        }

        public static void SetAlwaysRunOnMap(bool value)
        {
            Data.alwaysRunOnMap = value;
        }

        public static bool GetInstantCampingAnimations()
        {
            return Data.instantCampingAnimations;
        }

        public static void SetInstantCampingAnimations(bool value)
        {
            Data.instantCampingAnimations = value;
        }

        public static bool GetSuppressMapChatter()
        {
            return Data.suppressMapChatter;
        }

        public static void SetSuppressMapChatter(bool value)
        {
            Data.suppressMapChatter = value;
        }

        public static int GetVsyncCount()
        {
            return Data.vsyncCount;
        }

        public static void SetVsyncCount(int value)
        {
            Data.vsyncCount = value;
            // Applied to QualitySettings at once as well as stored.
            QualitySettings.vSyncCount = value;
        }

        public static int GetTargetFramerate()
        {
            return Data.targetFramerate;
        }

        public static void SetTargetFramerate(int value)
        {
            Data.targetFramerate = value;
            // Applied at once; the stored value is what Save persists.
            Application.targetFrameRate = value;
        }

        public static bool GetToggleShadows()
        {
            return Data.toggleShadows;
        }

        public static ShadowQuality GetToggleShadowsAsQuality()
        {
            // Maps the flag to hard shadows when it is on and to no shadows when it is off.
            return Data.toggleShadows ? ShadowQuality.HardOnly : ShadowQuality.Disable;
        }

        public static void SetToggleShadows(bool value)
        {
            Data.toggleShadows = value;
            // Reads back through GetToggleShadowsAsQuality after storing, so the stored flag and
            // the quality setting cannot disagree.
            QualitySettings.shadows = GetToggleShadowsAsQuality();
        }

        public static bool GetTogglePostProcessing()
        {
            return Data.togglePostProcessing;
        }

        public static void SetTogglePostProcessing(bool value)
        {
            // Only stored; nothing here applies it, so readers must query it.
            Data.togglePostProcessing = value;
        }

        public static bool GetToggleFastForwardEffect()
        {
            return Data.toggleFastForwardEffect;
        }

        public static void SetToggleFastForwardEffect(bool value)
        {
            Data.toggleFastForwardEffect = value;
        }

        public static string GetNewestViewedUpdateNoteID()
        {
            return Data.newestViewedUpdateNoteID;
        }

        public static void SetNewestViewedUpdateNoteID(string id)
        {
            // Any string is stored, including null.
            Data.newestViewedUpdateNoteID = id;
        }

        public static bool GetEnableLetterboxArtwork()
        {
            return Data.enableLetterboxArtwork;
        }

        public static void SetEnableLetterboxArtwork(bool value)
        {
            Data.enableLetterboxArtwork = value;
        }

        // SAVE GAME OPERATIONS
        public static void Save()
        {
            try
            {
                // Creates the folder if needed so that the first save succeeds.
                string path = GetSavePath(createDirectory: true);
                // The second argument asks for indented, human-readable JSON.
                string contents = JsonUtility.ToJson(Data, true);
                // Failures are logged and swallowed, and the in-memory profile stays as it was.
                PlatformFileSystem.WriteAllText(path, contents);
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        private static string GetSavePath(bool createDirectory = false)
        {
            // Both load and save build the path here, so they always agree on the file.
            return PlatformFileSystem.GetPlayerProfilePath(FILENAME, createDirectory);
        }

        /// <summary>
        /// Returns the live profile together with its path, creating the folder, for code that
        /// writes the profile itself.
        /// </summary>
        public static void GetSaveData(out PlayerProfile.ProfileData data, out string path)
        {
            // Assigns the cached object itself, not a copy, so later setter calls change what the
            // caller holds.
            data = Data;
            path = GetSavePath(createDirectory: true);
        }
    }
}
