/*
 * Runs a numbered tutorial whose current step is stored in a Tutorial singleton. On each update it
 * first clears any TutorialTarget entities and returns. Otherwise, when a TutorialGoToNextTrigger
 * exists or the singleton's InitialStep flag is set, it enters a step. Entering a step means
 * advancing or restoring CurrentStepIndex, building a TutorialMessageData from localization keys,
 * clips, sprites and goal maxima, spawning scripted entities for some steps, and writing the
 * singleton back. While the tutorial message is static, it checks the current step's goal against
 * entity queries and singletons and reports progress through UIViewManager.UpdateTutorialStep.
 * Once the goal is met it creates a trigger and a target entity, so the next step is entered two
 * updates later.
 */
using System;
using System.Linq;
using Attributes;
using Components;
using Components.Commands;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using DG.Tweening;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.InputSystems;
using UI;
using UI.HelpersStorage;
using UI.New;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Object = UnityEngine.Object;

namespace Systems.MissionEventsSystems
{
    /// <summary>
    /// Not created by the default world bootstrap, so the system has to be added to a world
    /// explicitly before it runs.
    /// </summary>
    [DisableAutoCreation]
    public class TutorialSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Matches TutorialGoToNextTrigger entities. Any match at the start of an update moves
        /// CurrentStepIndex on by one, and all matches are then destroyed.
        /// </summary>
        private EntityQuery _nextStepTriggerQuery;
        /// <summary>
        /// Matches TutorialTarget entities, which are created together with the trigger when a goal
        /// is met. While any exist, an update only destroys them and returns, so the step change
        /// waits one more update.
        /// </summary>
        private EntityQuery _targetsQuery;
    
        private EntityQuery _berriePickerBuildingsQuery;
        private EntityQuery _fisherBuildingsQuery;
        private EntityQuery _lumbermillBuildingsQuery;
        /// <summary>
        /// Any finished building carrying WorkRadius. Step 12 compares each one's radius with the
        /// radius on its prefab.
        /// </summary>
        private EntityQuery _workRadiusBuildingsQuery;
        
        /// <summary>
        /// Finished buildings with a CorpseStorage component, counted for the second goal of step
        /// 15. The gravedigger query below supplies the first goal.
        /// </summary>
        private EntityQuery _cemetryBuildingsQuery;
        private EntityQuery _gravediggerBuildingsQuery;

        /// <summary>
        /// Finished HouseBase buildings other than the town hall. Step 16 needs at least two.
        /// </summary>
        private EntityQuery _houseQuery;
        
        /// <summary>
        /// Barracks count for step 25's first goal. Archers are counted by _archerQuery, and
        /// _archerOnTowerQuery also requires UnitOnTower for step 27.
        /// </summary>
        private EntityQuery _barraksQuery;
        private EntityQuery _archerQuery;
        /// <summary>
        /// Matches towers or gates and feeds the second goal of step 26.
        /// </summary>
        private EntityQuery _towerQuery;
        /// <summary>
        /// Finished builder houses, other than a town hall that has BuilderHouse, for step 17.
        /// </summary>
        private EntityQuery _buildersQuery;
        /// <summary>
        /// Citizens without UnitBase or Disease; this is the pool that step 21 infects from.
        /// </summary>
        private EntityQuery _citizensQuery;
        /// <summary>
        /// Finished SectionBuilding entities, the first goal of step 26, which needs ten.
        /// </summary>
        private EntityQuery _wallQuery;
        /// <summary>
        /// Finished hospitals for step 22.
        /// </summary>
        private EntityQuery _hospitalQuery;
        private EntityQuery _archerOnTowerQuery;
        
        /// <summary>
        /// WaveHolder entities. Step 29 advances once one exists, and step 30 completes once none
        /// remain.
        /// </summary>
        private EntityQuery _waveQuery;
        
        /// <summary>
        /// Town hall that is currently selected; step 3 only needs it to be non-empty.
        /// </summary>
        private EntityQuery _selectedTownHallQuery;
        /// <summary>
        /// Selected own units that are alive. Step 4 needs more than one.
        /// </summary>
        private EntityQuery _selectedUnitsQuery;
        /// <summary>
        /// Own living units. Step 5 spawns its enemies only when this query is non-empty, and step
        /// 28 scans it for a DarkKnight.
        /// </summary>
        private EntityQuery _unitsQuery;
        /// <summary>
        /// Living enemy units marked InnerMissionEventObject. Step 5 adds that marker to the units
        /// it spawns, and step 6 completes when this query is empty.
        /// </summary>
        private EntityQuery _targetEnemiesQuery;
        /// <summary>
        /// Entities with WorkTargetLink, counted for step 12's first goal.
        /// </summary>
        private EntityQuery _flagQuery;

