using System;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// The game's access to save files, through the file system of the platform it runs on.
    /// </summary>
    public static class PlatformFileSystem
    {
        /// <summary>
        /// Where the background save of a game stands.
        /// </summary>
        public enum SaveState
        {
            Waiting,
            Saving,
            Saved
        }

        private static IFileSystem fileSystem;

        public static void Initialize()
        {
            // Repeat calls do nothing while a file system exists, so the quitting handler is only
            // subscribed once.
            if (fileSystem == null)
            {
                fileSystem = new StandaloneFileSystem();
                fileSystem.Initialize();
                UnityEngine.Application.quitting += Deinitialize;
            }
        }

        /// <summary>
        /// On quitting: the pending background save is written, then the file system stops.
        /// </summary>
        public static void Deinitialize()
        {
            // Unsubscribing first lets Deinitialize be called directly and still not run a second
            // time on quit. Calling it with no file system only clears the handler.
            UnityEngine.Application.quitting -= Deinitialize;
            fileSystem?.Deinitialize();
            fileSystem = null;
        }

        public static void Update()
        {
            // Every forwarding member needs Initialize to have run and Deinitialize not to have
            // run since; otherwise the field is null and the call throws.
            fileSystem.Update();
        }

        public static string GetSavegamePath(string filename, bool createDirectory = false)
        {
            return fileSystem.GetSavegamePath(filename, createDirectory);
        }

        public static string GetPlayerProfilePath(string filename, bool createDirectory = false)
        {
            return fileSystem.GetPlayerProfilePath(filename, createDirectory);
        }

        public static DateTime GetLastModified(string path)
        {
            return fileSystem.GetLastModified(path);
        }

        public static bool Exists(string path)
        {
            return fileSystem.Exists(path);
        }

        public static string ReadAllText(string path)
        {
            return fileSystem.ReadAllText(path);
        }

        public static void WriteAllText(string path, string contents)
        {
            fileSystem.WriteAllText(path, contents);
        }

        /// <summary>
        /// Writes the game save in the background, together with the player profile (its save slot info).
        /// </summary>
        public static void WriteTextAsync(string path, SRRWGameSave savegameData)
        {
            // The profile is read now, when the save is queued, so the background write pairs this
            // game save with the profile as it stands at this moment.
            PlayerProfile.GetSaveData(out var profileData, out var profilePath);
            fileSystem.WriteSavegameAsync(path, savegameData, profilePath, profileData);
        }

        public static void Delete(string path)
        {
            fileSystem.Delete(path);
        }
    }
}
