/*
 * Finds which unit or building lies under a world-space ray by walking a hierarchy of uniform
 * grids from the last layer down to layer 0. At layer 0, entities from a cache are tested against
 * the screen point that the ray's end projects to. Each job is built and run synchronously by its
 * static Run, which reads camera and cache singletons, completes the jobs that own the shared
 * caches, and disposes its temporary result and marker after reading the answer. The recursive
 * search returns on the first cell, in raster order, that yields a hit, and within that cell the
 * nearest accepted entity wins. Units are tested against camera-facing quads and buildings against
 * the six faces of a projected box, and the building result is reported as the hit obstacle's
 * parent.
 */
using Attributes;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;

namespace Utility
{
    public static class RayCastExtensions
    {
        /// <summary>
        /// Picks a unit for a ray. The endpoints and screen point are fixed per Run, and every
        /// lookup is read-only except the result and the per-unit marker.
        /// </summary>
        [BurstCompile]
        public struct UnitRayCastJob : IJob
        {
            [ReadOnly]
            private float3 _from;
            [ReadOnly]
            private float3 _to;
            [ReadOnly]
            private WorldToScreen _worldToScreen;
            /// <summary>
            /// Screen-space projection of _to. Every candidate's projected outline is tested
            /// against this single point.
            /// </summary>
            [ReadOnly]
            private float2 _screenPoint;
            /// <summary>
            /// Maps the indices stored in the layout's cell lists to unit entities.
            /// </summary>
            [ReadOnly]
            private NativeIndexedList<Entity> _unitCache;
            /// <summary>
            /// For each layer-0 cell, the list of unit indices whose bounds touch that cell.
            /// </summary>
            [ReadOnly]
            private NativeUniformMultiBoundLayout _multiBoundLayout;
            /// <summary>
            /// Grid spaces indexed by layer. The search starts at the last index and descends to 0,
            /// the only layer whose cells index the bound lists.
            /// </summary>
            [ReadOnly]
            private NativeArray<UniformSpace> _raySearchSpaces;
            /// <summary>
            /// Per layer and cell, a count for each height band 0 to 2. A count of zero or less
            /// lets the search skip that band.
            /// </summary>
            [ReadOnly]
            private NativeUniformTypeCounterLayout _rayHeightMap;
            [ReadOnly]
            private ComponentDataFromEntity<Dead> _dead;
            [ReadOnly]
            private ComponentDataFromEntity<IsInside> _isInside;
            [ReadOnly]
            private ComponentDataFromEntity<Exploded> _exploded;
            [ReadOnly]
            private ComponentDataFromEntity<InTraining> _inTraining;
            [ReadOnly]
            private ComponentDataFromEntity<UnitOnTower> _unitOnTower;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translation;
            [ReadOnly]
            private ComponentDataFromEntity<GhostCitizen> _ghostCitizen;
            [ReadOnly]
            private ComponentDataFromEntity<UnitSizeBase> _unitSizeBase;
            [ReadOnly]
            private ComponentDataFromEntity<HideUnitInFog> _hideUnitInFog;
            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;
            [WriteOnly]
            private NativeReference<Entity> _result;
            /// <summary>
            /// Marks units already tested during this run, so a unit whose bounds span several
            /// cells is checked only once.
            /// </summary>
            [WriteOnly]
            private NativeIndexedMarker _unitProcessMarker;

