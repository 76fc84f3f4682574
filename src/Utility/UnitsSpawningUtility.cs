using System;
using System.Diagnostics;
using Components;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Components.Structs;
using Components.SystemStateComponents;
using ScriptableObjectDefinitions;
using Systems.IndicatorsSystems;
using Systems.WorkersDistribution;
using UI;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Structs = ScriptableObjectDefinitions.Structs;
using HelpersStorage = UI.HelpersStorage;

namespace Utility
{
    public struct UnitSpawnUtility
    {
        public struct MainThread
        {
            private NativeParallelHashMap<int, Entity>      _prefabsMap;
            private CurrentSettingsSingleton                _currentSettings;
            private CitizensViewUtility                     _citizensViewUtility;

            private bool _initialized;

            [Conditional("UNITY_EDITOR")]
            private void InitializedSafety()
            {
#if UNITY_EDITOR
                if (_initialized == false)
                    throw new Exception($"[Critical Error] - [{typeof(MainThread)}] Struct was not initialized.");
#endif
            }
            
            public static MainThread Init(NativeParallelHashMap<int, Entity> prefabsMap, CurrentSettingsSingleton currentSettings)
            {
                return new MainThread()
                       {
                           _prefabsMap = prefabsMap,
                           _currentSettings = currentSettings,
                           _citizensViewUtility = CitizensViewUtility.Initialize(currentSettings),
                           _initialized = true
                       };
            }

            public Entity Spawn(Entity prefab, float3 position, quaternion rotation,
                                bool setDefendState, bool withLoitering, bool isPlayerSummon,
                                EntityCommandBuffer changeBuffer, EntityManager entityManager)
            {
                var isUndeadCitizen     = entityManager.HasComponent<UndeadCitizen>(prefab);
                var isEnemy             = entityManager.HasComponent<Enemy>(prefab);
                var isCaravan           = entityManager.HasComponent<Caravan>(prefab);
                var isCursedGround      = entityManager.HasComponent<CursedGroundSpreader>(prefab);
            
                var result = changeBuffer.Instantiate(prefab);

                changeBuffer.SetComponent(result, new Translation { Value = position });
                changeBuffer.SetComponent(result, new Rotation { Value = rotation });
                changeBuffer.SetComponent(result, new MmAnimationPropertyTime(){ Value = UnityEngine.Random.Range(0, 100) });

                if (isCaravan)
                    return result;
            
                var peopleCapacity = 0;
                if (!isEnemy)
                {
                    var priceBase      = entityManager.GetComponentData<PriceBase>(prefab);
                    peopleCapacity     = priceBase.Value().peoplePrice - 1;
                }
            
                if (setDefendState)
                {
                    changeBuffer.AddComponent(result, new InDefend(position.xz));
                    changeBuffer.AddComponent(result, new UnitFightState(UnitFightStates.InDefend));
                }
                
                if (isEnemy)
                {
                    var ed = entityManager.HasComponent<EnemyLoiteringData>(prefab);
                    if (withLoitering & ed)
                    {
                        var enemySettings = entityManager.GetComponentData<Enemy>(prefab);
                        var delayRange    = enemySettings.value.Value.loiteringDelayTimeRange;
                        
                        changeBuffer.AddComponent(result, new EnemyLoiteringData
                                                          {
                                                              loiteringAnchor = position.xz,
                                                              loiteringCooldown = UnityEngine.Random.Range(delayRange.x, delayRange.y),
                                                          });
                    }

                    changeBuffer.AddComponent(result, new HideUnitInFog { Value = 1.0f });
                }
                else if (isPlayerSummon == false && false == isUndeadCitizen)
                {
                    //Create player regular unit
                    changeBuffer.AddComponent(result, new Citizen { isMan = UnityEngine.Random.Range(0, 2) > 0 });
                    changeBuffer.AddComponent(result, new ParentBuildingState { value = Entity.Null });
                    changeBuffer.AddComponent(result, new Homeless(){timeLeft = 0.0f});
                }

                if (isCursedGround)
                {
                    IndicatorsUtility.AddUiIndicator(new CommandBufferCommands(changeBuffer, Entity.Null), HelpersStorage.UIIndicatorType.UndeadSpreader, result);
                }

                if (peopleCapacity <= 0 | isPlayerSummon | _currentSettings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
                    return result;
            
                var ghostBuffer = changeBuffer.AddBuffer<GhostCitizenReference>(result);
                for (var i = 0; i < peopleCapacity; i++)
                {
                    var isMaleView      = UnityEngine.Random.Range(0, 2) > 0;
                    var nextGhostRef    = changeBuffer.Instantiate(_prefabsMap[_citizensViewUtility.GetViewReference(CitizenType.Unemployed, isMaleView)]);
                    ghostBuffer.Add(new GhostCitizenReference(nextGhostRef));

                    changeBuffer.SetComponent(nextGhostRef, new Translation { Value = new float3(0, -999, 0) });
                    changeBuffer.AddComponent(nextGhostRef, new GhostCitizen(result));
                    changeBuffer.AddComponent(nextGhostRef, new ParentBuildingState { value = Entity.Null });
                    changeBuffer.AddComponent(nextGhostRef, new Homeless() {timeLeft = 0.0f});
                }
                return result;
            }
        }
        
