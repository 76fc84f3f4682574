/*
 * Holds the native state for unit formation grouping: group id, formation factor and density, the
 * unit ids allowed in formations, per-unit default group data, and their order of priority. Every
 * container is allocated as Persistent in the constructor, so Dispose must be called. Dispose
 * frees only the containers that report IsCreated. InitializeDefault refills the state from the
 * global formation group settings and the mission's unit configuration, and GetGroupIdJob advances
 * the shared group id in a job.
 */
using Attributes;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using static UI.Profiles;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Utility.NativeContainers
{
    public struct FormationEnvironmentContainer : System.IDisposable
    {
        /// <summary>
        /// Unit object ids in priority order; the single element allocated in the constructor is
        /// replaced by InitializeDefault with one entry per formation group item.
        /// </summary>
        public NativeArray<int> PriorityMap;
        public NativeReference<int> GroupId;
        public NativeReference<int2> FormationFactor;
        public NativeReference<float> FormationDensity;
        
        public NativeParallelHashSet<int> AvailableUnitMap;
        public NativeParallelHashSet<int> AlignUnitHashSet;
        public NativeParallelHashMap<int, FormationGroupObject> UnitMap;
        public NativeParallelHashMap<int, FormationRadiusData> UnitRadiusMap;
        public NativeParallelHashMap<int, FormationGroupObject> DefaultUnitMap;
        public NativeParallelHashMap<int, SquadFormationData> SquadFactorMap;

        public NativeParallelMultiHashMap<int, int> SubGroupMap;
        /// <summary>
        /// Total number of formation group items read by InitializeDefault; an object listed in
        /// several groups is counted once for each listing.
        /// </summary>
        public int UnitTypeCount;

        /// <summary>
        /// Values passed to the constructor; InitializeDefault copies them back into
        /// FormationFactor and FormationDensity.
        /// </summary>
        public readonly int2 DefaultFormationFactor;
        public readonly float DefaultFormationDensity;

        public FormationEnvironmentContainer(int groupIdValue, int2 formationFactorValue, float formationDensityValue)
        {
            // Allocation sizes are starting capacities only; the maps are filled later by
            // InitializeDefault and by other code.
            PriorityMap = new NativeArray<int>(1, Allocator.Persistent);
            AvailableUnitMap = new NativeParallelHashSet<int>(128, Allocator.Persistent);
            UnitMap = new NativeParallelHashMap<int, FormationGroupObject>(128, Allocator.Persistent);
            DefaultUnitMap = new NativeParallelHashMap<int, FormationGroupObject>(128, Allocator.Persistent);
            GroupId = new NativeReference<int>(Allocator.Persistent) { Value = groupIdValue };
            FormationFactor = new NativeReference<int2>(Allocator.Persistent) { Value = formationFactorValue };
            FormationDensity = new NativeReference<float>(Allocator.Persistent) { Value = formationDensityValue };
            UnitRadiusMap = new NativeParallelHashMap<int, FormationRadiusData>(1, Allocator.Persistent);
            SquadFactorMap = new NativeParallelHashMap<int, SquadFormationData>(10, Allocator.Persistent);
            AlignUnitHashSet = new NativeParallelHashSet<int>(128, Allocator.Persistent);
            SubGroupMap = new NativeParallelMultiHashMap<int, int>(128, Allocator.Persistent);
            UnitTypeCount = 0;
            DefaultFormationFactor = formationFactorValue;
            DefaultFormationDensity = formationDensityValue;
        }

        public static SquadFormationData CreateSquadData(int2 formationFactor, float formationDensity)
        {
            return new SquadFormationData(formationFactor, formationDensity);
        }
        
        [BurstCompile]
        public struct GetGroupIdJob : IJob
        {
            private NativeReference<int> _groupId;

            /// <summary>
            /// Schedules the increment after the singleton's write dependency and then registers
            /// the new handle as that dependency. Later work that goes through the same helpers for
            /// FormationEnvironmentSingleton therefore waits for the id to change. The job copies
            /// the container's NativeReference handle, so it writes the shared value.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, JobHandle jobHandle)
            {
                var container = system.GetSingleton<FormationEnvironmentSingleton>().Container;
                var job = new GetGroupIdJob { _groupId = container.GroupId };

                jobHandle = system.GetWriteDependency<FormationEnvironmentSingleton>(jobHandle);
                jobHandle = job.Schedule(jobHandle);
                system.AddWriteDependency<FormationEnvironmentSingleton>(jobHandle);
                return jobHandle;
            }

            public void Execute()
            {
                var result = _groupId.Value + 1;
                // Keeps ids positive: starting from int.MaxValue, the unchecked add wraps to
                // int.MinValue and the id becomes 1. A negative start value also ends at 1.
                if (result <= 0) result = 1;
                _groupId.Value = result;
            }
        }
        
        [ExcludeFromDocs]
        public void Dispose()
        {
            if (PriorityMap.IsCreated) PriorityMap.Dispose();
            if (AvailableUnitMap.IsCreated) AvailableUnitMap.Dispose();
            if (UnitMap.IsCreated) UnitMap.Dispose();
            if (DefaultUnitMap.IsCreated) DefaultUnitMap.Dispose();
            if (GroupId.IsCreated) GroupId.Dispose();
            if (FormationFactor.IsCreated) FormationFactor.Dispose();
            if (FormationDensity.IsCreated) FormationDensity.Dispose();
            if (UnitRadiusMap.IsCreated) UnitRadiusMap.Dispose();
            if (SquadFactorMap.IsCreated) SquadFactorMap.Dispose();
            if (AlignUnitHashSet.IsCreated) AlignUnitHashSet.Dispose();
            if (SubGroupMap.IsCreated) SubGroupMap.Dispose();
        }

        /// <summary>
        /// Resets the group id to 1 and the factor and density to their defaults, and clears the
        /// unit maps and the squad factors. It then rebuilds the available units, PriorityMap and
        /// DefaultUnitMap from settings.
        /// </summary>
        public void InitializeDefault(CurrentSettingsSingleton gameSettings)
        {
            GroupId.Value = 1;
            FormationFactor.Value = DefaultFormationFactor;
            FormationDensity.Value = DefaultFormationDensity;
            // AvailableUnitMap is cleared here, so ids from earlier calls do not remain.
            AvailableUnitMap.Clear();
            UnitMap.Clear();
            DefaultUnitMap.Clear();
            
            var formationGroupSettings = GameState.DefaultSettings.сommonConfiguration.globalSettings.data.formationGroupMoveSettings;
            var missionUnitConfiguration = gameSettings.missionDifficultyConfiguration.availableUnits;
            // A list with no entries counts the same as no configuration; a null list does as
            // well.
            var useMissionUnitConfiguration = missionUnitConfiguration != null && missionUnitConfiguration.unitReferences?.Count > 0;
            if (useMissionUnitConfiguration)
            {
                var availableUnitMapRefArray = missionUnitConfiguration.unitReferences;
                // For one particular mission and profile value, a copy of the list gets one extra
                // unit reference. The copy leaves the configured list unchanged.
                if (gameSettings.missionConfiguration.missionId == 57808652 && CurrentProfileData.specialValues.Contains(-265554580))
                {
                    var innerMissionEventsSettings = GameState.DefaultSettings.сommonConfiguration.globalSettings.data.innerMissionEventsSettings;
                    availableUnitMapRefArray = new(availableUnitMapRefArray)
                    {
                        new ObjectReference { objectId = innerMissionEventsSettings.mission9ShanharOnGiantPrefab }
                    };
                }
                foreach (var unit in availableUnitMapRefArray)
                {
                    AvailableUnitMap.Add(unit.objectId);
                }
            }

            var tempUnitMap = new System.Collections.Generic.List<FormationGroupObject>();

            // Priorities restart at 0 in each group and follow item order, so a group with items
            // a, b, c gives a 0, b 1, c 2.
            foreach (var group in formationGroupSettings.formationGroups)
            {
                var basePriority = 0;
                foreach (var groupObject in group.items)
                {
                    tempUnitMap.Add(new FormationGroupObject(group.groupId, groupObject.objectId, basePriority));
                    basePriority++;
                }
            }
            
            var initialFormationDataArray = tempUnitMap.ToArray();
            // PriorityMap is reallocated only when the item count changes, and otherwise it is
            // overwritten in place.
            if (!PriorityMap.IsCreated || PriorityMap.Length != initialFormationDataArray.Length)
            {
                if (PriorityMap.IsCreated) PriorityMap.Dispose();
                PriorityMap = new NativeArray<int>(initialFormationDataArray.Length, Allocator.Persistent);
            }
            
            for (var index = 0; index < initialFormationDataArray.Length; index++)
            {
                var element = initialFormationDataArray[index];
                // Without a mission unit list, every formation group item becomes available.
                if (!useMissionUnitConfiguration)
                {
                    AvailableUnitMap.Add(element.objectId);
                }
                PriorityMap[index] = element.objectId;
                // The indexer overwrites entries, so an object id that appears in several groups
                // keeps the data from its last occurrence.
                DefaultUnitMap[element.objectId] = element;
            }
            UnitTypeCount = initialFormationDataArray.Length;
            SquadFactorMap.Clear();
        }

        [System.Serializable]
        public readonly struct SquadFormationData
        {
            public readonly int2 formationFactor;
            public readonly float formationDensity;

            public SquadFormationData(int2 formationFactor, float formationDensity)
            {
                this.formationFactor = formationFactor;
                this.formationDensity = formationDensity;
            }
        }
    }
}
