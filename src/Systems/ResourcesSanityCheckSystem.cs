/*
 * Once per second, finds dropped resources and processed corpses that sit outside the playable map
 * or in a cell with region id at or below zero, and moves them to the nearest walkable,
 * region-owned cell, or destroys them if none is near. Such entities that stay under water get a
 * delayed destroy instead. The check runs as one parallel job that reads the global map and writes
 * each entity's own Translation. Structural changes go through the change and destroy command
 * buffers, keyed by entityInQueryIndex.
 */
using System;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Random = Unity.Mathematics.Random;
using SingletonComponents = Components.SingletonComponents;

namespace Systems
{
    /// <summary>
    /// Runs after physics so the check sees positions already moved this frame.
    /// </summary>
    [UpdateAfter(typeof(ComponentSystemGroups.PhysicsSystemsGroup))]
    public class ResourcesSanityCheckSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Filled by WithStoreEntityQueryInField from the ForEach query below.
        /// </summary>
        EntityQuery _resourcesQuery;
        /// <summary>
        /// Seconds left until the next check; starts at zero, so the first update runs the check at
        /// once.
        /// </summary>
        float _counter;

        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<SingletonComponents.GameRunningSingleton>();
            RequireSingletonForUpdate<SingletonComponents.CurrentSettingsSingleton>();
            RequireSingletonForUpdate<GlobalMapFriendlySingleton>();
        }

        protected override void OnUpdateSimulation()
        {
            // No relocation once a win or lose state exists.
            if (HasSingleton<SingletonComponents.WinLoseSingleton>())
                return;

            // Throttle: with a 0.016 s frame the check runs about every 62 frames, since the
            // counter is reset to 1 and counts down.
            _counter -= Time.DeltaTime;
            if (_counter > 0)
                return;
            _counter = 1f;
			
			var parallelBuffer    = ChangeCommandBuffer.AsParallelWriter();
		
			var destroyParallelBuffer    = DestroyCommandBuffer.AsParallelWriter();

			
			ThreadRandom random = GetSingleton<ThreadRandomSingleton>().Random;
			var settings = GetSingleton<SingletonComponents.CurrentSettingsSingleton>();
			GetSingleton<SingletonComponents.CurrentSessionTimeSingleton>();
			int cellSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
			// Half a cell, used to build the cell rectangle around a found cell centre.
			float cellSizeHalf = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize / 2f;
			int mapWidth = settings.missionDifficultyConfiguration.mapGenerator.data.common.mapWidth;
			GlobalMap globalMap = this.GetContainer<GlobalMap, GlobalMapFriendlySingleton>();
			var translationData = GetComponentDataFromEntity<Translation>();
			var linkedBuffer = GetBufferFromEntity<LinkedEntityGroup>(true);

			Dependency = this.GetReadDependency<GlobalMapFriendlySingleton>(Dependency);
			
			// Each entity writes only its own Translation, which is why the parallel-for
			// restriction on translationData can be lifted.
			Entities.WithAll<Translation>().
				 WithAny<DeadProcessed, PickableResource>()
				.WithNone<Exploded, Reserved, OnStorage, Enemy>().
				WithStoreEntityQueryInField(ref _resourcesQuery).
				WithNativeDisableParallelForRestriction(translationData).
				WithReadOnly(linkedBuffer).
				WithReadOnly(globalMap).
				ForEach((Entity e, int entityInQueryIndex) =>
				    {
					    var position = translationData[e];
					    float2 pos = position.Value.xz;
					    GlobalMapCellFlags cell = globalMap.GetFullMapCellValueByPos(pos);
					    var underWater = cell.IsAllBitSet(GlobalMapCellFlags.Water);
					    bool isInMap = cell.IsAllBitSet(GlobalMapCellFlags.InPlayableMap);

					    // Dead, non-pickable entities under water skip relocation and fall through
					    // to the delayed destroy.
					    if (HasComponent<PickableResource>(e)|| !underWater)
					    {
						    // Relocation only when the spot is outside the playable map or has no
						    // valid region.
						    if (!isInMap || globalMap.GetRegionIdByPosition(pos) <= 0)
						    {
							    // The generator is used only for the jitter in the second search.
							    ref var randomValue = ref random.GetRandomRef();

							    //1. поиск проходимой

							    WaveSearchIterator<GlobalMapCellFlags> iterator =
								    new WaveSearchIterator<GlobalMapCellFlags>(globalMap.FullCellMap, cellSize, mapWidth,
									    position.Value.xz, 20);

							    float closestDistance = float.MaxValue;
							    float2 closestCellCenter = float2.zero;
							    bool closestCellFound = false;
							    while (iterator.MoveNext())
							    {
								    // Only after a whole search level is done is the best
								    // candidate taken, so the nearest cell of that level wins, not
								    // the first one seen.
								    if (iterator.LevelFinished && closestCellFound)
								    {
									    // Clamps the entity to the found cell, inset by 0.5: with
									    // cellSize 4 and centre (10,10) the rectangle is
									    // (8.5,8.5)–(11.5,11.5), so (3,10) becomes (8.5,10).
									    float2 closestPosInRect =
										    UtilityMethods.ClosestPointOnRect(
											    closestCellCenter - cellSizeHalf + 0.5f,
											    closestCellCenter + cellSizeHalf - 0.5f, position.Value.xz);

									    // The clamped point can still fall in a spot with no
									    // region, so a finer search over the playable map with
									    // cell size 1 and reach 10 follows.
									    if (globalMap.GetRegionIdByPosition(closestPosInRect) <= 0)
									    {
										    WaveSearchIterator<int> iterator2 =
											    new WaveSearchIterator<int>(globalMap.PlayableRealMap, 1,
												    globalMap.PlayableMapRealSize,
												    closestPosInRect, 10);

										    float closestDistance2 = float.MaxValue;
										    float2 closestCellCenter2 = float2.zero;
										    bool closestCellFound2 = false;
										    while (iterator2.MoveNext())
										    {
											    if (iterator2.LevelFinished && closestCellFound2)
											    {
												    // Jitter of about ±0.45 keeps the point inside the
												    // unit cell and spreads items dropped on the same
												    // spot.
												    closestPosInRect = closestCellCenter2 +
												                       randomValue.NextFloat2(-0.45f, 0.46f);
												    break;
											    }

											    if (iterator2.Current(out var value))
											    {
												    if (value > 0)
												    {
													    if (iterator2.CurrentWorldPosition(out float2 worldPosition2))
													    {
														    var distance = math.distancesq(worldPosition2,
															    position.Value.xz);
														    if (distance < closestDistance2)
														    {
															    closestDistance2 = distance;
															    closestCellCenter2 = worldPosition2;
															    closestCellFound2 = true;
														    }
													    }
												    }
											    }
										    }
									    }


									    // If the fine search found nothing, the clamped point is
									    // used as is.
									    position.Value = closestPosInRect.ToF3();
									    if (HasComponent<PickableResource>(e))
									    {
										    // Obstacles linked to a moved pickable resource get
										    // ForceCacheUpdate so their ray obstacle cache is
										    // rebuilt for the new position.
										    if (linkedBuffer.HasComponent(e))
										    {
											    var buffer = linkedBuffer[e];
											    for (int j = 0; j < buffer.Length; j++)
											    {
												    Entity linkedEntity = buffer[j].Value;
												    if (HasComponent<Components.CollisionObstacleBase>(linkedEntity)
												        && HasComponent<Components.SystemStateComponents.RayObstacleCacheState>(linkedEntity))
												    {
                                                        parallelBuffer.AddComponent<ForceCacheUpdate>(
                                                            entityInQueryIndex, linkedEntity);
												    }
											    }
										    }
									    }

									    translationData[e] = position;

									    return;
								    }

								    if (iterator.Current(out GlobalMapCellFlags flags))
								    {
									    if ((flags & GlobalMapCellFlags.Walkable) != 0
									        && (flags & GlobalMapCellFlags.InPlayableMap) != 0)
									    {
										    if (iterator.CurrentWorldPosition(out float2 worldPosition))
										    {
											    var regionId = globalMap.GetRegionIdByPosition(worldPosition);
											    // Region id zero is accepted here, unlike the checks
											    // at 77 and 99, which reject it.
											    if (regionId >= 0)
											    {
												    var distance = math.distancesq(worldPosition, position.Value.xz);
												    if (distance < closestDistance)
												    {
													    closestDistance = distance;
													    closestCellCenter = worldPosition;
													    closestCellFound = true;
												    }
											    }
										    }
									    }
								    }
							    }

							    //уничтожаем
							    destroyParallelBuffer.DestroyEntity(entityInQueryIndex, e);
							    // Reached only when the search runs out without a candidate; the
							    // entity was destroyed above.
							    return;
						    }
					    }

					    // Also reached by pickable resources under water that are already in a
					    // valid region.
					    if (underWater)
					    {
						    if (!HasComponent<DelayedDestroy>(e))
						    {
							    // Added once; the HasComponent check keeps an existing countdown
							    // from being restarted on each pass.
							    parallelBuffer.AddComponent<DelayedDestroy>(entityInQueryIndex, e, new DelayedDestroy()
							    {
								    timeLeft = 2,
								    undergroundMoveVelocity = 3
							    });
						    }
					    }
				    }).ScheduleParallel();

			this.AddReadDependency<GlobalMapFriendlySingleton>(Dependency);
        }
    }
}