        public struct JobThread
        {
            [ReadOnly]
            private ComponentDataFromEntity<CursedGroundSpreader>   _cursedGroundSpreaderRO;
            
            [ReadOnly]
            private ComponentDataFromEntity<UndeadLoitering>        _undeadLoiteringDataRO;
            [ReadOnly]
            private ComponentDataFromEntity<UndeadCitizen>          _undeadCitizenDataRO;
            
            [ReadOnly]
            private ComponentDataFromEntity<PriceBase>              _priceBaseDataRO;
            
            [ReadOnly]
            private ComponentDataFromEntity<Caravan>                _caravanDataRO;
            
            [ReadOnly]
            private ComponentDataFromEntity<Enemy>                  _enemyDataRO;
            
            [ReadOnly]
            private NativeParallelHashMap<int, Entity>              _prefabsMap;
            private Structs.CitizenPrefabReferenceSet               _unemployedPrefabs;

            private MissionConfiguration.GameFaction                _missionFaction;
            
            private bool _initialized;

            [Conditional("UNITY_EDITOR")]
            private void InitializedSafety()
            {
#if UNITY_EDITOR
                if (_initialized == false)
                    throw new Exception($"[Critical Error] - [{typeof(JobThread)}] Struct was not initialized.");
#endif
            }

            public static JobThread Init(SystemBase system, NativeParallelHashMap<int, Entity> prefabsMap, CurrentSettingsSingleton currentSettings)
            {
                var citizensViewUtility = CitizensViewUtility.Initialize(currentSettings);

                return new JobThread()
                       {
                           _initialized = true,
                           
                           _cursedGroundSpreaderRO = system.GetComponentDataFromEntity<CursedGroundSpreader>(isReadOnly: true),
                           
                           _undeadLoiteringDataRO = system.GetComponentDataFromEntity<UndeadLoitering>(isReadOnly: true),
                           _undeadCitizenDataRO = system.GetComponentDataFromEntity<UndeadCitizen>(isReadOnly: true),
                           
                           _priceBaseDataRO = system.GetComponentDataFromEntity<PriceBase>(isReadOnly: true),
                           
                           _caravanDataRO = system.GetComponentDataFromEntity<Caravan>(isReadOnly: true),
                           
                           _enemyDataRO = system.GetComponentDataFromEntity<Enemy>(isReadOnly: true),

                           _prefabsMap = prefabsMap,
                           _unemployedPrefabs = citizensViewUtility.GetViewReferences(CitizenType.Unemployed),

                           _missionFaction = currentSettings.missionConfiguration.faction
                       };
            }
            
