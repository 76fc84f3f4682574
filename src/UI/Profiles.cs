using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using ScriptableObjectDefinitions;
using UnityEngine;
using Utility;

namespace UI
{
    /// <summary>
    /// Player profiles on disk. Each profile is a folder under ProfilesPath named after the
    /// profile; it holds profileData.json (written by ProfileSystem when SaveRequest is set) and
    /// the profile's saves, each with a ".dat" header next to it. The selected profile's name is
    /// kept in a file in the profiles folder so the game reopens it.
    /// </summary>
    public static class Profiles
    {
        private const string LastProfileFileName = "lastProfile.txt";
        private const string ProfileDataFileName = "profileData.json";

        private static ProfileData _currentProfileData;

        /// <summary>
        /// Set to have ProfileSystem write the current profile on its next update.
        /// </summary>
        public static bool SaveRequest;

        /// <summary>
        /// Set with SaveRequest to have duplicate mission entries merged when the profile is
        /// written.
        /// </summary>
        public static bool RemoveDuplicatesOnSave;

        public static string ProfileName { get; private set; }

        public static string ProfilesPath => Application.persistentDataPath + "/DNOPersistentData/";

        public static string CurrentProfilePath => ProfilesPath + ProfileName + "/";

        private static string LastProfilePath => ProfilesPath + LastProfileFileName;

        public static bool HasProfile => !string.IsNullOrEmpty(ProfileName);

        /// <summary>
        /// The selected profile's data; a fresh profile when none is selected or loaded yet.
        /// </summary>
        public static ProfileData CurrentProfileData
        {
            get => _currentProfileData ??= new ProfileData();
            set => _currentProfileData = value;
        }

        /// <summary>
        /// Creates the profiles folder and opens the profile used last time. Returns whether a
        /// profile is open, so its saves can be brought up to date.
        /// </summary>
        public static bool Init(CommonConfigurationDefinition commonConfiguration)
        {
            Directory.CreateDirectory(ProfilesPath);
            var lastProfile = File.Exists(LastProfilePath) ? File.ReadAllText(LastProfilePath).Trim() : string.Empty;
            if (string.IsNullOrEmpty(lastProfile) || !Directory.Exists(ProfilesPath + lastProfile))
            {
                ProfileName = null;
                return false;
            }
            SelectProfile(lastProfile, true);
            return true;
        }

        public static bool IsFileNameValid(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName) &&
                   fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Creates the folder of a new profile with empty progress and opens it.
        /// </summary>
        public static void CreateNewProfile(string profileName)
        {
            Directory.CreateDirectory(ProfilesPath + profileName);
            ProfileName = profileName;
            CurrentProfileData = new ProfileData();
            File.WriteAllText(LastProfilePath, profileName);
            SaveProfileToJson();
        }

        /// <summary>
        /// Opens a profile and reads its data; a profile without readable data starts with empty
        /// progress. Unless isInit, the choice is remembered for the next start.
        /// </summary>
        public static void SelectProfile(string profileName, bool isInit)
        {
            ProfileName = profileName;
            var dataPath = CurrentProfilePath + ProfileDataFileName;
            CurrentProfileData = File.Exists(dataPath) &&
                                 JSONSafe.DeserializeObject(File.ReadAllText(dataPath), out ProfileData data)
                ? data
                : new ProfileData();
            if (!isInit)
            {
                File.WriteAllText(LastProfilePath, profileName);
            }
        }

        /// <summary>
        /// Deletes a profile with its saves; removing the open profile leaves none open.
        /// </summary>
        public static void RemoveProfile(string profileName)
        {
            if (Directory.Exists(ProfilesPath + profileName))
            {
                Directory.Delete(ProfilesPath + profileName, true);
            }
            if (profileName != ProfileName)
            {
                return;
            }
            ProfileName = null;
            CurrentProfileData = new ProfileData();
            File.Delete(LastProfilePath);
        }

        /// <summary>
        /// Drops the open profile when its folder is gone.
        /// </summary>
        public static void ValidateCurrentProfile()
        {
            if (HasProfile && Directory.Exists(CurrentProfilePath))
            {
                return;
            }
            ProfileName = null;
            CurrentProfileData = new ProfileData();
        }