            /// <summary>
            /// Returns Entity.Null without searching until the fog map exists. It also returns
            /// Entity.Null when nothing is hit or when the ray rises toward its end.
            /// </summary>
            public static Entity Run(SystemBase system, float3 from, float3 to)
            {
                if (!FogOfWarCalculationSystem.FogMapDynamic.IsCreated)
                {
                    return Entity.Null;
                }
                
                var mainCamera = system.GetSingleton<MainCameraRoot>();
                var entityManager = system.EntityManager;
                var worldToScreen = WorldToScreen.Create(entityManager.GetComponentObject<Camera>(mainCamera.camera), 1f);
                
                
                // The screen point comes from the ray's end, so a hit is judged by where `to`
                // appears on screen rather than by the 3D line alone.
                var screenPoint = to.ConvertWorldToScreenCoordinates(worldToScreen);
                var container = system.GetSingleton<UnitCacheSingleton>().Container;
                // Has one mark slot per cache slot, sized by capacity so any stored index is in
                // range. It is created fresh per call, so marks never carry over between ray
                // casts.
                var unitProcessMarker = new NativeIndexedMarker(container.Cache.Capacity, Allocator.TempJob);
                // Preset to Entity.Null, which Execute leaves untouched when it returns early or
                // finds nothing.
                var entityResult = new NativeReference<Entity>(Allocator.TempJob) {Value = Entity.Null};

                var job = new UnitRayCastJob()
                {
                    _from = from,
                    _to = to,
                    _worldToScreen = worldToScreen,
                    _screenPoint = screenPoint,
                    _unitCache = container.Cache,
                    _multiBoundLayout = container.MultiBoundLayout,
                    _raySearchSpaces = container.RayHeightMap.SpacesAsNativeArray(),
                    _rayHeightMap = container.RayHeightMap,
                    _unitProcessMarker = unitProcessMarker,
                    _dead = system.GetComponentDataFromEntity<Dead>(true),
                    _isInside = system.GetComponentDataFromEntity<IsInside>(true),
                    _exploded = system.GetComponentDataFromEntity<Exploded>(true),
                    _inTraining = system.GetComponentDataFromEntity<InTraining>(true),
                    _unitOnTower = system.GetComponentDataFromEntity<UnitOnTower>(true),
                    _translation = system.GetComponentDataFromEntity<Translation>(true),
                    _ghostCitizen = system.GetComponentDataFromEntity<GhostCitizen>(true),
                    _unitSizeBase = system.GetComponentDataFromEntity<UnitSizeBase>(true),
                    _hideUnitInFog = system.GetComponentDataFromEntity<HideUnitInFog>(true),
                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _result = entityResult,
                };
                // Waits for the jobs that write the unit cache before this job reads it on the
                // main thread.
                SharedNativeContainersUtility.CompleteDependencies<UnitCacheSingleton>(system);
                // Runs Execute synchronously, so the result can be read right afterward.
                job.Run();

                var result = entityResult.Value;
                // Both TempJob allocations are released before returning, so this job struct must
                // not be reused afterward.
                entityResult.Dispose();
                unitProcessMarker.Dispose();

                return result;
            }

            /// <summary>
            /// Only rays whose start is at least as high as their end are searched. For example,
            /// from.y = 30 with to.y = 0 proceeds, while from.y = 0 with to.y = 5 returns with the
            /// result still Entity.Null.
            /// </summary>
            [ExcludeFromDocs]
            public void Execute()
            {
                var from = _from;
                var to = _to;
                
                if (from.y < to.y)
                {
                    return;
                }
                
                // _from is passed twice. One copy stays as the original origin for orienting unit
                // quads, and the other is clamped layer by layer on the way down.
                _result.Value = RayUnitSearch(_raySearchSpaces.Length - 1, _from, from, to);
            }