        /// <summary>
        /// Step-local progress values, zeroed on every step entry. Several checks keep the highest
        /// count seen, so the progress shown does not drop when counted entities later disappear.
        /// </summary>
        private int _counter1;
        private int _counter2;
        /// <summary>
        /// Step 0's accumulated camera movement. x and y sum the positive move components, while z
        /// and w sum the magnitudes of the negative ones.
        /// </summary>
        private float4 _f4Counter;
        /// <summary>
        /// Step 2's summed camera rotation. Step 1 also zeroes it on entry.
        /// </summary>
        private float2 _f2Counter;
        private bool _flag;

        [ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            // Each building query below excludes entities still being placed or constructed and
            // those marked for destruction, so only completed buildings count toward a goal.
            _berriePickerBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<BerryPickerHouse>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _lumbermillBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<SawmillHouse>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _workRadiusBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<WorkRadius>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _cemetryBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Components.CorpseStorage>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _gravediggerBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<GravediggerHouse>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _fisherBuildingsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<FisherHouse>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            // TownHall is excluded so the town hall itself is not counted toward the house goal.
            _houseQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<HouseBase>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<TownHall>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            
            // No exclusions here: any trigger entity at all advances the step.
            _nextStepTriggerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<TutorialGoToNextTrigger>() }
            });
            _barraksQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Barraks>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            // Units in training, ghost citizens, dead units and enemy archers are left out, so
            // only usable own archers count.
            _archerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Archer>(), ComponentType.ReadOnly<UnitBase>()},
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<InTraining>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<Enemy>()
                }
            });
            _archerOnTowerQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Archer>(), ComponentType.ReadOnly<UnitBase>(), ComponentType.ReadOnly<UnitOnTower>()},
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<InTraining>(),
                    ComponentType.ReadOnly<GhostCitizen>(),
                    ComponentType.ReadOnly<Dead>(),
                    ComponentType.ReadOnly<Enemy>()
                }
            });
            // Any rather than All, so an entity with either TowerData or GateBase matches.
            _towerQuery = GetEntityQuery(new EntityQueryDesc
            {
                Any = new ComponentType[] { ComponentType.ReadOnly<TowerData>(), ComponentType.ReadOnly<GateBase>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _wallQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<SectionBuilding>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _hospitalQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<HospitalBase>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            _waveQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<WaveHolder>() }
            });
            
            _buildersQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<BuilderHouse>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
                    ComponentType.ReadOnly<InConstruction>(),
                    ComponentType.ReadOnly<TownHall>(),
                    ComponentType.ReadOnly<DelayedDestroy>(),
                    ComponentType.ReadOnly<BuildingDestroyRequest>()
                }
            });
            
            // Excluding Disease keeps already infected citizens out of step 21's pool, and
            // excluding UnitBase leaves out soldiers.
            _citizensQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Citizen>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<UnitBase>(),
                    ComponentType.ReadOnly<Disease>(),
                }
            });
           
            _selectedTownHallQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<TownHall>(), ComponentType.ReadOnly<Selected>() }
            });
            _selectedUnitsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Selected>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            _unitsQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[] { ComponentType.ReadOnly<Unit>() },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Enemy>(),
                    ComponentType.ReadOnly<Dead>()
                }
            });
            // All three components are required, so ordinary enemies without
            // InnerMissionEventObject do not hold step 6 open.
            _targetEnemiesQuery = GetEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                    { ComponentType.ReadOnly<Unit>(), ComponentType.ReadOnly<Enemy>(), ComponentType.ReadOnly<InnerMissionEventObject>() },
                None = new ComponentType[]
                    { ComponentType.ReadOnly<Dead>() }
            });
            _flagQuery = GetEntityQuery(typeof(WorkTargetLink));

            _targetsQuery = GetEntityQuery(typeof(TutorialTarget));
            // The update is skipped until both GameRunningSingleton and UIInitedSingleton exist.
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
        }

        [ExcludeFromDocs]
        protected override void OnStartRunning()
        {
            // Counters are cleared whenever the system starts running again; step entry clears
            // them too.
            _counter1 = 0;
            _counter2 = 0;
            // The tutorial forces the default input preset. Changing it here also updates the
            // options and saves them to JSON, so the stored settings match.
            if (PlayerInputManager.Instance.PresetType != InputPresetType.Default)
            {
                PlayerInputManager.Instance.SetPresetType(InputPresetType.Default);
                Options.Options.Instance.ChangeInputPresetType(PlayerInputManager.Instance.PresetType);
                Options.Options.Instance.SaveCurrentSettingsToJson();
            }
        }

        protected override void OnUpdateSimulation()
        {
            // tutorial is a struct copy. Edits to it only take effect through the SetComponentData
            // calls on e.
            Entity e = GetSingletonEntity<Components.SingletonComponents.Tutorial>();
            Components.SingletonComponents.Tutorial tutorial = GetSingleton<Components.SingletonComponents.Tutorial>();
            
            CurrentSettingsSingleton settings = GetSingleton<CurrentSettingsSingleton>();

            // A pending target consumes this whole update, so neither step entry nor goal checks
            // run in it.
            if (!_targetsQuery.IsEmpty)
            {
                _targetsQuery.CalculateEntityCount();
                EntityManager.DestroyEntity(_targetsQuery);
                return;
            }

            // InitialStep re-enters the stored step without incrementing it, while a trigger
            // enters the next one. Both paths run the same setup below.
            if (!_nextStepTriggerQuery.IsEmpty || tutorial.InitialStep)
            {
                if (!_nextStepTriggerQuery.IsEmpty)
                {
                    // All triggers are destroyed at once, so the step advances by exactly one even
                    // if several were created.
                    EntityManager.DestroyEntity(_nextStepTriggerQuery);
                    tutorial.CurrentStepIndex++;
                }

                // Keys come from the step number. For example, step 9 gives tutorial_step_9_tittle
                // and tutorial_step_9_message, since :D prints the integer in plain decimal.
                TutorialMessageData messageData = new TutorialMessageData()
                {
                    tittle = $"tutorial_step_{tutorial.CurrentStepIndex:D}_tittle",
                    message = $"tutorial_step_{tutorial.CurrentStepIndex:D}_message"
                };

                // Counters are zeroed before each case so every step starts its goal tracking
                // fresh. Steps 6, 25 and the later checks rely on this.
                _counter1 = 0;
                _counter2 = 0;

                switch (tutorial.CurrentStepIndex)
                {
                    // Step 0 shows one goal with a clip and clears the four-way movement totals
                    // used by its check.
                    case 0:
                    {
                        messageData.checkText = "tutorial_check_target";
                        // The as cast yields null when the loaded result is not a VideoClip.
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[0]
                            .OperationHandle.Result as VideoClip;
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;

                        _f4Counter = float4.zero;

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // Step 1's check only needs a non-zero zoom. _f2Counter is cleared here,
                    // though only step 2 reads it.
                    case 1:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[1]
                            .OperationHandle.Result as VideoClip;
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;

                        _f2Counter = float2.zero;

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 2:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[2]
                            .OperationHandle.Result as VideoClip;
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        
                        _f2Counter = float2.zero;

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // No clip is set, so the message carries only text and the single goal.
                    case 3:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 4:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        // Maximum 2 matches the check below, which requires more than one selected
                        // unit.
                        messageData.check1MaxValue = 2;
                        
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[3]
                            .OperationHandle.Result as VideoClip;
                        
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // No message is shown. The step spawns two defending enemies and moves
                    // straight on to step 6, which tracks them.
                    case 5:
                    {
                        if (!_unitsQuery.IsEmpty)
                        {
                            NativeParallelHashMap<int, Entity> prefabsMap =
                                GetSingleton<PrefabsMapSingleton>().prefabsMap;
                            // Both units are placed at this single point and set to defend it. The
                            // camera focus below reuses the same position.
                            Translation translation = new Translation() { Value = new float3(48, 0, -41) };

                            // Two prefab keys; one unit is instantiated from each.
                            int[] prefabIndexes = new[] { 207, 208 };
                            for (int i = 0; i < 2; i++)
                            {
                                Entity unit = EntityManager.Instantiate(prefabsMap[prefabIndexes[i]]);
                                EntityManager.SetComponentData(unit, translation);
                                EntityManager.AddComponent<InnerMissionEventObject>(unit);
                                // InDefend receives the spawn point's xz, so each unit defends
                                // where it stands.
                                EntityManager.AddComponentData(unit,
                                    new InDefend(translation.Value.xz, float2.zero));
                                EntityManager.AddComponentData(unit, new UnitFightState(UnitFightStates.InDefend));
                            }

                            // Focus uses the global initial zoom and slope and the win/lose move
                            // curve, reaching the spawn point over two seconds.
                            EntityManager.AddComponentData(EntityManager.CreateEntity(),
                                new CameraFocusCommandData()
                                {
                                    targetPosition = translation.Value.xz,
                                    toStartPositionTime = 2f,
                                    zoom = GameState.Settings.globalSettings.data.initialZoom,
                                    slope = GameState.Settings.globalSettings.data.initialSlope,
                                    moveCurveBlittable = GameState.Settings.globalSettings.data
                                        .winLoseMoveCurveBlittable,
                                    endTime = 2
                                });

                            // No TutorialTarget is made, so the next update enters step 6
                            // directly. With no own living unit, nothing is spawned and no trigger
                            // is created.
                            EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        }

                        break;
                    }
                    case 6:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 2;
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[4]
                            .OperationHandle.Result as VideoClip;
                        UIViewManager.ShowTutorialMessage(messageData);
                        // A fresh entry starts the remaining-enemy count at zero. A restored entry
                        // keeps the stored Count1, so progress is shown from that count.
                        if (!tutorial.InitialStep)
                        {
                            tutorial.Count1 = 0;
                        }

                        _counter1 = tutorial.Count1;

                        // Progress is how many of the two enemies are gone: clamp(2 - remaining,
                        // 0, 2). For example, one remaining shows 1.
                        UIViewManager.UpdateTutorialStep(Mathf.Clamp(2 - _counter1, 0, 2), 0);
                        break;
                    }
                    case 7:
                    {
                        // Step 7 has no content of its own and passes straight on to step 8 on the
                        // next update.
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        break;
                    }
                    case 8:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        // Its check below waits for a ShowBarCommand singleton whose parameter is
                        // 1.
                        messageData.check1MaxValue = 1;
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 9:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        // Sprite indexes pick entries from the UI settings' tutorialSprites list
                        // shown next to the goal.
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[2],
                            settings.globalSettings.data.uiSettings.tutorialSprites[9]
                        };

                        // Localization key for the building named in the goal.
                        messageData.check1ObjectName = "berrypickers_1_name";
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 10:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[2],
                            settings.globalSettings.data.uiSettings.tutorialSprites[10]
                        };

                        messageData.check1ObjectName = "fisher_1_name";
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 11:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[4],
                            settings.globalSettings.data.uiSettings.tutorialSprites[12]
                        };
                        messageData.check1ObjectName = "lambermill_1_name";
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // Two goals are shown, both with maximum 1. They are checked separately below
                    // through _counter1 and _counter2.
                    case 12:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.video = settings.globalSettings.data.uiSettings.tutorialClipsReference[5]
                            .OperationHandle.Result as VideoClip;
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check2Text = Check(tutorial.CurrentStepIndex, 1);
                        messageData.check2MaxValue = 1;
                        
                        _f4Counter = float4.zero;
                        
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 13:
                    {
                        // Step 13 shows no message. It spawns three units, queues their deaths,
                        // moves the camera and advances.
                        NativeParallelHashMap<int, Entity> prefabsMap = GetSingleton<PrefabsMapSingleton>().prefabsMap;
                        Translation startTranslation = new Translation { Value = new float3(0, 0, -15) };
                        for (int i = 0; i < 3; i++)
                        {
                            Entity attackSoldier = EntityManager.Instantiate(prefabsMap[59]);
                            EntityManager.SetComponentData(attackSoldier,
                                new Translation { Value = startTranslation.Value + new float3(i * 2, 0, 0) });
                            EntityManager.AddComponentData(attackSoldier, new UnitFightState(UnitFightStates.InDefend));
                            // Damage goes through the command buffer, so each -9999
                            // HealthChangeRequest is applied when that buffer plays back, not
                            // during this update.
                            EntityCommandBuffer bufferCommands = ChangeCommandBuffer;
                            Entity damageRequest = bufferCommands.CreateEntity();
                            bufferCommands = ChangeCommandBuffer;
                            bufferCommands.AddComponent(damageRequest,
                                HealthChangeRequest.ApplyWithoutSource(-9999, attackSoldier));
                        }

                        Entity focusCommand = EntityManager.CreateEntity();
                        EntityManager.AddComponentData(focusCommand,
                            new CameraInstantMoveToPositionCommandData { position = startTranslation.Value });
                        var mainCamera = GetSingleton<MainCameraRoot>().camera;
                        var translation = EntityManager.GetComponentData<Translation>(mainCamera);
                        // Only a camera farther out than initialZoom gets a zoom command. Since -z
                        // then exceeds initialZoom, the clamp returns initialZoom; for example,
                        // with initialZoom 20 and z = -30, the zoom set is 20.
                        if (translation.Value.z < -GameState.Settings.globalSettings.data.initialZoom)
                        {
                            float cameraZoom = -translation.Value.z;
                            cameraZoom = math.clamp(cameraZoom, 0, GameState.Settings.globalSettings.data.initialZoom);
                            var zoomCommand = EntityManager.CreateEntity();
                            EntityManager.AddComponentData(zoomCommand,
                                new CameraSetZoomCommandData { zoom = cameraZoom });
                        }

                        // As with step 5, no target is created, so step 14 is entered on the next
                        // update.
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        break;
                    }
                    // No check below handles steps 14, 18 or 24, so this system never creates
                    // their trigger itself.
                    case 14:
                    {
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // Two build goals, each with its own sprite set. Check 0 tracks gravediggers
                    // and check 1 tracks cemeteries below.
                    case 15:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[6],
                            settings.globalSettings.data.uiSettings.tutorialSprites[14]
                        };

                        messageData.check2Text = Check(tutorial.CurrentStepIndex, 1);
                        messageData.check2MaxValue = 1;
                        messageData.check2Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[6],
                            settings.globalSettings.data.uiSettings.tutorialSprites[15]
                        };
                        
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 16:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        // Maximum 2 matches the check, which needs more than one house.
                        messageData.check1MaxValue = 2;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[5],
                            settings.globalSettings.data.uiSettings.tutorialSprites[16]
                        };

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 17:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[6],
                            settings.globalSettings.data.uiSettings.tutorialSprites[17]
                        };

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 18:
                    {
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 19:
                    {
                        // One target goal with a single sprite. The check waits for global
                        // auto-repair to be enabled.
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[18],
                        };
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 20:
                    {
                        // The check waits for research to be started or completed while the
                        // research window is closed.
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[19],
                        };
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // Step 21 shows no message. It infects up to two healthy citizens and advances
                    // only if at least one was infected.
                    case 21:
                    {
                        // The list copy lets picked citizens be removed, so the same citizen
                        // cannot be chosen twice.
                        var citizens = _citizensQuery.ToEntityArray(Allocator.Temp).ToList();
                        int diseasedCitizensCount = 0;
                        var commands = new CommandBufferCommands(ChangeCommandBuffer);
                        for (int i = 0; i < 2; i++)
                        {
                            if (citizens.Count == 0)
                                break;
                            // Range is exclusive of its upper bound for ints, so index stays
                            // inside the list.
                            int index = UnityEngine.Random.Range(0, citizens.Count);
                            Entity citizen = citizens[index];
                            citizens.RemoveAt(index);
                            // The disease gets end time float.MaxValue. It is added through the
                            // command buffer, so the citizens only gain it when the buffer plays
                            // back.
                            ChangeCommandBuffer.AddComponent(citizen, new Disease()
                            {
                               DiseaseEndTime = float.MaxValue,
                               Index = 0
                            });
                            IndicatorsUtility.AddIndicator(commands, IndicatorType.Disease, citizen);
                            IndicatorsUtility.AddUiIndicator(commands, UIIndicatorType.Disease, citizen);
                            diseasedCitizensCount++;
                        }

                        // With an empty pool nothing is infected and no trigger is created, so the
                        // step does not advance from here.
                        if (diseasedCitizensCount > 0)
                        {
                            EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        }
                        break;
                    }
                    case 22:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;

                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[6],
                            settings.globalSettings.data.uiSettings.tutorialSprites[20]
                        };

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // A wave prediction is requested on every entry. Only a fresh entry also moves
                    // on; a restored entry at step 23 creates no trigger here.
                    case 23:
                    {
                        EntityManager.CreateEntity(typeof(SpawnWavePredictionTrigger));

                        if (!tutorial.InitialStep)
                        {
                            EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        }
                        break;
                    }
                    case 24:
                    {
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 25:
                    {
                        // Two goals: one barracks, and five archers counted in the check through
                        // tutorial.Count1.
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[7],
                            settings.globalSettings.data.uiSettings.tutorialSprites[21]
                        };
                        messageData.check1MaxValue = 1;

                        messageData.check2Text = Check(tutorial.CurrentStepIndex, 1);
                        messageData.check2MaxValue = 5;

                        UIViewManager.ShowTutorialMessage(messageData);

                        // A fresh entry restarts the archer total. A restored entry keeps the
                        // stored Count1 so earlier archers still count.
                        if (!tutorial.InitialStep)
                        {
                            tutorial.Count1 = 0;
                        }

                        // This is the baseline for the archer-increase check. Archers that already
                        // exist on entry do not add to the five.
                        _counter2 = _archerQuery.CalculateEntityCount();
                        break;
                    }
                    case 26:
                    {
                        messageData.checkText = "tutorial_check_build";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        // Maxima 10 and 2 match the check's thresholds of more than 9 walls and
                        // more than 1 tower or gate.
                        messageData.check1MaxValue = 10;
                        
                        messageData.check2Text = Check(tutorial.CurrentStepIndex, 1);
                        messageData.check2MaxValue = 2;
                        messageData.check2Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[1],
                            settings.globalSettings.data.uiSettings.tutorialSprites[8],
                        };

                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 27:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        // Maximum 5 matches the check, which needs more than four archers on
                        // towers at once.
                        messageData.check1MaxValue = 5;
                                            
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 28:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        // Single sprite goal; the check waits for any own DarkKnight.
                        messageData.check1Sprites = new[]
                        {
                            settings.globalSettings.data.uiSettings.tutorialSprites[0],
                        };
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    case 29:
                    {
                        // The wave is spawned only on a fresh entry. A restored entry relies on
                        // the wave query check below.
                        if (!tutorial.InitialStep)
                        {
                            EntityManager.CreateEntity(typeof(SpawnWaveTrigger));
                        }

                        break;
                    }
                    case 30:
                    {
                        messageData.checkText = "tutorial_check_target";
                        messageData.check1Text = Check(tutorial.CurrentStepIndex, 0);
                        messageData.check1MaxValue = 1;
                        UIViewManager.ShowTutorialMessage(messageData);
                        break;
                    }
                    // The final step only saves the current settings and shows nothing.
                    case 31:
                    {
                        Options.Options.Instance.SaveCurrentSettingsToJson();
                        break;
                    }
                }

                // A restored entry past step 23 never passed through step 23's entry, so the wave
                // prediction it would have requested is requested here.
                if (tutorial.InitialStep && tutorial.CurrentStepIndex > 23)
                {
                    EntityManager.CreateEntity(typeof(SpawnWavePredictionTrigger));
                }

                // InitialStep is cleared and the singleton written back. This keeps the index
                // change and stops the entry block from repeating every update.
                tutorial.InitialStep = false;
                EntityManager.SetComponentData(e, tutorial);
            }

            // Goal checks run only while the UI reports the tutorial message as static. Otherwise
            // progress is neither measured nor reported.
            if (!UIViewManager.IsTutorialMessageStatic)
            {
                return;
            }
            switch (tutorial.CurrentStepIndex)
            {
                case 0:
                {
                    // Without camera update data this update adds nothing to the totals.
                    if (!HasSingleton<CameraUpdateData>())
                    {
                        break;
                    }

                    var move = GetSingleton<CameraUpdateData>().data.move;

                    // Each direction is summed separately. For example, moves of +3 then +2 on x
                    // make x = 5, while a -1 on x adds 1 to z instead of reducing x.
                    _f4Counter.x += move.x > 0 ? move.x : 0;
                    _f4Counter.y += move.y > 0 ? move.y : 0;
                    _f4Counter.z -= move.x < 0 ? move.x : 0;
                    _f4Counter.w -= move.y < 0 ? move.y : 0;

                    // The comparison is component-wise, and all four must exceed 4, so the camera
                    // must be moved in both directions on both axes.
                    var comparison = _f4Counter > 4;

                    if (comparison.x && comparison.y && comparison.z && comparison.w)
                    {
                        UIViewManager.UpdateTutorialStep(1, 0);
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        EntityManager.CreateEntity(typeof(TutorialTarget));
                    }

                    break;
                }
                case 1:
                {
                    // Any single update with a non-zero zoom value completes the step.
                    if (!HasSingleton<CameraUpdateData>() ||
                        GetSingleton<CameraUpdateData>().data.zoom == 0)
                        break;

                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 2:
                {
                    if (!HasSingleton<CameraUpdateData>())
                        break;

                    var data = GetSingleton<CameraUpdateData>().data;
                    var rotate = data.rotate;
                    // Rotation is summed with its sign, so turning back lowers the total. For
                    // example, +0.15 twice gives 0.3 > 0.2 and completes.
                    _f2Counter += rotate;

                    var comparison = _f2Counter > 0.2f;
                    // Either axis passing the threshold is enough.
                    if (comparison.x || comparison.y)
                    {
                        UIViewManager.UpdateTutorialStep(1, 0);
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        EntityManager.CreateEntity(typeof(TutorialTarget));
                    }

                    break;
                }
                case 3:
                {
                    if(_selectedTownHallQuery.IsEmpty)
                        break;

                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 4:
                {
                    // Progress is reported every update, even before the goal is met. It reflects
                    // the current selection, so deselecting lowers it.
                    int selectedUnitsCount = _selectedUnitsQuery.CalculateEntityCount();
                    UIViewManager.UpdateTutorialStep(selectedUnitsCount, 0);
                    
                    if(selectedUnitsCount <= 1)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 6:
                {
                    // The UI and the stored Count1 are only touched when the remaining count
                    // changes. This avoids writing the singleton every update.
                    int enemiesCount = _targetEnemiesQuery.CalculateEntityCount();

                    if (_counter1 != enemiesCount)
                    {
                        _counter1 = enemiesCount;
                        tutorial.Count1 = _counter1;
                        EntityManager.SetComponentData(e, tutorial);
                        UIViewManager.UpdateTutorialStep(Mathf.Clamp(2 - enemiesCount, 0, 2), 0);
                    }

                    // Completion does not depend on the counter, so it also holds when a restored
                    // entry finds no enemies left.
                    if (enemiesCount == 0)
                    {
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        EntityManager.CreateEntity(typeof(TutorialTarget));
                    }

                    break;
                }
                case 8:
                {
                    // The step completes only if a ShowBarCommand singleton exists and its
                    // CommandParameterData parameter equals 1.
                    if (!HasSingleton<ShowBarCommand>() ||
                        GetSingletonComponent<ShowBarCommand, CommandParameterData>().parameter != 1)
                        break;

                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 9:
                {
                    // Progress is reported only once a finished berry picker exists, and the step
                    // completes in the same update.
                    int buildingsCount = _berriePickerBuildingsQuery.CalculateEntityCount();

                    if (buildingsCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(buildingsCount, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 10:
                {
                    int buildingsCount = _fisherBuildingsQuery.CalculateEntityCount();

                    if (buildingsCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(buildingsCount, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 11:
                {
                    int buildingsCount = _lumbermillBuildingsQuery.CalculateEntityCount();

                    if (buildingsCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(buildingsCount, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 12:
                {
                    // Goal 0 is met by any WorkTargetLink entity. Goal 1 is met by any work-radius
                    // building whose radius differs from its prefab's.
                    int flagsCount = _flagQuery.CalculateEntityCount();
                
                    var lumbermills = _workRadiusBuildingsQuery.ToEntityArray(Allocator.Temp);
                    int buildingMaxRadius = 0;
                    // The instance radius is compared with the radius on its prefab, found through
                    // ObjectId and the prefabs map. For example, a prefab radius 10 and instance
                    // radius 13 differ by 3, which meets the threshold.
                    if (lumbermills
                        .Any(lumbermill => math.abs(
                            GetComponent<WorkRadius>(lumbermill).Value - GetComponent<WorkRadius>(
                                GameState.PrefabsMap[GetComponent<ObjectId>(lumbermill).value])
                                .Value) >= 3))
                    {
                        buildingMaxRadius = 1;
                    }

                    // Both counters keep their highest value, so a goal once met stays met for
                    // this step.
                    if (flagsCount > _counter1)
                    {
                        _counter1 = flagsCount;
                    }

                    if (buildingMaxRadius > _counter2)
                    {
                        _counter2 = buildingMaxRadius;
                    }

                    if (_counter1 > 0 || _counter2 > 0)
                    {
                        UIViewManager.UpdateTutorialStep(_counter1, _counter2);
                    }

                    // Both goals are needed before the step moves on.
                    if (_counter1 <= 0 || _counter2 <= 0)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 15:
                {
                    // Same pattern as step 12: each count keeps its peak, and both must be
                    // positive.
                    int gravediggerBuildingsCount = _gravediggerBuildingsQuery.CalculateEntityCount();
                    int cemeteryBuildingsCount = _cemetryBuildingsQuery.CalculateEntityCount();

                    if (gravediggerBuildingsCount > _counter1)
                    {
                        _counter1 = gravediggerBuildingsCount;
                    }

                    if (cemeteryBuildingsCount > _counter2)
                    {
                        _counter2 = cemeteryBuildingsCount;
                    }

                    if (_counter1 > 0 || _counter2 > 0)
                    {
                        UIViewManager.UpdateTutorialStep(_counter1, _counter2);
                    }

                    if (_counter1 <= 0 || _counter2 <= 0)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 16:
                {
                    int housesCount = _houseQuery.CalculateEntityCount();

                    // The current count is reported each update. More than one house completes the
                    // step.
                    UIViewManager.UpdateTutorialStep(housesCount, 0);
                    if (housesCount <= 1)
                    {
                        break;
                    }

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 17:
                {
                    int buildingsCount = _buildersQuery.CalculateEntityCount();

                    if (buildingsCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(buildingsCount, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 19:
                {
                    // The step completes as soon as global auto-repair is switched on.
                    var repair = GetSingleton<GlobalRepairSingleton>();
                    if (!repair.globalAutoRepairEnabled)
                    {
                        break;
                    }
                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 20:
                {
                    // Pending jobs using the research container are completed first so reading it
                    // here does not race them.
                    this.CompleteDependencies<ResearchContainerSingleton>();
                    var container = GetSingleton<ResearchContainerSingleton>().Container;
                    // && binds before ||, so the step waits while no research is current and none
                    // is complete, or while the research window is open.
                    if (container.CurrentResearchId.Value <= 0 && container.CompleteResearches.Count() <= 0||GameState.UIState.researchWindowOpened)
                    {
                        break;
                    }
                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));

                    break;
                }
                case 22:
                {
                    int buildingsCount = _hospitalQuery.CalculateEntityCount();

                    if (buildingsCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(buildingsCount, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 25:
                {
                    // Barracks count keeps its peak in _counter1. Archers are tracked as a running
                    // total of increases in tutorial.Count1.
                    int barraksCount = _barraksQuery.CalculateEntityCount();

                    int archersCount = _archerQuery.CalculateEntityCount();

                    if (barraksCount > _counter1)
                    {
                        _counter1 = barraksCount;
                    }

                    if (archersCount > _counter2)
                    {
                        // Only growth is added. For example, 3 archers at entry then 5 adds 2, and
                        // dropping back to 4 adds nothing but lowers the baseline, so the next
                        // archer adds 1 again.
                        tutorial.Count1 += archersCount - _counter2;
                        EntityManager.SetComponentData(e, tutorial);
                    }

                    // The baseline follows the current count even when it falls, so a lost archer
                    // being replaced counts again.
                    _counter2 = archersCount;

                    if (_counter1 > 0 || tutorial.Count1 > 0)
                    {
                        UIViewManager.UpdateTutorialStep(_counter1, tutorial.Count1);
                    }

                    // The step needs at least one barracks and at least five archers gained.
                    if (_counter1 <= 0 || tutorial.Count1 <= 4)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 26:
                {
                    int wallsCount = _wallQuery.CalculateEntityCount();
                    int towersCount = _towerQuery.CalculateEntityCount();

                    if (wallsCount > _counter1)
                    {
                        _counter1 = wallsCount;
                    }

                    if (towersCount > _counter2)
                    {
                        _counter2 = towersCount;
                    }

                    if (_counter1 > 0 || _counter2 > 0)
                    {
                        UIViewManager.UpdateTutorialStep(_counter1, _counter2);
                    }

                    // Completes only with at least ten wall sections and two towers or gates, both
                    // as peak counts.
                    if (_counter1 <= 9 || _counter2 <= 1)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 27:
                {
                    // The peak count decides completion.
                    int archersOnTowersCount = _archerOnTowerQuery.CalculateEntityCount();

                    if (archersOnTowersCount > _counter1)
                    {
                        _counter1 = archersOnTowersCount;
                    }

                    if (_counter1 > 0)
                    {
                        // The UI shows the current count, so it can drop below the peak that
                        // completion uses.
                        UIViewManager.UpdateTutorialStep(archersOnTowersCount, 0);
                    }

                    if (_counter1 <= 4)
                        break;

                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 28:
                {
                    // Each own living unit's UnitBase type is read through its blob value, and any
                    // DarkKnight completes the step.
                    int darkKnightCount = _unitsQuery.ToEntityArray(Allocator.Temp).Count(u =>
                    {
                        var type = GetComponent<UnitBase>(u);
                        return type.value.Value.type == UnitType.DarkKnight;
                    });

                    if (darkKnightCount <= 0)
                    {
                        break;
                    }

                    UIViewManager.UpdateTutorialStep(1, 0);
                    EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    EntityManager.CreateEntity(typeof(TutorialTarget));
                    break;
                }
                case 29:
                {
                    // Only a trigger is created, with no target, so step 30 is entered on the next
                    // update once a wave exists.
                    if (!_waveQuery.IsEmpty)
                    {
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                    }

                    break;
                }
                case 30:
                {
                    // The wave counts as finished when no WaveHolder remains, which completes the
                    // step.
                    if (_waveQuery.IsEmpty)
                    {
                        UIViewManager.UpdateTutorialStep(1, 0);
                        EntityManager.CreateEntity(typeof(TutorialGoToNextTrigger));
                        EntityManager.CreateEntity(typeof(TutorialTarget));
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Builds the localization key for a goal line, for example Check(15, 1) gives
        /// tutorial_step_15_check1. It is used for check1Text and check2Text.
        /// </summary>
        public string Check(int stepIndex, int checkIndex)
        {
            return $"tutorial_step_{stepIndex:D}_check{checkIndex}";
        }
    }
}
