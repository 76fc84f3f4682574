/*
 * Recomputes the fog-of-war radius stored in AffectFogBase while a game is running. On the first
 * update after the system starts running, it processes every entity with AffectFogBase; after
 * that, only entities tagged with UpdateFogAffectTask. A unit standing on a tower gets its current
 * researched radius plus the tower's fogAffect fraction of its origin radius, and any other entity
 * takes its current researched radius. Entities that own occupied tower places tag each occupant
 * for a later recompute. All writes, including removing the processed tag, go through a parallel
 * command buffer.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;

namespace Systems
{
    [UpdateInGroup(typeof(PresentationSystemGroup))]
    public class FogOfWarModifySystem : SystemBaseSimulation
    {
        /// <summary>
        /// Set in OnStartRunning and cleared after the first schedule; it picks the unfiltered
        /// query over the tag-filtered one.
        /// </summary>
        private bool _firstUpdate;
        private EntityQuery _affectFogQuery;
        private EntityQuery _updateAffectFogQuery;
        
        protected override void OnCreateSimulation()
        {
            _affectFogQuery = GetEntityQuery(
                ComponentType.ReadOnly<AffectFogBase>()
            );
            _updateAffectFogQuery = GetEntityQuery(
                ComponentType.ReadOnly<AffectFogBase>(),
                ComponentType.ReadOnly<UpdateFogAffectTask>()
            );
            
            // Without a GameRunningSingleton the system does not update at all.
            RequireSingletonForUpdate<GameRunningSingleton>();
        }

        protected override void OnStartRunning()
        {
            _firstUpdate = true;
            CurrentSettingsSingleton currentSettings = this.GetSingleton<CurrentSettingsSingleton>();
            if (currentSettings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                if (currentSettings.sandboxOverride is SandboxOverride sandboxOverride)
                {
                    if (sandboxOverride.cheats.removeFogOfWar)
                    {
                        // A sandbox mission with the removeFogOfWar cheat turns the system off, so
                        // no radius is ever recomputed.
                        Enabled = false;
                    }
                }
            }
        }

        protected override void OnDestroy()
        {
            // Puts Enabled back to true if the sandbox cheat turned it off in OnStartRunning.
            if (!Enabled)
            {
                Enabled = true;
            }
        }

        protected override void OnUpdateSimulation()
        {
            if (!Enabled)
            {
                return;
            }
            
            // The first pass visits every AffectFogBase entity so each gets an initial radius
            // without needing the tag; later passes touch only tagged entities.
            Dependency = _firstUpdate ? UpdateAffectFogJob.PrepareScheduleParallel(this, Dependency) : UpdateAffectFogJob.UpdateScheduleParallel(this, Dependency);

            _firstUpdate = false;
        }
        
        [BurstCompile]
        internal struct UpdateAffectFogJob : IJobEntityBatch
        {
            [ReadOnly] private EntityTypeHandle _entityTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UnitOnTower> _unitOnTowerTypeHandle;
            [ReadOnly] private ComponentTypeHandle<AffectFogBase> _affectFogBaseTypeHandle;
            [ReadOnly] private ComponentTypeHandle<UpdateFogAffectTask> _updateFogAffectTaskTypeHandle;

            [ReadOnly] private TowerPlacesUtility.PlacesROMetadataRO _towerPlacesUtility;
            /// <summary>
            /// Tower research data is looked up by the tower entity, while _fogAffect gives each
            /// fog entity both its origin and its current researched radius.
            /// </summary>
            [ReadOnly] private ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify> _towerAffect;
            [ReadOnly] private ResearchAffectUtility<ResearchFogAffectData, AffectFogBase, AffectFogBaseData> _fogAffect;
            
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _ecb;

            public static JobHandle UpdateScheduleParallel(FogOfWarModifySystem system, JobHandle jobHandle)
            {
                return GetJob(system).ScheduleParallel(system._updateAffectFogQuery, jobHandle);
            }
            
            public static JobHandle PrepareScheduleParallel(FogOfWarModifySystem system, JobHandle jobHandle)
            {
                return GetJob(system).ScheduleParallel(system._affectFogQuery, jobHandle);
            }
            
            /// <summary>
            /// Type handles and lookups are fetched again at every schedule, because Unity handles
            /// must be current for the frame in which the job runs.
            /// </summary>
            private static UpdateAffectFogJob GetJob(FogOfWarModifySystem system)
            {
                return new UpdateAffectFogJob
                {
                    _entityTypeHandle = system.GetEntityTypeHandle(),
                    _unitOnTowerTypeHandle = system.GetComponentTypeHandle<UnitOnTower>(true),
                    _affectFogBaseTypeHandle = system.GetComponentTypeHandle<AffectFogBase>(true),
                    _updateFogAffectTaskTypeHandle = system.GetComponentTypeHandle<UpdateFogAffectTask>(true),
                    _towerPlacesUtility = TowerPlacesUtility.PlacesROMetadataRO.Initialize(system),
                    _towerAffect = ResearchAffectUtility<ResearchTowerData, TowerPlace, TowerUnitModify>.Get(system),
                    _fogAffect = ResearchAffectUtility<ResearchFogAffectData, AffectFogBase, AffectFogBaseData>.Get(system),
                    _ecb = system.ChangeCommandBuffer.AsParallelWriter()
                };
            }
            
            public void Execute(ArchetypeChunk batchInChunk, int batchIndex)
            {
                NativeArray<Entity> entities = batchInChunk.GetNativeArray(_entityTypeHandle);
                NativeArray<UnitOnTower> unitsOnTowers = batchInChunk.GetNativeArray(_unitOnTowerTypeHandle);
                NativeArray<AffectFogBase> affectFogsBases = batchInChunk.GetNativeArray(_affectFogBaseTypeHandle);

                // Tag membership is a chunk property, so it is checked once per batch. In the
                // first pass, untagged chunks skip the removal.
                bool needRemoveUpdateSignal = batchInChunk.Has(_updateFogAffectTaskTypeHandle);
                for (int i = 0; i < entities.Length; i++)
                {
                    Entity e = entities[i];
                    AffectFogBase affectFogBase = affectFogsBases[i];

                    // UnitOnTower is not part of either query, so the array is empty for chunks
                    // without it, and the branch is chosen per chunk.
                    if (unitsOnTowers.Length > 0) //unit on tower
                    {
                        UpdateUnitOnTowerAffect(e, unitsOnTowers[i], ref affectFogBase);
                    }
                    else //unit outsider
                    {
                        affectFogBase.modifierTotalValue = _fogAffect.GetData(e).affectRadius;
                    }

                    // An entity holding occupied tower places makes its occupants recompute, since
                    // their boost depends on this tower's data.
                    if (_towerPlacesUtility.HasPlaces(e) && !_towerPlacesUtility.IsEmpty(e))
                    {
                        UpdateTowerPlaceAffect(batchIndex, _towerPlacesUtility.GetReadablePlacesBuffer(e));
                    }
                    
                    // The component is set through the buffer, so the new radius appears only when
                    // the buffer plays back, not within this job.
                    _ecb.SetComponent(batchIndex, e, affectFogBase);
                    if (needRemoveUpdateSignal)
                    {
                        _ecb.RemoveComponent<UpdateFogAffectTask>(batchIndex, e);
                    }
                }
            }

            private void UpdateUnitOnTowerAffect(Entity e, UnitOnTower unitOnTower, ref AffectFogBase affectFogBase)
            {
                int originRadius = _fogAffect.GetOriginData(e).affectRadius;
                int currentRadius = _fogAffect.GetData(e).affectRadius;
                float percent = _towerAffect.GetData(_towerPlacesUtility.GetTowerReference(unitOnTower.PlacesHolder).Value).fogAffect;
                
                // math.mad(a, b, c) is a*b + c, then floored. For example, percent 0.25, origin 8
                // and current 10 give 0.25*8 + 10 = 12.
                affectFogBase.modifierTotalValue = (int)math.floor(math.mad(percent, originRadius, currentRadius));
            }

            private void UpdateTowerPlaceAffect(int index, DynamicBuffer<PlaceElement> places)
            {
                for (int i = 0; i < places.Length; i++)
                {
                    PlaceElement placeElement = places[i];
                    // Empty place slots hold Entity.Null and are skipped.
                    if (placeElement.Unit == Entity.Null)
                    {
                        continue;
                    }

                    // After the first pass, only tagged entities are processed, so the occupant's
                    // radius changes on a later update, not in this one.
                    _ecb.AddComponent<UpdateFogAffectTask>(index, placeElement.Unit);
                }
            }
        }
    }
}