            /// <summary>
            /// Clamps the segment to this layer's space and rasterizes its xz path. For each cell
            /// with a positive height count, it clips the segment to that cell and recurses one
            /// layer lower; at layer 0 it tests the cell's units instead. The first non-null result
            /// is returned at once.
            /// </summary>
            private Entity RayUnitSearch(int searchLayerIndex, float3 originalFrom, float3 from, float3 to)
            {
                var uniformSpace = _raySearchSpaces[searchLayerIndex];
                // A segment that misses this layer's space entirely cannot hit anything in it.
                if (!uniformSpace.ClampLine(ref from, ref to))
                {
                    return Entity.Null;
                }

                var line = UniformLineRasterIterator.Create(uniformSpace, from.xz, to.xz);
                while (line.Next(out var localPosition))
                {
                    // These are the vertical limits of the segment: the floor of the lower end
                    // (clamped at 0) and the ceiling of the higher end, since Execute requires
                    // from.y >= to.y.
                    var minHeight0 = (int)math.max(0f, math.floor(to.y));
                    var maxHeight0 = math.ceil(from.y);
                    // Heights map to bands: 4 or less is band 0, 16 or more is band 2, and
                    // anything between is band 1. For example, from.y = 20 and to.y = 3 give
                    // minHeight 0 and maxHeight 2, so all three bands are checked.
                    var minHeight = (byte)math.select(math.select(1, 2, minHeight0 >= 16), 0, minHeight0 <= 4);
                    var maxHeight = (byte)math.select(math.select(1, 2, maxHeight0 >= 16f), 0, maxHeight0 <= 4f);

                    for (var checkHeight = minHeight; checkHeight <= maxHeight; checkHeight++)
                    {
                        var localId = uniformSpace.LocalToIndex(localPosition);
                        // Skips bands with no units in this cell at this layer.
                        if (_rayHeightMap.Get(checkHeight, searchLayerIndex, in localId) <= 0) continue;
                        // Takes the cell's world rectangle, with xy raised by 0.1 and zw lowered
                        // by 0.1, before clipping the segment to it.
                        var localToWorldBound = (float4)uniformSpace.LocalToWorldBound(localPosition);
                        localToWorldBound.xy += 0.1f;
                        localToWorldBound.zw -= 0.1f;

                        var checkFrom = from;
                        var checkTo = to;
                        // If the segment misses the adjusted rectangle, this band is skipped and
                        // the next band is tried.
                        if (!UtilityMethods.ClampLine(localToWorldBound, ref checkFrom, ref checkTo)) continue;
                        
                        // Non-zero layers recurse with the cell-clipped segment while passing
                        // originalFrom unchanged.
                        if (searchLayerIndex > 0)
                        {
                            var closeEntity = RayUnitSearch(searchLayerIndex - 1, originalFrom, checkFrom, checkTo);
                            if (closeEntity != Entity.Null)
                            {
                                return closeEntity;
                            }
                        }
                        else
                        {
                            // At layer 0, the unit test receives this layer's clamped segment
                            // rather than the cell-clipped one. The cell still selects which bound
                            // list is read.
                            if (RayUnitCollision(localPosition, originalFrom, from, to, out var closeEntity))
                            {
                                return closeEntity;
                            }
                        }

                        // Once a band passes the count and clip checks, the cell is finished
                        // whether or not anything was hit, and the remaining bands are not tried.
                        break;
                    }
                }
                return Entity.Null;
            }
            