            public bool IsCaravan(Entity prefab) => _caravanDataRO.HasComponent(prefab);
            public bool IsEnemy(Entity prefab) => _enemyDataRO.HasComponent(prefab);
            public bool IsUndeadCitizen(Entity prefab) => _undeadCitizenDataRO.HasComponent(prefab);

            public Entity Spawn(Entity source, Entity prefab, float3 position, quaternion rotation,
                                  bool setDefendState, bool withLoitering, bool isPlayerSummon,
                                  EntityCommandBuffer changeBuffer, ref Unity.Mathematics.Random random)
            {
                var isCursedGround  = _cursedGroundSpreaderRO.HasComponent(prefab);
                var isUndeadCitizen = _undeadCitizenDataRO.HasComponent(prefab);
                var isEnemy         = _enemyDataRO.HasComponent(prefab);
                var isCaravan       = _caravanDataRO.HasComponent(prefab);
            
                var result = changeBuffer.Instantiate(prefab);

                changeBuffer.SetComponent(result, new Translation { Value = position });
                changeBuffer.SetComponent(result, new Rotation { Value = rotation });
                changeBuffer.SetComponent(result, new MmAnimationPropertyTime(){ Value = random.NextFloat(0, 100) });

                if (isCaravan)
                    return result;

                var peopleCapacity  = 0;

                if (isEnemy == false)
                {
                    var priceBase       = _priceBaseDataRO[prefab];
                    peopleCapacity   = priceBase.Value().peoplePrice - 1;
                }

                if (setDefendState)
                {
                    changeBuffer.AddComponent(result, new InDefend(position.xz));
                    changeBuffer.AddComponent(result, new UnitFightState(UnitFightStates.InDefend));
                }

                if (isEnemy)
                {
                    var hasLoitering        = _enemyDataRO[prefab].value.Value.loiteringRadius > 0 && math.any(_enemyDataRO[prefab].value.Value.loiteringDelayTimeRange > 0);
                    if (withLoitering & hasLoitering)
                    {
                        var delayRange    = _enemyDataRO[prefab].value.Value.loiteringDelayTimeRange;

                        var loiteringData = new EnemyLoiteringData
                                            {
                                                loiteringAnchor   = position.xz,
                                                loiteringCooldown = random.NextFloat(delayRange.x, delayRange.y)
                                            };
                        changeBuffer.SetComponent(result, loiteringData);
                    }
                        
                    changeBuffer.AddComponent(result, new HideUnitInFog { Value = 1.0f });
                }
                else if (withLoitering && isUndeadCitizen && _undeadLoiteringDataRO.HasComponent(prefab))
                {
                    var loiteringInit   = _undeadLoiteringDataRO[prefab];
                    loiteringInit.loiteringReference    = source;
                    
                    changeBuffer.SetComponent(result, loiteringInit);
                }
                else if (isPlayerSummon == false && false == isUndeadCitizen)
                {
                    //Create player regular unit
                    changeBuffer.AddComponent(result, new Citizen { isMan = random.NextBool() });
                    changeBuffer.AddComponent(result, new ParentBuildingState { value = Entity.Null });
                    changeBuffer.AddComponent(result, new Homeless(){timeLeft = 0.0f});
                }

                if (isCursedGround)
                {
                    IndicatorsUtility.AddUiIndicator(new CommandBufferCommands(changeBuffer, Entity.Null), HelpersStorage.UIIndicatorType.UndeadSpreader, result);
                }

                if (peopleCapacity <= 0 | isPlayerSummon | _missionFaction is MissionConfiguration.GameFaction.Undead)
                    return result;
            
                var ghostBuffer = changeBuffer.AddBuffer<GhostCitizenReference>(result);
                for (var i = 0; i < peopleCapacity; i++)
                {
                    var isMaleView      = random.NextBool();
                    var nextGhostRef    = changeBuffer.Instantiate(_prefabsMap[isMaleView ? _unemployedPrefabs.manPrefab : _unemployedPrefabs.womanPrefab]);
                    ghostBuffer.Add(new GhostCitizenReference(nextGhostRef));

                    changeBuffer.SetComponent(nextGhostRef, new Translation { Value = new float3(0, -999, 0) });
                    changeBuffer.AddComponent(nextGhostRef, new GhostCitizen(result));
                    changeBuffer.AddComponent(nextGhostRef, new ParentBuildingState { value = Entity.Null });
                    changeBuffer.AddComponent(nextGhostRef, new Homeless(){ timeLeft = 0.0f});
                }
                return result;
            }
            
