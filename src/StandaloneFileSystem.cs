/*
 * Desktop file access for saves and the profile, with both kept in a fixed subfolder of the user's
 * Documents folder. Synchronous writes go to a temporary file that then replaces the target.
 * Asynchronous saves go to one low-priority background thread that polls a shared state every 5
 * ms. While a save is pending, a ManualResetEventSlim stays unset; this blocks reads and makes
 * other writes return without writing. Initialize must run before WriteSavegameAsync, and
 * Deinitialize lets a pending save finish before the thread stops.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine;
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public sealed class StandaloneFileSystem : IFileSystem
    {
        private const int TIME_BETWEEN_SAVING = 5;

        private StandaloneSaveTask saveTask;

        private Thread saveThread;

        /// <summary>
        /// Volatile so the save thread sees the stop request from Deinitialize.
        /// </summary>
        private volatile bool saveLoopRunning;

        /// <summary>
        /// Starts set, meaning no save is pending; Prepare resets it and Write sets it again.
        /// </summary>
        private readonly ManualResetEventSlim waitHandle = new ManualResetEventSlim(true);

        /// <summary>
        /// Shared by both threads: the main thread sets Saving, the save thread sets Saved, and
        /// Update returns it to Waiting.
        /// </summary>
        private PlatformFileSystem.SaveState saveState;

        public void Initialize()
        {
            // A repeated Initialize keeps the running thread but replaces the save task.
            if (saveThread == null)
            {
                saveLoopRunning = true;
                saveThread = new Thread(SaveLoop);
                saveThread.Priority = ThreadPriority.Lowest;
                saveThread.Start();
            }

            saveTask = new StandaloneSaveTask();
        }

        public void Deinitialize()
        {
            if (saveThread != null)
            {
                // The loop also keeps running while a save is still marked Saving, so Join waits
                // for that write.
                saveLoopRunning = false;
                saveThread.Join();
            }
            saveThread = null;
            saveTask = null;
        }

        public string GetSavegamePath(string filename, bool createDirectory = false)
        {
            // Profile and savegame paths resolve to the same folder; only the file name differs.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine("Star Renegades", filename));

            if (createDirectory && !Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            return path;
        }

        public string GetPlayerProfilePath(string filename, bool createDirectory = false)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Path.Combine("Star Renegades", filename));

            if (createDirectory && !Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            return path;
        }

        public DateTime GetLastModified(string path)
        {
            return File.GetLastWriteTime(path);
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public string ReadAllText(string path)
        {
            // Blocks the caller until any pending asynchronous save has finished writing.
            waitHandle.Wait();

            return File.ReadAllText(path);
        }

        public void WriteAllText(string path, string contents)
        {
            // Skipped while a save is still being written.
            if (!waitHandle.IsSet)
            {
                return;
            }

            // Writes beside the target with the extension changed, for example profile.peltetix to
            // profile.mditemp, then deletes the old file and moves the new one into place.
            string temp = Path.ChangeExtension(path, "mditemp");
            File.WriteAllText(temp, contents);

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(temp, path);
        }

        public void WriteSavegameAsync(string path, SRRWGameSave savegameData, string playerProfilePath, PlayerProfile.ProfileData playerProfileData)
        {
            // Skipped while a save is still being written.
            if (!waitHandle.IsSet)
            {
                return;
            }

            // Prepare resets the handle before the state turns to Saving, so the gate is closed
            // before the save thread can start writing.
            saveTask.Prepare(path, savegameData, playerProfilePath, playerProfileData, waitHandle);
            saveState = PlatformFileSystem.SaveState.Saving;
        }

        public void Delete(string path)
        {
            File.Delete(path);
        }

        public void Update()
        {
            if (saveState == PlatformFileSystem.SaveState.Saved)
            {
                saveState = PlatformFileSystem.SaveState.Waiting;
            }
        }

        private void SaveLoop()
        {
            while (saveLoopRunning || saveState == PlatformFileSystem.SaveState.Saving)
            {
                if (saveState == PlatformFileSystem.SaveState.Saving)
                {
                    // The state flips to Saved before the write starts, so Saved does not mean the
                    // files are finished; the handle marks completion.
                    saveState = PlatformFileSystem.SaveState.Saved;
                    saveTask.Write();
                }
                else
                {
                    // Polls every 5 ms while idle.
                    Thread.Sleep(5);
                }
            }
        }

        private sealed class StandaloneSaveTask
        {
            private string savegamePath;

            private SRRWGameSave savegameData;

            private string profilePath;

            private PlayerProfile.ProfileData profileData;

            private ManualResetEventSlim waitHandle;

            public void Prepare(string savegamePath, SRRWGameSave savegameData, string profilePath, PlayerProfile.ProfileData profileData, ManualResetEventSlim waitHandle)
            {
                this.savegamePath = savegamePath;
                this.savegameData = savegameData;
                this.profilePath = profilePath;
                this.profileData = profileData;
                this.waitHandle = waitHandle;

                // Closes the gate on the caller's thread, before the save thread runs.
                this.waitHandle.Reset();
            }

            public void Write()
            {
                try
                {
                    // The profile is written before the savegame; a null argument skips that file.
                    if (profileData != null)
                    {
                        string json = JsonUtility.ToJson(profileData);
                        string temp = Path.ChangeExtension(profilePath, "mditemp");

                        using (StreamWriter writer = new StreamWriter(temp))
                        {
                            writer.Write(json);
                        }

                        if (File.Exists(profilePath))
                        {
                            File.Delete(profilePath);
                        }

                        File.Move(temp, profilePath);
                    }

                    if (savegameData != null)
                    {
                        string json = JsonUtility.ToJson(savegameData);
                        string temp = Path.ChangeExtension(savegamePath, "mditemp");

                        using (StreamWriter writer = new StreamWriter(temp))
                        {
                            writer.Write(json);
                        }

                        if (File.Exists(savegamePath))
                        {
                            File.Delete(savegamePath);
                        }

                        File.Move(temp, savegamePath);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                // Runs after the catch as well, so the gate reopens even when a write fails.
                waitHandle.Set();
            }
        }
    }
}