            /// <summary>
            /// Tests every unit listed in one layer-0 cell and keeps the accepted unit nearest to
            /// `from`. Returns true if any unit was accepted.
            /// </summary>
            private bool RayUnitCollision(int2 localPosition, float3 originalFrom, float3 from, float3 to, out Entity closeEntity)
            {
                closeEntity = Entity.Null;
                var closeUnitDistance = float.MaxValue;

                var layer0Space = _raySearchSpaces[0];
                var uniformId = layer0Space.LocalToIndex(localPosition);
                var bounds = _multiBoundLayout.AsNativeArray(uniformId);
                for (var indexOfBounds = 0; indexOfBounds < bounds.Length; indexOfBounds++)
                {
                    var unitIndex = bounds[indexOfBounds];
                    // Changes the mark from 0 to 2 and skips the unit if the mark was already
                    // nonzero. This tests each unit index at most once per Run, even though cells
                    // can share units.
                    if (_unitProcessMarker.CompareExchangeMark(unitIndex, 2, 0) != 0) 
                        continue;
                    var entity = _unitCache[unitIndex];
                    if (IsInvalidUnit(entity)) continue;
                    // Skips units with a positive HideUnitInFog value, in addition to those that
                    // fail IsInvalidUnit.
                    if (_hideUnitInFog.HasComponent(entity) && _hideUnitInFog[entity].Value > 0) continue;
                    var worldPosition = _translation[entity].Value;
                    // Distance is measured to the segment start passed in. A tie replaces the
                    // current best, because only a strictly larger distance is skipped.
                    var closeUnitDistanceCandidate = math.length(worldPosition - from);
                    if (closeUnitDistanceCandidate > closeUnitDistance) continue;
                    var unitSize = _unitSizeBase[entity];
                    var baseValue = unitSize.value.Value;
                    // This is a cheap xz rejection: the segment must cross the unit's
                    // selection-radius bound before any screen projection is done.
                    var localToWorldBound = UtilityMethods.WorldToWorldBound(worldPosition.xz, baseValue.selectionRadius);
                    if (!UtilityMethods.IsIntersect(from.xz, to.xz, localToWorldBound)) continue;
                    
                    {
                        // Builds a quad facing originalFrom in the xz plane. bodyDirection points
                        // from the ray origin toward the unit, scaled to the selection radius, and
                        // its perpendicular spans the unit's width. For example, originalFrom (0,
                        // 10, 0), a unit at (3, 0, 4) and radius 1 give bodyDirection (0.6, 0,
                        // 0.8), perpendicular (-0.8, 0, 0.6), bodyLeft (2.2, 0, 4.6) and bodyRight
                        // (3.8, 0, 3.4).
                        var delta = (worldPosition.xz - originalFrom.xz);
                        var bodyDirection = math.normalizesafe(new float3(delta.x, 0, delta.y)) * baseValue.selectionRadius;
                        var perpendicularDirection = new float3(-bodyDirection.z, 0, bodyDirection.x);

                        var bodyLeft = worldPosition + perpendicularDirection;
                        var bodyRight = worldPosition - perpendicularDirection;
                        // The top corners are the same points raised by the unit's height.
                        var bodyLeftHigh = bodyLeft + new float3(0, baseValue.height, 0);
                        var bodyRightHigh = bodyRight + new float3(0, baseValue.height, 0);

                        var low1 = bodyLeft.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var low2 = bodyRight.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var high1 = bodyLeftHigh.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var high2 = bodyRightHigh.ConvertWorldToScreenCoordinates(_worldToScreen);
                        
                        // The first test checks the upright quad between the ground and top
                        // corners, projected to screen.
                        if (UtilityMethods.PolygonCheck(_screenPoint, low1, low2, high2, high1))
                        {
                            closeUnitDistance = closeUnitDistanceCandidate;
                            closeEntity = entity;
                            // The upright quad already accepted this unit, so the cap checks are
                            // skipped.
                            continue;
                        }

                        // Pushes the ground corners one radius back toward the origin and the top
                        // corners one radius away from it. This approximates the unit's bottom and
                        // top as flat quads seen at an angle.
                        var bodyLeftExtended = bodyLeft - bodyDirection;
                        var bodyRightExtended = bodyRight - bodyDirection;
                        var bodyLeftHighExtended = bodyLeftHigh + bodyDirection;
                        var bodyRightHighExtended = bodyRightHigh + bodyDirection;
                        
                        var lowLeft = bodyLeftExtended.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var lowRight = bodyRightExtended.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var highLeft = bodyLeftHighExtended.ConvertWorldToScreenCoordinates(_worldToScreen);
                        var highRight = bodyRightHighExtended.ConvertWorldToScreenCoordinates(_worldToScreen);
                        // A hit on either the ground-level cap or the top-level cap also accepts
                        // the unit.
                        if (UtilityMethods.PolygonCheck(_screenPoint, lowLeft, low1, low2, lowRight) || 
                            UtilityMethods.PolygonCheck(_screenPoint, highLeft, high1, high2, highRight))
                        {
                            closeUnitDistance = closeUnitDistanceCandidate;
                            closeEntity = entity;
                        }
                    }
                }
                
                // closeEntity stays Entity.Null unless some unit was accepted.
                return closeEntity != Entity.Null;
            }

            /// <summary>
            /// Rejects units in any excluded state, along with those missing Translation or
            /// UnitSizeBase, which RayUnitCollision reads without further checks.
            /// </summary>
            private bool IsInvalidUnit(Entity e)
            {
                if (_dead.HasComponent(e) || _isInside.HasComponent(e) || _exploded.HasComponent(e))
                {
                    return true;
                }

                if (_inTraining.HasComponent(e) || _unitOnTower.HasComponent(e))
                {
                    return true;
                }

                if (_ghostCitizen.HasComponent(e) || _delayedDestroy.HasComponent(e))
                {
                    return true;
                }

                if (!_translation.HasComponent(e) || !_unitSizeBase.HasComponent(e))
                {
                    return true;
                }

                return false;
            }
        }
        