            public Entity Spawn(Entity prefab, float3 position, quaternion rotation,
                                  bool setDefendState, bool withLoitering, bool isPlayerSummon,
                                  EntityCommandBuffer.ParallelWriter changeBufferParallel, int batchIndex,
                                  ref Unity.Mathematics.Random random)
            {
                var isUndeadCitizen = _undeadCitizenDataRO.HasComponent(prefab);
                var isEnemy         = _enemyDataRO.HasComponent(prefab);
                var isCaravan       = _caravanDataRO.HasComponent(prefab);
            
                var result = changeBufferParallel.Instantiate(batchIndex, prefab);
                changeBufferParallel.SetComponent(batchIndex, result, new Translation {Value = position});
                changeBufferParallel.SetComponent(batchIndex, result, new Rotation {Value = rotation});
                changeBufferParallel.SetComponent(batchIndex, result, new MmAnimationPropertyTime(){ Value = random.NextFloat(0, 100) });

                if (isCaravan)
                    return result;

                var peopleCapacity = 0;

                if (isEnemy == false)
                {
                    var priceBase   = _priceBaseDataRO[prefab];
                    peopleCapacity  = priceBase.Value().peoplePrice - 1;
                }
            
                if (setDefendState)
                {
                    changeBufferParallel.AddComponent(batchIndex, result, new InDefend(position.xz));
                    changeBufferParallel.AddComponent(batchIndex, result, new UnitFightState(UnitFightStates.InDefend));
                }

                if (isEnemy)
                {
                    var hasLoitering = _enemyDataRO[prefab].value.Value.loiteringRadius > 0 && math.any(_enemyDataRO[prefab].value.Value.loiteringDelayTimeRange > 0);
                    if (withLoitering & hasLoitering)
                    {
                        var delayRange  = _enemyDataRO[prefab].value.Value.loiteringDelayTimeRange;
                        var loiteringData = new EnemyLoiteringData
                                            {
                                                loiteringAnchor   = position.xz,
                                                loiteringCooldown = random.NextFloat(delayRange.x, delayRange.y)
                                            };
                        changeBufferParallel.SetComponent(batchIndex, result, loiteringData);
                    }

                    changeBufferParallel.AddComponent(batchIndex, result, new HideUnitInFog { Value = 1.0f });
                }
                else if (isPlayerSummon == false && false == isUndeadCitizen)
                {
                    //Create player regular unit
                    changeBufferParallel.AddComponent(batchIndex, result, new Citizen { isMan = random.NextBool() });
                    changeBufferParallel.AddComponent(batchIndex, result, new ParentBuildingState { value = Entity.Null });
                    changeBufferParallel.AddComponent(batchIndex, result, new Homeless(){timeLeft = 0.0f});
                }

                if (peopleCapacity <= 0 | isPlayerSummon | _missionFaction is MissionConfiguration.GameFaction.Undead)
                    return result;
            
                var ghostBuffer = changeBufferParallel.AddBuffer<GhostCitizenReference>(batchIndex, result);
                for (var i = 0; i < peopleCapacity; i++)
                {
                    var nextGhostRef = changeBufferParallel.Instantiate(batchIndex, _prefabsMap[random.NextBool() ? _unemployedPrefabs.manPrefab : _unemployedPrefabs.womanPrefab]);
                    ghostBuffer.Add(new GhostCitizenReference(nextGhostRef));

                    changeBufferParallel.SetComponent(batchIndex, nextGhostRef, new Translation {Value = new float3(0, -999, 0)});
                    changeBufferParallel.AddComponent(batchIndex, nextGhostRef, new GhostCitizen(result));
                    changeBufferParallel.AddComponent(batchIndex, nextGhostRef, new ParentBuildingState { value = Entity.Null });
                    changeBufferParallel.AddComponent(batchIndex, nextGhostRef, new Homeless(){timeLeft = 0.0f});
                }
                return result;
            }
        }
    }
    