        /// <summary>
        /// Asks ProfileSystem to write the current profile, merging duplicate mission entries
        /// when removeDuplicates is set.
        /// </summary>
        public static void SaveProfileToJson(bool removeDuplicates = false)
        {
            SaveRequest = true;
            RemoveDuplicatesOnSave |= removeDuplicates;
        }

        /// <summary>
        /// Brings the open profile's save headers up to date: each header is read and written
        /// back in the current form. progress goes from 0 to 1, then onDone runs.
        /// </summary>
        public static void ProcessUpdateSaves(bool isInit, Action onDone, Action<float> progress)
        {
            if (HasProfile && Directory.Exists(CurrentProfilePath))
            {
                var headers = new DirectoryInfo(CurrentProfilePath).GetFiles("*.dat");
                for (var i = 0; i < headers.Length; i++)
                {
                    var saveName = Path.GetFileNameWithoutExtension(headers[i].Name);
                    if (GetHeaderFromSave(saveName, out var header))
                    {
                        SaveProfileToHeader(saveName, header);
                    }
                    progress?.Invoke((i + 1f) / headers.Length);
                }
            }
            progress?.Invoke(1f);
            onDone?.Invoke();
        }

        /// <summary>
        /// Reads the header of a save of the open profile.
        /// </summary>
        public static bool GetHeaderFromSave(string saveName, out ProfileSaveHeader header)
        {
            header = default;
            var path = CurrentProfilePath + saveName + SaveHeaderExtension;
            if (!HasProfile || !File.Exists(path))
            {
                return false;
            }
            return JSONSafe.DeserializeObject(File.ReadAllText(path), out header) && header.profileData != null;
        }

        /// <summary>
        /// Writes the header of a save of the open profile.
        /// </summary>
        public static void SaveProfileToHeader(string saveName, ProfileSaveHeader header)
        {
            if (!HasProfile)
            {
                return;
            }
            Directory.CreateDirectory(CurrentProfilePath);
            if (JSONSafe.SerializeObject(header, out var json))
            {
                File.WriteAllText(CurrentProfilePath + saveName + SaveHeaderExtension, json);
            }
        }

        /// <summary>
        /// Writes the header next to the save file at savePath (the header file is savePath plus
        /// the header extension), leaving the opened file in profileFileHandle for the caller to
        /// close. The header is stored as JSON, like the one GetHeaderFromSave reads, whatever
        /// formatter the caller passes.
        /// </summary>
#pragma warning disable SYSLIB0011 // the callers hand over their formatter; it is not used here
        public static void SaveProfileToHeader(out FileStream profileFileHandle, StringBuilder savePath,
            BinaryFormatter formatter, ProfileSaveHeader header)
#pragma warning restore SYSLIB0011
        {
            profileFileHandle = File.Open(savePath + SaveHeaderExtension, FileMode.Create, FileAccess.ReadWrite,
                FileShare.ReadWrite);
            if (!JSONSafe.SerializeObject(header, out var json))
            {
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(json);
            profileFileHandle.Write(bytes, 0, bytes.Length);
            profileFileHandle.Flush();
        }

        /// <summary>
        /// Takes the campaign progress (finished, disabled and hidden missions and special
        /// values) stored with a save into the open profile, so the map shows the state of that
        /// save.
        /// </summary>
        public static void RefreshMapDataForLoadingSave(string saveName)
        {
            if (!GetHeaderFromSave(saveName, out var header))
            {
                return;
            }
            var data = CurrentProfileData;
            data.completedMissionIds = header.profileData.completedMissionIds?.ToList() ?? new();
            data.disabledMissionIds = header.profileData.disabledMissionIds?.ToList() ?? new();
            data.hiddenMissionIds = header.profileData.hiddenMissionIds?.ToList() ?? new();
            data.specialValues = header.profileData.specialValues?.ToList() ?? new();
            SaveProfileToJson();
        }

        private static string SaveHeaderExtension => global::Systems.SaveLoadSystem.ProfileHeaderFileExtension;
    }
}