        /// <summary>
        /// Picks a building for a ray using the same search as the unit job, but over the obstacle
        /// cache. It adds a map and fog check on each obstacle's parent and reports the parent
        /// entity.
        /// </summary>
        [BurstCompile]
        public struct BuildingRayCastJob : IJob
        {
            [ReadOnly]
            private float3 _from;
            [ReadOnly]
            private float3 _to;
            [ReadOnly]
            private WorldToScreen _worldToScreen;
            [ReadOnly]
            private float2 _screenPoint;
            /// <summary>
            /// Converts a parent's xz position to a cell index into _fogMap, or to -1 when the
            /// position is outside the playable map.
            /// </summary>
            [ReadOnly]
            private GlobalMap _globalMap;
            /// <summary>
            /// Read per cell in IsInvalidParent. A zero entry causes enemy and resource parents to
            /// be skipped.
            /// </summary>
            [ReadOnly]
            private NativeArray<int> _fogMap;
            [ReadOnly]
            private NativeIndexedList<Entity> _obstacleRayCache;
            /// <summary>
            /// For each layer-0 cell, the obstacle indices whose bounds touch it. These indices
            /// resolve through _obstacleRayCache.
            /// </summary>
            [ReadOnly]
            private NativeUniformMultiBoundLayout _obstacleUniformBoundMultiBound;
            /// <summary>
            /// Per-layer, per-cell counts for height bands 0 to 2, as in the unit job but with
            /// different thresholds.
            /// </summary>
            [ReadOnly]
            private NativeUniformTypeCounterLayout _obstacleRayHeightCache;
            [ReadOnly]
            private NativeArray<UniformSpace> _obstacleSearchSpaces;
            
            [ReadOnly]
            private ComponentDataFromEntity<Enemy> _enemy;
            [ReadOnly]
            private ComponentDataFromEntity<Parent> _parent;
            [ReadOnly]
            private ComponentDataFromEntity<BerryBush> _berryBush;
            [ReadOnly]
            private ComponentDataFromEntity<Translation> _translations;
            [ReadOnly]
            private ComponentDataFromEntity<LocalToWorld> _localToWorld;
            [ReadOnly]
            private ComponentDataFromEntity<ResourceSource> _resourceSource;
            [ReadOnly]
            private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;
            [ReadOnly]
            private ComponentDataFromEntity<InternalDisable> _internalDisable;
            [ReadOnly]
            private ComponentDataFromEntity<PickableResource> _pickableResource;
            [ReadOnly]
            private ComponentDataFromEntity<CollisionObstacleBase> _collisionObstacle;
            
            [WriteOnly]
            private NativeReference<Entity> _result;
            /// <summary>
            /// Per-run once-only marks for obstacle indices, as in the unit job.
            /// </summary>
            [WriteOnly]
            private NativeIndexedMarker _obstacleProcessMarker;

