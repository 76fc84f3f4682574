/*
 * Prepares parts of a loaded game world from the mission settings in _currentSettings, through
 * EntityManager and command buffers. Mission event systems are nested under the gameplay
 * initialization group, with their singletons and the configured targets and messages. Other
 * helpers add reserve amounts, test whether a centered map coordinate can hold an object, apply
 * placement overrides to GlobalMap, and restore saved health against the prefab found in
 * _prefabsMap by object id.
 */
using System;
using System.Linq;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Systems;
using Systems.ComponentSystemGroups;
using Systems.MissionEventsSystems;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Utility.EntityCommands;
using Utility.InterfacesStorage;
using Utility.NativeContainers;
using EnumsStorage = Utility.EnumsStorage;


namespace Systems
{
    public partial class GameWorldLoaderSystem : SystemBase
    {
        private void InitializeMissionEvents()
        {
            // The events group is nested under GameplayInitializationSystemsGroup, which is
            // fetched with GetExistingSystem, so that group has to be created before this runs.
            var eventsGroup = World.GetOrCreateSystem<MissionEventsGroup>();
            var eventsTriggerSystem = World.CreateSystem<EventTriggersSystem>();
            eventsGroup.AddSystemToUpdateList(eventsTriggerSystem);
            World.GetExistingSystem<GameplayInitializationSystemsGroup>().AddSystemToUpdateList(eventsGroup);

            // The pulled-triggers entity and its two buffers are created only when no such
            // singleton exists, so an existing one is reused.
            if (!HasSingleton<PulledTriggersSingleton>())
            {
                var entity = World.EntityManager.CreateEntity(typeof(PulledTriggersSingleton));
                World.EntityManager.AddBuffer<PulledTriggersElement>(entity);
                World.EntityManager.AddBuffer<PulledInnerTriggersElement>(entity);
            }

            // Targets and then character messages are registered in the order the difficulty
            // configuration lists them.
            for (int i = 0; i < _currentSettings.missionDifficultyConfiguration.missionEvents.targets.Count; i++)
            {
                var data = _currentSettings.missionDifficultyConfiguration.missionEvents.targets[i];
                eventsTriggerSystem.RegisterTarget(data);
            }
            
            for (int i = 0; i < _currentSettings.missionDifficultyConfiguration.missionEvents.characterMessages.Count; i++)
            {
                var data = _currentSettings.missionDifficultyConfiguration.missionEvents.characterMessages[i];
                eventsTriggerSystem.RegisterMessage(data);
            }
            
            if (_currentSettings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Tutorial)
            {
                var tutorialSystem = World.CreateSystem<TutorialSystem>();
                eventsGroup.AddSystemToUpdateList(tutorialSystem);

                // A new tutorial starts at step 0 with InitialStep set; an existing Tutorial
                // singleton is left unchanged.
                if (!HasSingleton<Tutorial>())
                {
                    var e = EntityManager.CreateEntity();
                    EntityManager.AddComponentData(e, new Tutorial()
                        {CurrentStepIndex = 0, InitialStep = true});
                }
            }

            if (_currentSettings.missionConfiguration.type == ScriptableObjectDefinitions.MissionConfiguration.MissionType.Campaign)
            {
                var innerEventsSystem = World.GetOrCreateSystem<InnerMissionEventSystem>();
                eventsGroup.AddSystemToUpdateList(innerEventsSystem);
            }

            // Sorting comes after every system has been added, so all of them are ordered
            // together.
            eventsGroup.SortSystems();
        }

        /// <summary>
        /// Adds count to an existing reserve component, or adds a new component holding count when
        /// the entity has none. A reserve of 3 with count 2 becomes 5 if IncreaseReserve sums.
        /// </summary>
        private void ApplyReserves<TReserve>(Entity entityTarget, EntityManager entityManager, int count) where TReserve : unmanaged, IComponentData, IResourceReserve
        {
            if (entityManager.HasComponent<TReserve>(entityTarget))
            {
                var reserveStack = entityManager.GetComponentData<TReserve>(entityTarget);
                reserveStack.IncreaseReserve(count);
                entityManager.SetComponentData(entityTarget, reserveStack);
            }
            else
            {
                // A newly added reserve component starts at its default value before count is applied.
                var reserveStack = default(TReserve);
                reserveStack.IncreaseReserve(count);
                entityManager.AddComponentData(entityTarget, reserveStack);
            }
        }

