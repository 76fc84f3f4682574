/*
 * Holds shared formation state in a native container attached to a singleton entity, and fills it
 * when a game is started or loaded. Instantiate must run first, because every later call fetches
 * the singleton and throws if it is missing. Both initializers then follow the same order: they
 * set container defaults, build the sub-group map, apply the current profile preset through
 * ApplyPresetJob, and store per-unit radius data read from prefab components. Loading also
 * restores the global factor, the density and the per-squad overrides, which GetSaveData writes
 * back out. ResolveProfilePresets patches profile presets on the managed side so that each
 * non-empty preset lists every unit from the settings' formation groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using UI;
using static UI.Profiles;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.NativeContainers;

namespace Components.SharedContainerSingletons
{
    public class FormationEnvironmentSingleton : SharedNativeHandler<FormationEnvironmentContainer>
    {
        /// <summary>
        /// Creates the container once, seeded with the factor and density from the army move
        /// settings. A second call logs an error and returns without touching the existing
        /// singleton.
        /// </summary>
        public static void Instantiate(SystemBase system, CurrentSettingsSingleton gameSettings)
        {
            if (system.HasSingleton<FormationEnvironmentSingleton>())
            {
                Debug.LogError("Instantiate duplicate formation singleton.");
                return;
            }

            var defaultFormationFactor = gameSettings.globalSettings.data.armyMoveSettings.formationFactor;
            var defaultFormationSpace = gameSettings.globalSettings.data.armyMoveSettings.formationDensity;
            var singleton = new FormationEnvironmentSingleton()
            {
                Container = new FormationEnvironmentContainer(1, defaultFormationFactor, defaultFormationSpace)
            };
            
            SharedNativeContainersUtility.CreateSharedContainer<FormationEnvironmentContainer, FormationEnvironmentSingleton>(system.EntityManager, singleton);
        }

        public static void NewGameInitialize(
            SystemBase system, 
            NativeParallelHashMap<int, Entity> prefabsMap,
            CurrentSettingsSingleton gameSettings)
        {
            // Throws InvalidOperationException if Instantiate has not run.
            var singleton = GetSingleton(system);
            
            // Defaults come first because ApplyPresetJob falls back to DefaultUnitMap and
            // InitializeFormationMaps walks DefaultUnitMap.
            singleton.Container.InitializeDefault(gameSettings);
            
            singleton.LoadSubGroupMap(gameSettings);
            
            // Runs synchronously on the calling thread, so UnitMap, PriorityMap and
            // AlignUnitHashSet are ready when this returns.
            ApplyPresetJob.Run(singleton, CurrentProfileData.currentPresetId);

            // Radius data is stored for every unit in DefaultUnitMap, not only for the units named
            // in the active preset.
            InitializeFormationMaps.Run(
                system,
                singleton.Container,
                prefabsMap);
        }
        
        public static void LoadGameInitialize(
            SystemBase system,
            FormationSaveData saveData, 
            NativeParallelHashMap<int, Entity> prefabsMap,
            CurrentSettingsSingleton gameSettings)
        {
            var singleton = GetSingleton(system);
            
            singleton.Container.InitializeDefault(gameSettings);
            
            singleton.LoadSubGroupMap(gameSettings);
            
            ApplyPresetJob.Run(singleton, CurrentProfileData.currentPresetId);
            
            InitializeFormationMaps.Run(
                system,
                singleton.Container,
                prefabsMap);
            
            // math.all is true only when every component is nonzero, so a saved factor such as (1,
            // 0) is replaced by the default factor.
            singleton.Container.FormationFactor.Value =  math.all(saveData.currentFormationFactor) 
                ? saveData.currentFormationFactor 
                : singleton.Container.DefaultFormationFactor;
            // A saved density within float.Epsilon of zero is treated as absent and replaced by
            // the default density.
            singleton.Container.FormationDensity.Value = math.abs(saveData.currentFormationDensity) > float.Epsilon ? 
                saveData.currentFormationDensity
                : singleton.Container.DefaultFormationDensity;
            
            // With no per-squad entries, the squad map keeps whatever the initialization steps
            // above left in it.
            if (saveData.squadStoredFormationFactors == null || saveData.squadStoredFormationFactors.Length <= 0)
            {
                return;
            }

            foreach (var item in saveData.squadStoredFormationFactors)
            {
                var data =FormationEnvironmentContainer.CreateSquadData(
                    item.formationFactor, 
                    item.formationDensity);

                // The indexer overwrites an existing entry, so if a squad flag appears twice the
                // later item wins.
                singleton.Container.SquadFactorMap[item.squadFlag] = data;
            }
        }

        public static FormationSaveData GetSaveData(SystemBase system)
        {
            var container = GetSingleton(system).Container;
            // Allocated with Allocator.Temp and copied into managed arrays below, so nothing
            // native escapes this call.
            var items = container.SquadFactorMap.GetKeyValueArrays(Allocator.Temp);
            var saveData = new FormationSaveData()
            {
                currentFormationFactor = container.FormationFactor.Value,
                currentFormationDensity = container.FormationDensity.Value,
                squadStoredFormationFactors = new FormationSquadSaveData[items.Length]
            };

            for (int i = 0; i < items.Length; i++)
            {
                saveData.squadStoredFormationFactors[i] = new FormationSquadSaveData()
                {
                    squadFlag = items.Keys[i],
                    formationFactor = items.Values[i].formationFactor,
                    formationDensity = items.Values[i].formationDensity
                };
            }

            return saveData;
        }

        /// <summary>
        /// Returns true if at least one preset was rewritten. Each settings unit gets a default
        /// priority equal to its index within its group. For each preset with a non-empty map, any
        /// default unit whose objectId the preset lacks is appended to its group, and that group is
        /// then re-sorted and renumbered. Example: a group holds A, B, C (priorities 0, 1, 2) and a
        /// preset holds only B at 0 and A at 1. C is added at 2, the sorted order is B, A, C, and
        /// the priorities become 0, 1, 2.
        /// </summary>
        public static bool ResolveProfilePresets(ProfileData profile, ScriptableObjectDefinitions.GameSettingsDefinition gameSettings)
        {
            var presets = profile.formationPresets;
            if (presets == null || presets.Count <= 0)
            {
                return false;
            }

            var anyResolve = false;
            var squadUnits = new Dictionary<int, List<SortedUnitData>>();
            var defaultUnits = new List<FormationGroupObject>();
            var presetUnitMap = new HashSet<int>();

            foreach (var group in gameSettings.data.formationGroupMoveSettings.formationGroups)
            {
                var priority = 0;
                var groupId = group.groupId;

                foreach (var item in group.items)
                {
                    var unitId = item.objectId;
                    defaultUnits.Add(new FormationGroupObject(groupId, unitId, priority));
                    priority++;
                }
            }

            foreach (var preset in profile.formationPresets)
            {
                // An empty or null preset map is left alone; ApplyPresetJob uses DefaultUnitMap
                // for such presets.
                if (preset.unitItemMap == null || preset.unitItemMap.Count <= 0) //allow default map
                {
                    continue;
                }

                var requireResolve = false;
                presetUnitMap.Clear();

                // The lists are reused across presets. Group keys left over from an earlier preset
                // keep empty lists and add nothing when the preset is rewritten.
                foreach (var sortedUnits in squadUnits.Values)
                {
                    sortedUnits.Clear();
                }

                foreach (var unit in preset.unitItemMap)
                {
                    if (!squadUnits.ContainsKey(unit.groupId))
                    {
                        squadUnits.Add(unit.groupId, new List<SortedUnitData>());
                    }
                    squadUnits[unit.groupId].Add(new SortedUnitData((FormationGroupObject)unit, false));
                    presetUnitMap.Add(unit.objectId);
                }

                foreach (var defaultUnit in defaultUnits)
                {
                    // Presence is tested by objectId across all groups, so a unit the preset
                    // placed in a different group is not added again.
                    if (presetUnitMap.Contains(defaultUnit.objectId))
                    {
                        continue;
                    }
                    
                    if (!squadUnits.ContainsKey(defaultUnit.groupId))
                    {
                        squadUnits.Add(defaultUnit.groupId, new List<SortedUnitData>());
                    }

                    anyResolve = true;
                    requireResolve = true;
                    squadUnits[defaultUnit.groupId].Add(new SortedUnitData(defaultUnit, true));

                }
                
                //Rebind profile list after patch ready
                if (requireResolve)
                {
                    // The preset list is rebuilt group by group in Dictionary enumeration order,
                    // and each group is sorted with SortedUnitData.CompareTo.
                    preset.unitItemMap.Clear();

                    foreach (var units in squadUnits.Values)
                    {
                        var i = 0;
                        foreach (var unit in units.OrderBy(a => a))
                        {
                            // i restarts at 0 for each group and is passed to MovePriority before
                            // converting back to the profile type.
                            preset.unitItemMap.Add((ProfileData.FormationGroupData)unit.UnitItem.MovePriority(i));
                            i++;
                        }
                    }
                }
            }

            return anyResolve;
        }

        private static FormationEnvironmentSingleton GetSingleton(SystemBase system)
        {
            if (!system.HasSingleton<FormationEnvironmentSingleton>())
            {
                throw new InvalidOperationException("Missing formation singleton.");
            }

            return system.GetSingleton<FormationEnvironmentSingleton>();
        }

        /// <summary>
        /// Maps each sub-group member's objectId to the smallest objectId in that sub-group. For
        /// example, items 12, 7 and 30 all map to 7, including 7 itself. LINQ Min throws
        /// InvalidOperationException if a sub-group has no items.
        /// </summary>
        private void LoadSubGroupMap(CurrentSettingsSingleton gameSettings)
        {
            var subGroups = gameSettings.globalSettings.data.formationGroupMoveSettings.formationSubGroups;
            if (subGroups == null || subGroups.Length <= 0)
            {
                return;
            }

            foreach (var subGroup in subGroups)
            {
                //get unit id with the highest priority
                var groupMainObjectId = subGroup.items.Min(a => a.objectId);

                foreach (var item in subGroup.items)
                {
                    Container.SubGroupMap.Add(item.objectId, groupMainObjectId);
                }
            }
        }

        /// <summary>
        /// The returned handle covers both the job and the disposal of its temporary buffers.
        /// </summary>
        public JobHandle ApplyFormationPreset(FormationEnvironmentSingleton singleton, int presetId, JobHandle jobHandle)
        {
            return ApplyPresetJob.Schedule(singleton, presetId, jobHandle);
        }
        
        /// <summary>
        /// Rebuilds UnitMap, PriorityMap and AlignUnitHashSet from one preset's unit list, or from
        /// DefaultUnitMap when that list is empty. Initialize allocates two TempJob buffers, and
        /// both Run and Schedule dispose them.
        /// </summary>
        [BurstCompile]
        private struct ApplyPresetJob : IJob
        {
            [ReadOnly] 
            private NativeParallelHashSet<int> _formationDisableAlignGroups;

            /// <summary>
            /// Copied from the preset; false when no matching preset exists.
            /// </summary>
            private bool isAlignOn;
            
            private NativeArray<int> _priorityMap;
            private NativeArray<FormationGroupObject> _unitSourceMap;
            private NativeParallelHashMap<int, FormationGroupObject> _unitMap;
            private NativeParallelHashSet<int> _alignUnitHashSet;
            
            /// <summary>
            /// Executes immediately on the main thread, then frees the buffers Initialize
            /// allocated. The container maps remain owned by the container.
            /// </summary>
            public static void Run(FormationEnvironmentSingleton singleton,int presetId)
            {
                var job = new ApplyPresetJob();
                job.Initialize(singleton, presetId);
                job.Run();
                
                job._unitSourceMap.Dispose();
                job._formationDisableAlignGroups.Dispose();
            }

            public static JobHandle Schedule(FormationEnvironmentSingleton singleton, int presetId, JobHandle jobHandle)
            {
                var job = new ApplyPresetJob();
                job.Initialize(singleton, presetId);

                // Waits on earlier writers and registers this job as a writer, so later users of
                // the container wait for it.
                jobHandle = singleton.GetWriteDependency(jobHandle);
                jobHandle = job.Schedule(jobHandle);
                singleton.AddWriteDependency(jobHandle);
                
                // Disposal is chained after the job, so the buffers stay valid while it runs.
                jobHandle = job._unitSourceMap.Dispose(jobHandle);
                jobHandle = job._formationDisableAlignGroups.Dispose(jobHandle);
                
                return jobHandle;
            }

            private void Initialize(FormationEnvironmentSingleton singleton, int presetId)
            {
                if (presetId < 0)
                {
                    // A negative id selects the profile's current preset, or 0 if that is also
                    // negative.
                    presetId = CurrentProfileData.currentPresetId >= 0 ? CurrentProfileData.currentPresetId : 0;
                }
                
                _priorityMap = singleton.Container.PriorityMap;
                _unitMap = singleton.Container.UnitMap;
                _alignUnitHashSet = singleton.Container.AlignUnitHashSet;
                
                // The first preset whose presetIndex matches is used; a missing preset list or
                // preset yields null, which means default units and alignment off.
                var resolveProfile = CurrentProfileData.formationPresets?.FirstOrDefault(a => a.presetIndex == presetId);
                var presetUnits = resolveProfile?.unitItemMap;
                isAlignOn = resolveProfile?.isAlignOn  ?? false;
                
                if (presetUnits == null || presetUnits.Count <= 0)
                {
                    _unitSourceMap =
                        singleton.Container.DefaultUnitMap.GetValueArray(Allocator.TempJob);
                }
                else
                {
                    var sourceBuffer = presetUnits.Select(a => (FormationGroupObject)a).ToArray();
                    _unitSourceMap =
                        new NativeArray<FormationGroupObject>(sourceBuffer, Allocator.TempJob);
                }
                
                var disableGroups= CurrentProfileData
                    .formationPresets?.FirstOrDefault(a => a.presetIndex == presetId)
                    ?.disableAlignGroups;
                
                if (disableGroups != null && disableGroups.Count > 0)
                {
                    _formationDisableAlignGroups = new NativeParallelHashSet<int>(disableGroups.Count, Allocator.TempJob);
                    foreach (var groupId in disableGroups)
                    {
                        _formationDisableAlignGroups.Add(groupId);
                    }
                }
                else
                {
                    // An empty set is still allocated so that Execute and both disposal paths
                    // always have a valid container.
                    _formationDisableAlignGroups = new NativeParallelHashSet<int>(1, Allocator.TempJob);
                }
            }

            
            public void Execute()
            {
                _unitMap.Clear();
                _alignUnitHashSet.Clear();
                
                // After sorting, index i of PriorityMap holds the objectId at sorted position i.
                // PriorityMap must therefore be at least as long as the source array.
                _unitSourceMap.Sort(FormationGroupObject.Comparer);
            
                for (int i = 0; i < _unitSourceMap.Length; i++)
                {
                    var item = _unitSourceMap[i];
                    _unitMap.Add(item.objectId, item);
                    _priorityMap[i] = item.objectId;
                }

                if (!isAlignOn)
                {
                    // With alignment off, AlignUnitHashSet stays empty after the Clear above.
                    return;
                }
                
                // Every unit in UnitMap goes into the align set unless its groupId is listed as
                // disabled.
                using var enums = _unitMap.GetEnumerator();

                while (enums.MoveNext())
                {
                    if (_formationDisableAlignGroups.Contains(enums.Current.Value.groupId))
                    {
                        continue;
                    }

                    _alignUnitHashSet.Add(enums.Current.Value.objectId);
                }
            }
        }
        
        /// <summary>
        /// For each unit in DefaultUnitMap, finds the prefab entity by objectId and reads its
        /// UnitSizeBase blob. It then stores the offset, view radius and view border in
        /// UnitRadiusMap. Every such id must have a prefab entry, and that prefab must carry
        /// UnitSizeBase.
        /// </summary>
        [BurstCompile]
        struct InitializeFormationMaps : IJob
        {
            [ReadOnly]
            private NativeParallelHashMap<int, Entity> _prefabMap;

            [ReadOnly]
            private NativeParallelHashMap<int, FormationGroupObject> _unitGroupMap;
            
            [ReadOnly]
            private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
            
            [WriteOnly]
            private NativeParallelHashMap<int, FormationRadiusData> _unitRadiusMap;
            
            public static void Run(SystemBase system,
                FormationEnvironmentContainer container,
                NativeParallelHashMap<int, Entity> prefabMap)
            {
                new InitializeFormationMaps()
                {
                    _prefabMap = prefabMap,
                    _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _unitRadiusMap = container.UnitRadiusMap,
                    _unitGroupMap = container.DefaultUnitMap
                }.Run();
            }
            
            public void Execute()
            {
                foreach (var item in _unitGroupMap)
                {
                    var unitId = item.Value.objectId;
                    var prefabEntity = _prefabMap[unitId];
                    var unitSizeBase = _unitSizeBase[prefabEntity];
                    var sizeBase = unitSizeBase.value.Value;
                    var offset = sizeBase.formationOffset;
                    var viewRadius = sizeBase.formationViewRadius;
                    var viewBorderRadius = sizeBase.formationViewBorder;
                    _unitRadiusMap.Add(unitId, new FormationRadiusData(offset, viewRadius, viewBorderRadius));
                }
            }
        }

        /// <summary>
        /// Orders units by priority. At equal priority, a unit taken from the preset (_isAvailable
        /// false) sorts before a default unit that was appended. CompareTo never returns 0.
        /// </summary>
        private readonly struct SortedUnitData : IComparable<SortedUnitData>
        {
            private readonly bool _isAvailable;
            public readonly FormationGroupObject UnitItem;

            public SortedUnitData(FormationGroupObject unitItem, bool isAvailable)
            {
                UnitItem = unitItem;
                _isAvailable = isAvailable;
            }

            public int CompareTo(SortedUnitData other)
            {
                if (UnitItem.priority != other.UnitItem.priority)
                {
                    return UnitItem.priority.CompareTo(other.UnitItem.priority);
                }

                if (_isAvailable)
                {
                    return 1;
                }

                return -1;
            }
        }
    }
}