            /// <summary>
            /// Returns Entity.Null until the fog map exists, and then hands the fog array itself to
            /// the job.
            /// </summary>
            public static Entity Run(SystemBase system, float3 from, float3 to)
            {
                if (!FogOfWarCalculationSystem.FogMapDynamic.IsCreated)
                {
                    return Entity.Null;
                }
                
                var mainCamera = system.GetSingleton<MainCameraRoot>();
                var entityManager = system.EntityManager;
                var worldToScreen = WorldToScreen.Create(entityManager.GetComponentObject<Camera>(mainCamera.camera), 1f);
                var screenPoint = to.ConvertWorldToScreenCoordinates(worldToScreen);
                var obstacleCacheContainer = system.GetSingleton<RayObstacleCacheSingleton>().Container;
                // The friendly global map supplies the cell indexing that is used against the fog
                // map.
                var globalMap = system.GetSingleton<GlobalMapFriendlySingleton>().Container;
               
                var result = new NativeReference<Entity>(Allocator.TempJob) {Value = Entity.Null};
                var obstacleProcessMarker = new NativeIndexedMarker(obstacleCacheContainer.Cache.Capacity, Allocator.TempJob);

                var job = new BuildingRayCastJob()
                {
                    _from = from,
                    _to = to,
                    _worldToScreen = worldToScreen,
                    _screenPoint = screenPoint,
                    _obstacleProcessMarker = obstacleProcessMarker,
                    _fogMap = FogOfWarCalculationSystem.FogMapDynamic,
                    _globalMap = globalMap,
                    _obstacleRayCache = obstacleCacheContainer.Cache,
                    _obstacleUniformBoundMultiBound = obstacleCacheContainer.MultiBoundLayout,
                    _obstacleRayHeightCache = obstacleCacheContainer.HeightMap,
                    _obstacleSearchSpaces = obstacleCacheContainer.HeightMap.SpacesAsNativeArray(),
                    _enemy = system.GetComponentDataFromEntity<Enemy>(true),
                    _parent = system.GetComponentDataFromEntity<Parent>(true),
                    _berryBush = system.GetComponentDataFromEntity<BerryBush>(true),
                    _translations = system.GetComponentDataFromEntity<Translation>(true),
                    _localToWorld = system.GetComponentDataFromEntity<LocalToWorld>(true),
                    _resourceSource = system.GetComponentDataFromEntity<ResourceSource>(true),
                    _delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
                    _internalDisable = system.GetComponentDataFromEntity<InternalDisable>(true),
                    _pickableResource = system.GetComponentDataFromEntity<PickableResource>(true),
                    _collisionObstacle = system.GetComponentDataFromEntity<CollisionObstacleBase>(true),
                    _result = result,
                };
                // Completes the writers of both shared containers before the synchronous Run.
                SharedNativeContainersUtility.CompleteDependencies<RayObstacleCacheSingleton>(system);
                SharedNativeContainersUtility.CompleteDependencies<GlobalMapFriendlySingleton>(system);
                job.Run();

                var finalResult = result.Value;
                result.Dispose();
                obstacleProcessMarker.Dispose();

                return finalResult;
            }

            /// <summary>
            /// Only a hit obstacle's Parent is written. Reading it cannot fail, because
            /// IsInvalidObstacle rejects obstacles without Parent.
            /// </summary>
            [ExcludeFromDocs]
            public void Execute()
            {
                var from = _from;
                var to = _to;
                var closeEntity = RayObstacleSearch(_obstacleSearchSpaces.Length - 1, from, to);
                if (closeEntity != Entity.Null)
                {
                    _result.Value = _parent[closeEntity].Value;
                }
            }

            /// <summary>
            /// Uses the same layer-by-layer search as RayUnitSearch, but without a separate
            /// original origin, because obstacle boxes are built from their transforms alone.
            /// </summary>
            private Entity RayObstacleSearch(int searchLayerIndex, float3 from, float3 to)
            {
                var uniformSpace = _obstacleSearchSpaces[searchLayerIndex];
                if (!uniformSpace.ClampLine(ref from, ref to))
                {
                    return Entity.Null;
                }

                var line = UniformLineRasterIterator.Create(uniformSpace, from.xz, to.xz);
                while (line.Next(out var localPosition))
                {
                    var minHeight0 = (int)math.max(0f, math.floor(to.y));
                    var maxHeight0 = math.ceil(from.y);
                    // The band thresholds here are 5 and 24. For example, from.y = 30 and to.y = 6
                    // give maxHeight 2 and minHeight 1, so bands 1 and 2 are checked.
                    var minHeight = (byte)math.select(math.select(1, 2, minHeight0 >= 24), 0, minHeight0 <= 5);
                    var maxHeight = (byte)math.select(math.select(1, 2, maxHeight0 >= 24f), 0, maxHeight0 <= 5f);

                    for (var checkHeight = minHeight; checkHeight <= maxHeight; checkHeight++)
                    {
                        var localId = uniformSpace.LocalToIndex(localPosition);
                        if (_obstacleRayHeightCache.Get(checkHeight, searchLayerIndex, in localId) <= 0) continue;
                        var localToWorldBound = (float4)uniformSpace.LocalToWorldBound(localPosition);
                        localToWorldBound.xy += 0.1f;
                        localToWorldBound.zw -= 0.1f;

                        var checkFrom = from;
                        var checkTo = to;
                        if (!UtilityMethods.ClampLine(localToWorldBound, ref checkFrom, ref checkTo)) continue;
                        
                        if (searchLayerIndex > 0)
                        {
                            var closeEntity = RayObstacleSearch(searchLayerIndex - 1, checkFrom, checkTo);
                            if (closeEntity != Entity.Null)
                            {
                                return closeEntity;
                            }
                        }
                        else
                        {
                            // As in the unit search, layer 0 tests obstacles with this layer's
                            // clamped segment, while the cell picks the bound list.
                            if (ObstacleCollision(localPosition, from, to, out var closeEntity))
                            {
                                return closeEntity;
                            }
                        }

                        // The first band that passes ends the work for this cell.
                        break;
                    }
                }
                return Entity.Null;
            }
            
