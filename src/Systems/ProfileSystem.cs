/*
 * Writes the player profile to disk without blocking the game loop. Late in each simulation frame,
 * a pending save request or a failed earlier save causes a background thread to start, unless one
 * is still running. That thread serializes a clone of the profile data to profileData.json. If an
 * exception occurs, a static retry flag is set, and the next update starts another save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Entities;
using UI;
using UnityEngine;
using Utility;

namespace Systems
{
    [UpdateInGroup(typeof(LateSimulationSystemGroup), OrderLast = true)]
    public class ProfileSystem : SystemBase
    {
        /// <summary>
        /// Static because the background thread sets it when a save fails, and OnUpdate reads it to
        /// start another attempt.
        /// </summary>
        private static bool _retrySave;
        private Thread _saveThread;

        protected override void OnUpdate()
        {
            if (!Profiles.SaveRequest && !_retrySave)
                return;

            // Returns before clearing any flag, so a request made during a running save waits and
            // runs once the thread ends.
            if (_saveThread is {IsAlive: true})
                return;

            // All values are read on the main thread before the flags are reset. The thread works
            // on the clone, not on CurrentProfileData.
            var presetData = Profiles.CurrentProfileData.Clone();
            var profileName = Profiles.ProfileName;
            var currentProfilePath = Profiles.CurrentProfilePath;
            var removeDuplicatesOnSave = Profiles.RemoveDuplicatesOnSave;

            _retrySave = false;
            Profiles.SaveRequest = false;
            Profiles.RemoveDuplicatesOnSave = false;

            _saveThread = new Thread(() =>
            {
                SaveProfile(presetData, profileName, currentProfilePath, removeDuplicatesOnSave);
            });
            _saveThread.Start();
        }

        private void SaveProfile(ProfileData profileData, 
                                 string profileName, 
                                 string currentProfilePath, 
                                 bool removeDuplicatesOnSave)
        {
            try
            {
                // Returns without setting _retrySave, so a save with no name or a missing folder
                // is dropped, not repeated.
                if (string.IsNullOrEmpty(profileName) || !System.IO.Directory.Exists(currentProfilePath))
                    return;

                if (removeDuplicatesOnSave)
                    RemoveDuplicates(profileData);

                // If serialization reports failure, nothing is written and no retry is set.
                if (JSONSafe.SerializeObject(profileData, out var jsonOutput))
                    System.IO.File.WriteAllText($"{currentProfilePath}/profileData.json", jsonOutput);
            }
            catch (ThreadAbortException)
            {
                // An aborted thread ends quietly and does not schedule a retry.
                return;
            }
            catch (Exception e)
            {
                _retrySave = true;
                Debug.LogError(e.Message + " \n\r " + e.StackTrace);
            }
        }

        private static void RemoveDuplicates(ProfileData profileData)
        {
            // The first two lists are used without a null check. hiddenMissionIds and
            // specialValues become empty lists when they are null.
            profileData.completedMissionIds = profileData.completedMissionIds.Distinct().ToList();
            profileData.disabledMissionIds = profileData.disabledMissionIds.Distinct().ToList();
            profileData.hiddenMissionIds = profileData.hiddenMissionIds?.Distinct().ToList() ?? new();
            profileData.specialValues = profileData.specialValues?.Distinct().ToList() ?? new();

            // Merges all entries with the same id into one. For example, {A,[0,1]} and {A,[1,2]}
            // become {A,[0,1,2]}. Entries whose id is not in completedMissionIds stay untouched.
            foreach (var id in profileData.completedMissionIds)
            {
                var aggregatedData = new ProfileData.CompletedMissionData {id = id, difficultyIndexes = new()};
                var aggregatedIndexes = profileData.completedMissionsData
                                                   .Where(d => d.id == id)
                                                   .Select(data => data.difficultyIndexes.Distinct())
                                                   .Aggregate(new List<int>(), (finalList, rawData) => finalList.Union(rawData).Distinct().ToList());

                aggregatedData.difficultyIndexes.AddRange(aggregatedIndexes.Distinct());

                // The merged entry is appended at the end, so the list order changes. An id whose
                // entries hold no indexes loses its entries entirely.
                profileData.completedMissionsData.RemoveAll(d => d.id == id);

                if (aggregatedData.difficultyIndexes.Count > 0)
                    profileData.completedMissionsData.Add(aggregatedData);
            }
        }
    }
}
