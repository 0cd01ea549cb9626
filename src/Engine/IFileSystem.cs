using System;

namespace Peltetix.SRRW.Engine
{
    /// <summary>
    /// A platform's file storage for save games and the player profile (see <see cref="PlatformFileSystem"/>).
    /// </summary>
    public interface IFileSystem
    {
        void Initialize();
        void Deinitialize();
        void Update();

        string GetSavegamePath(string filename, bool createDirectory = false);
        string GetPlayerProfilePath(string filename, bool createDirectory = false);
        DateTime GetLastModified(string path);
        bool Exists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string contents);
        /// <summary>
        /// Returns void, so callers get no handle to wait on or to observe failure; the player
        /// profile is passed along with the save.
        /// </summary>
        void WriteSavegameAsync(string path, SRRWGameSave savegameData, string playerProfilePath, PlayerProfile.ProfileData playerProfileData);
        void Delete(string path);
    }
}