            /// <summary>
            /// Tests each obstacle listed in one layer-0 cell against the screen point using its
            /// transformed box, and keeps the nearest accepted one. On a tie the earlier obstacle
            /// is kept, because equal distances are skipped.
            /// </summary>
            private bool ObstacleCollision(int2 localPosition, float3 from, float3 to, out Entity closeEntity)
            {
                closeEntity = Entity.Null;
                var closeEntityDistance = float.MaxValue;
                
                var layer0Space = _obstacleSearchSpaces[0];
                var uniformId = layer0Space.LocalToIndex(localPosition);
                
                var bounds = _obstacleUniformBoundMultiBound.AsNativeArray(uniformId);
                for (var indexOfBounds = 0; indexOfBounds < bounds.Length; indexOfBounds++)
                {
                    var obstacleIndex = bounds[indexOfBounds];
                    // Changes the mark from 0 to 2 and skips obstacles already marked, so each
                    // obstacle is tested at most once per Run.
                    if (_obstacleProcessMarker.CompareExchangeMark(obstacleIndex, 2, 0) != 0) 
                        continue;
                    
                    var entity = _obstacleRayCache[obstacleIndex];
                    // Rejects null or disabled obstacles and those missing the components read
                    // below.
                    if(IsInvalidObstacle(entity)) continue;
                    
                    // The parent decides map and fog filtering, while the obstacle itself supplies
                    // only the geometry.
                    var parent = _parent[entity].Value;
                    if(IsInvalidParent(parent)) continue;
                    
                    var localToWorld = _localToWorld[entity].Value;
                    var worldPosition = _translations[entity].Value;
                    // Measures the distance from the segment start to the obstacle's Translation
                    // after it is transformed by the obstacle's own LocalToWorld matrix.
                    var distance = math.length(math.mul(localToWorld, new float4(worldPosition, 1)).xyz - from);
                    if (distance >= closeEntityDistance) continue;
                    var collisionObstacle = _collisionObstacle[entity];
                    var collisionObstacleValue = collisionObstacle.value.Value;
                    // The xz rejection bound uses the larger of the base and top footprints, so a
                    // shape whose top differs from its base is still covered.
                    var width = math.max(collisionObstacleValue.width, collisionObstacleValue.topWidth);
                    var length = math.max(collisionObstacleValue.length, collisionObstacleValue.topLength);
                    var localToWorldBound = UtilityMethods.WorldToWorldBound(localToWorld, width, length);
                    if(!UtilityMethods.IsIntersect(from.xz, to.xz, localToWorldBound)) continue;
            
                    // Builds four base corners at y = 0 from ±width and ±length, and four top
                    // corners at the obstacle's height from ±topWidth and ±topLength. All eight go
                    // from local space to world space through LocalToWorld.
                    var low1 = math.mul(localToWorld, new float4(collisionObstacleValue.width, 0, collisionObstacleValue.length, 1)).xyz;
                    var low2 = math.mul(localToWorld, new float4(collisionObstacleValue.width, 0, -collisionObstacleValue.length, 1)).xyz;
                    var low3 = math.mul(localToWorld, new float4(-collisionObstacleValue.width, 0, -collisionObstacleValue.length, 1)).xyz;
                    var low4 = math.mul(localToWorld, new float4(-collisionObstacleValue.width, 0, collisionObstacleValue.length, 1)).xyz;
                    var high1 = math.mul(localToWorld, new float4(collisionObstacleValue.topWidth, collisionObstacleValue.height, collisionObstacleValue.topLength, 1)).xyz;
                    var high2 = math.mul(localToWorld, new float4(collisionObstacleValue.topWidth, collisionObstacleValue.height, -collisionObstacleValue.topLength, 1)).xyz;
                    var high3 = math.mul(localToWorld, new float4(-collisionObstacleValue.topWidth, collisionObstacleValue.height, -collisionObstacleValue.topLength, 1)).xyz;
                    var high4 = math.mul(localToWorld, new float4(-collisionObstacleValue.topWidth, collisionObstacleValue.height, collisionObstacleValue.topLength, 1)).xyz;

                    var a1 = low1.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var a2 = low2.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var a3 = low3.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var a4 = low4.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var b1 = high1.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var b2 = high2.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var b3 = high3.ConvertWorldToScreenCoordinates(_worldToScreen);
                    var b4 = high4.ConvertWorldToScreenCoordinates(_worldToScreen);

                    // Tests the screen point against the bottom, the top and the four side faces.
                    // Each face is given as projected base corners (a) and top corners (b) in
                    // matching order.
                    if (
                        UtilityMethods.PolygonCheck(_screenPoint, a1, a2, a3, a4) ||
                        UtilityMethods.PolygonCheck(_screenPoint, b1, b2, b3, b4) ||
                        UtilityMethods.PolygonCheck(_screenPoint, a1, a2, b2, b1) ||
                        UtilityMethods.PolygonCheck(_screenPoint, a2, a3, b3, b2) ||
                        UtilityMethods.PolygonCheck(_screenPoint, a3, a4, b4, b3) ||
                        UtilityMethods.PolygonCheck(_screenPoint, a4, a1, b1, b4)
                    )
                    {
                        closeEntityDistance = distance;
                        closeEntity = entity;
                    }
                }
                
                return closeEntity != Entity.Null;
            }