    public struct UnitTowerUtility
    {
        public bool AllowedPlacing(TowerPlace towerPlace, PlaceElementsMetadata metadata, UnitSizeBaseData unitSize)
        {
            var towerSize = unitSize.UnitTowerSize;
            ref var towerPlaceRef = ref towerPlace.Blob.Value;

            if (towerPlaceRef.towerType == PlacesPatternType.Ship)
                return unitSize.ShipAvailable;
            if (towerSize == 0) 
                return false;
            if (metadata.UnitTowerSize == towerSize)
                return true;
            if (metadata.UnitTowerSize != 0)
                return false;

            return towerPlaceRef.HasPlaces(towerSize);
        }

        public static int GetPositionsSize(ref TowerPlaceBase towerPlace, float4x4 ltw, UnitTowerSize size)
        {
            switch (size)
            {
                case UnitTowerSize.Small:
                    return towerPlace.SmallUnitPlaces.Length;
                case UnitTowerSize.Middle:
                    return towerPlace.MiddleUnitPlaces.Length;
                case UnitTowerSize.Big:
                    return towerPlace.BigUnitPlaces.Length;
                default:
                    throw new NotImplementedException($"Missing BlobArray for '{(int)size}' size type;");
            }
        }
        public static float3 GetPosition(ref TowerPlaceBase towerPlace, float4x4 ltw, UnitTowerSize size, int idx)
        {
            switch (size)
            {
                case UnitTowerSize.Small:
                    return math.mul(ltw, towerPlace.SmallUnitPlaces[idx].position.ToF4()).xyz;
                case UnitTowerSize.Middle:
                    return math.mul(ltw, towerPlace.MiddleUnitPlaces[idx].position.ToF4()).xyz;
                case UnitTowerSize.Big:
                    return math.mul(ltw, towerPlace.BigUnitPlaces[idx].position.ToF4()).xyz;
                default:
                    throw new NotImplementedException($"Missing BlobArray for '{(int)size}' size type;");
            }
        }
        public static quaternion GetRotation(ref TowerPlaceBase towerPlace, quaternion rotation, UnitTowerSize size, int idx)
        {
            quaternion localRotation;
            switch (size)
            {
                case UnitTowerSize.Small:
                    localRotation = quaternion.Euler(0, math.radians(towerPlace.SmallUnitPlaces[idx].rotation), 0,math.RotationOrder.ZXY);
                    break;
                case UnitTowerSize.Middle:
                    localRotation = quaternion.Euler(0, math.radians(towerPlace.MiddleUnitPlaces[idx].rotation), 0,math.RotationOrder.ZXY);
                    break;
                case UnitTowerSize.Big:
                    localRotation = quaternion.Euler(0, math.radians(towerPlace.BigUnitPlaces[idx].rotation), 0,math.RotationOrder.ZXY);
                    break;
                default:
                    throw new NotImplementedException($"Missing BlobArray for '{(int)size}' size type;");
            }
            return math.mul(rotation, localRotation);
        }

        public bool HasPlaces(ref TowerPlaceBase towerPlace, PlaceElementsMetadata metadata)
        {
            switch (metadata.UnitTowerSize)
            {
                case UnitTowerSize.Small:
                    return towerPlace.SmallUnitPlaces.Length > metadata.UnitOnTowerCount;
                case UnitTowerSize.Middle:
                    return towerPlace.MiddleUnitPlaces.Length > metadata.UnitOnTowerCount;
                case UnitTowerSize.Big:
                    return towerPlace.BigUnitPlaces.Length > metadata.UnitOnTowerCount;
                default:
                    throw new NotImplementedException($"Tower size type '{(int)metadata.UnitTowerSize}' is not supported.");
            }
        }
    }
}
