/*
 * Gathers singleton data, component lookups and an entity command buffer from the construction
 * system into one value type, then offers helpers that record build-time changes into that buffer.
 * The constructor captures everything once, so each later call sees the same session time and map
 * containers. The helpers queue a build sound, stamp the construction start time and write a
 * building's rounded world bounds, all applied only when the command buffer is played back. Cached
 * shader property IDs sit alongside in the system.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Components;
using Components.Commands.ConstructionCommands;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.ComponentSystemGroups;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        public partial struct ConstructionBuildUtility
        {
            /// <summary>
            /// Captured once in the constructor, so every construction stamped through this
            /// instance gets the same session time.
            /// </summary>
            [ReadOnly]
            private readonly float _elapsedTime;

            [ReadOnly]
            private readonly Entity _constructionQueueEntity;

            [ReadOnly]
            private readonly UniformSpace _space;

            [ReadOnly]
            private NativeArray<int> _playableCellsIndexes;

            [ReadOnly]
            private ComponentDataFromEntity<Fillable> _fillable;

            [ReadOnly]
            private ComponentDataFromEntity<LocalToWorld> _localToWorld;

            [ReadOnly]
            private ComponentDataFromEntity<HideWhileBuild> _hideWhileBuild;

            [ReadOnly]
            private ComponentDataFromEntity<HideBeforeBuild> _hideBeforeBuild;

            [ReadOnly]
            private ComponentDataFromEntity<InternalDisable> _internalDisable;

            [ReadOnly]
            private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacleBase;

            [ReadOnly]
            private ComponentDataFromEntity<ProjectileObstacleBase> _projectileObstacleBase;

            [ReadOnly]
            private ComponentDataFromEntity<NavigationObstacleBase> _navigationObstacleBase;

            [ReadOnly]
            private BuildResourcesCoefficients _buildResourcesCoefficients;

            /// <summary>
            /// Lifts the parallel-for rule that limits writes to the current index, so jobs can
            /// write any cell of the map.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private NativeArray<GlobalMapCellFlags>
                _cellsMap;

            /// <summary>
            /// Obtained read-write in the constructor (the false argument) so queue entries can be
            /// written.
            /// </summary>
            [WriteOnly]
            private BufferFromEntity<ConstructionQueueBuffer> _constructionQueueBufferDataRW;

            /// <summary>
            /// Every change made by the helpers below goes through this buffer and takes effect
            /// only at playback.
            /// </summary>
            [WriteOnly]
            private EntityCommandBuffer _changeBuffer;

            /// <summary>
            /// Needs each singleton read here to exist when it is built; the same system must own
            /// the command buffer passed in.
            /// </summary>
            public ConstructionBuildUtility(ConstructionSystem system, EntityCommandBuffer ecb)
            {
                var setting = system.GetSingleton<CurrentSettingsSingleton>();
                var sessionTime = system.GetSingleton<CurrentSessionTimeSingleton>();
                var globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
                
                _elapsedTime = sessionTime.elapsedTime;
                _constructionQueueEntity =
                    system.GetSingletonEntity<ConstructionQueueBuffer>();
                _space = system._space;
                _playableCellsIndexes = globalMap.PlayableCellsIndexes;
                // The true argument makes these lookups read-only, matching their ReadOnly
                // attributes.
                _fillable = system.GetComponentDataFromEntity<Fillable>(true);
                _localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true);
                _hideWhileBuild = system.GetComponentDataFromEntity<HideWhileBuild>(true);
                _hideBeforeBuild = system.GetComponentDataFromEntity<HideBeforeBuild>(true);
                _internalDisable = system.GetComponentDataFromEntity<InternalDisable>(true);
                _collisionObstacleBase = system.GetComponentDataFromEntity<CollisionObstacleBase>(true);
                _projectileObstacleBase = system.GetComponentDataFromEntity<ProjectileObstacleBase>(true);
                _navigationObstacleBase = system.GetComponentDataFromEntity<NavigationObstacleBase>(true);
                _buildResourcesCoefficients = setting.globalSettings.data.buildResourcesCoefficients;
                _cellsMap = globalMap.FullCellMap;
                _constructionQueueBufferDataRW =
                    system.GetBufferFromEntity<ConstructionQueueBuffer>(false);

                _changeBuffer = ecb;
            }

            /// <summary>
            /// Maps building size to a build sound, falling back to SmallBuild for any other size;
            /// isTrap overrides the size choice entirely.
            /// </summary>
            public void PlaySound(BuildingBase buildingBase, bool isTrap = false)
            {
                var buildingSize = buildingBase.value.Value.size;

                var soundEvent = buildingSize switch
                {
                    BuildingSize.Small => Audio.ActionAudioEventType.SmallBuild,
                    BuildingSize.Medium => Audio.ActionAudioEventType.MediumBuild,
                    BuildingSize.Large => Audio.ActionAudioEventType.BigBuild,
                    _ => Audio.ActionAudioEventType.SmallBuild,
                };

                if (isTrap)
                {
                    soundEvent = Audio.ActionAudioEventType.TrapBuild;
                }

                // Each call queues a new entity whose only component is the audio task.
                _changeBuffer.AddComponent(_changeBuffer.CreateEntity(),
                    new PlayActionAudioTask(soundEvent)
                );
            }

            /// <summary>
            /// Does nothing when the flag is false; when true, SetComponent requires the entity to
            /// already carry ConstructionTime at playback.
            /// </summary>
            public void SetConstructionTime(Entity e, bool hasConstructionTime)
            {
                if (hasConstructionTime)
                {
                    _changeBuffer.SetComponent(e, new ConstructionTime { elapsed = _elapsedTime });
                }
            }

            /// <summary>
            /// Converts cell counts to world units and halves them; with width 3 and UnitPerUnit 2,
            /// halfW is 3.
            /// </summary>
            public float2 GetHalfSize(BuildingBase buildingBase)
            {
                var halfW = buildingBase.value.Value.width * _space.UnitPerUnit / 2f;
                var halfL = buildingBase.value.Value.length * _space.UnitPerUnit / 2f;
                var halfSize = new float2(halfW, halfL);
                return halfSize;
            }

            /// <summary>
            /// buildingBase is a struct copy, so the bounds set here only persist through the
            /// SetComponent call at the end.
            /// </summary>
            public void SetMapBounds(Entity e, BuildingBase buildingBase, float4x4 ltwMatrix, float2 halfSize)
            {
                // Transforms the local corner rectangle (-half, +half) in the XZ plane by the
                // building matrix, then takes its min and max.
                var wb = UtilityMethods.FastMulXZ(
                    ltwMatrix,
                    new float4(-halfSize, halfSize)
                ).MinMax();
                // Rounded to whole numbers before storing, since the bounds are kept as int4.
                buildingBase.currentMapWorldBounds = (int4)math.round(wb);
                
                _changeBuffer.SetComponent(e, buildingBase);
            }
        }

        /// <summary>
        /// Resolved once and kept static, so string-to-ID lookups are not repeated for each use.
        /// </summary>
        private static readonly int BuildOffsetW = Shader.PropertyToID("_BuildOffsetW");
        private static readonly int BuildOffsetL = Shader.PropertyToID("_BuildOffsetL");
        private static readonly int CursorWorldPosition = Shader.PropertyToID("_CursorWorldPosition");
    }
}