            /// <summary>
            /// Requires a non-null, enabled obstacle that has Parent, CollisionObstacleBase,
            /// LocalToWorld and Translation, all of which ObstacleCollision reads.
            /// </summary>
            private bool IsInvalidObstacle(Entity e)
            {
                if (e == Entity.Null)
                {
                    return true;
                }

                if (_internalDisable.HasComponent(e))
                {
                    return true;
                }
                
                if (!_parent.HasComponent(e) || !_collisionObstacle.HasComponent(e))
                {
                    return true;
                }

                if (!_localToWorld.HasComponent(e) || !_translations.HasComponent(e))
                {
                    return true;
                }

                return false;
            }
            
            /// <summary>
            /// Rejects a missing or pending-destroy parent, one without Translation, and one whose
            /// position lies outside the playable map.
            /// </summary>
            private bool IsInvalidParent(Entity e)
            {
                if (e == Entity.Null || _delayedDestroy.HasComponent(e))
                {
                    return true;
                }

                if (!_translations.HasComponent(e))
                {
                    return true;
                }

                var localPosition = _globalMap.GetPlayableMapRealCellIndex(_translations[e].Value.xz);
                if (localPosition == -1)
                {
                    return true;
                }
      
                // In a cell whose fog entry is zero, enemy, resource-source, berry-bush and
                // pickable-resource parents are skipped, while other parents remain selectable.
                if(_fogMap[localPosition] == 0) 
                {
                    if (_enemy.HasComponent(e) || _resourceSource.HasComponent(e))
                    {
                        return true;
                    }

                    if (_berryBush.HasComponent(e) || _pickableResource.HasComponent(e))
                    {
                        return true;
                    }
                }
                
                return false;
            }
        }
    }
}