        /// <summary>
        /// Coordinates are centered on the map. Each test returns false as soon as it fails:
        /// playable bounds, full-map bounds, walkable flag, build buffer, then the three
        /// blocked-cell sets.
        /// </summary>
        private static bool ObjectFitToMap(int x, int y, int playableMapSizeHalf, int playableMapSize, int fullMapSizeHalf, int fullMapSize, int nonBuildBufferSize,
            NativeParallelHashSet<int> processedListInner, NativeParallelHashMap<int, bool> unitedBlockedCells, NativeParallelHashSet<int> optionalBlockedCells, GlobalMap map, 
            bool withInnerCheck, bool allowPlacementOnlyInConstructableArea, out int playableMapIndex)
        {
            var realX = x + playableMapSizeHalf;
            var realY = y + playableMapSizeHalf;
            // The index is computed before the bounds test, so it is also set when false is
            // returned. With playableMapSize 100 (half 50), x=10 and y=5 give realX 60 and realY
            // 55, so the index is 55*100+60 = 5560.
            playableMapIndex = math.mad(realY, playableMapSize, realX);
            
            if (realX < 0 || realX >= playableMapSize || realY < 0 || realY >= playableMapSize)
            {
                return false;
            }
            
            // The full map is centered with its own half size, so one coordinate maps to different
            // indices in the playable and the full grid.
            var normalizedX = x + fullMapSizeHalf;
            var fullMapIndex = math.mad(y + fullMapSizeHalf, fullMapSize, normalizedX);
            if (fullMapIndex < 0 || fullMapIndex >= map.FullCellMap.Length)
            {
                return false;
            }

            if (!UtilityMethods.IsAllBitSet(map.FullCellMap[fullMapIndex], EnumsStorage.GlobalMapCellFlags.Walkable))
            {
                return false;
            }

            if (allowPlacementOnlyInConstructableArea)
            {
                // With playableMapSize 100 and nonBuildBufferSize 5, realX and realY must each lie
                // in 5..94.
                if (realX < nonBuildBufferSize || realY < nonBuildBufferSize || realX >= playableMapSize - nonBuildBufferSize ||
                    realY >= playableMapSize - nonBuildBufferSize)
                {
                    return false;
                }
            }

            // The inner processed set is checked only when withInnerCheck is true; the other two
            // sets are always checked.
            if (withInnerCheck && processedListInner.Contains(playableMapIndex))
            {
                return false;
            }
            
            if (unitedBlockedCells.ContainsKey(playableMapIndex))
            {
                return false;
            }

            
            if (optionalBlockedCells.Contains(playableMapIndex))
            {
                return false;
            }


            return true;
        }

        private void PrepareMapPlacements(ref GlobalMap globalMap)
        {
            foreach (var placement in _currentSettings.missionDifficultyConfiguration.mapGenerator.data.placementCellsOverrides)
            {
                globalMap.AddPlacement(placement);
            }
        }

        /// <summary>
        /// Returns without changes when the object's prefab has no HealthBase. The health argument
        /// is updated in place, then written to Health and to the bar.
        /// </summary>
        private void ProcessHealthWithPatch<T>(T commands, Entity e, int objectId, int saveVersionDiff, ref float health, bool alwaysEnableDamagedBars) where T : IEntityCommands
        {
            if (!EntityManager.HasComponent<HealthBase>(_prefabsMap[objectId]))
            {
                return;
            }
            
            var copyHealth = EntityManager.GetComponentData<HealthBase>(e);
            var maxHealth = copyHealth.value.Value.maxHealth * copyHealth.GetMaxHealthMultiplier();
            var configMaxHealth = copyHealth.value.Value.lastProductionMaxHealth;
                                
            // A version gap of 1 rescales saved health to the new maximum: 50 with maxHealth 200
            // and lastProductionMaxHealth 100 becomes 100. A larger gap resets to full health, and
            // a gap of 0 keeps the saved value.
            if (saveVersionDiff == 1)
            {
                health = health * (maxHealth / configMaxHealth);
            }
            else if (saveVersionDiff > 1)
            {
                health = maxHealth;
            }

            if (alwaysEnableDamagedBars && health < maxHealth)
            {
                // Spike traps never get the Damaged tag, even when below maximum health.
                if (!EntityManager.HasComponent<SpikeTrapBase>(e))
                {
                    commands.AddComponent<Damaged>(e);
                }
            }
            
            commands.SetComponent(e, new Health {currentHealth = health});
            
            if (EntityManager.HasComponent<HealthBarReference>(e))
            {
                var barEntity = EntityManager.GetComponentData<HealthBarReference>(e).Bar;
                // The fill fraction is clamped to 0..1, so 250 health against a maximum of 200
                // shows a full bar.
                commands.SetComponent(barEntity, new BarFillPercent() {Value = math.clamp(health, 0f, maxHealth) / maxHealth});
            }
        }
    }
}
