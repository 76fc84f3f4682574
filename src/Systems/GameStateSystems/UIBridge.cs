/*
 * Relays UI command entities, game events and UI-relevant game state changes from the entity world
 * to the static UIViewManager once per simulation frame, and writes UI choices back into
 * GameState. OnUpdateSimulation first handles panel toggles and action switches, copy-building and
 * save commands, then updates building colour highlights, the grass overlay mask and indicators,
 * and ends with a fixed sequence of Process* helpers. Command entities are consumed in one of
 * three ways: EntityManager.DestroyEntity inside the loop, DestroyCommandBuffer, or bulk
 * destruction by query in ClearQueries. Several fields carry state across frames: the persistent
 * filled and unfilled entity lists, the audio cooldown time, the sandbox wave flag and the map
 * indicator timer. Warning handling reads the WarningCallbacks list of UIInputHandler, so this
 * system must update after that system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Audio;
using Components;
using Components.Commands;
using Components.Commands.ConstructionCommands;
using Components.Commands.SelectionCommands;
using Components.Commands.UnitCommands;
using Components.RawComponents;
using Components.RawComponents.UIComponents;
using Components.SingletonComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using FMODUnity;
using ScriptableObjectDefinitions;
using Systems.DrawSystems;
using Systems.GameStateSystems;
using Systems.IndicatorsSystems;
using Systems.InputSystems;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Utility;
using Utility.EntityCommands;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Unity.Rendering;
using UI;
using UI.HelpersStorage;
using UI.New;
using UI.Research;

namespace Systems.GameStateSystems
{
    /// <summary>
    /// Ordered after UIInputHandler because ProcessWarnings reads that system's WarningCallbacks
    /// list during the same frame.
    /// </summary>
    [UpdateAfter(typeof(UIInputHandler))]
    public class UIBridge : SystemBaseSimulation
    {
        /// <summary>
        /// Maps each predefined warning type to a localization key for
        /// LocalizationStrings.GetUIString. ProcessWarningMessages routes the drought and ritual
        /// types to a separate disaster warning, so their keys here are not read on that path. A
        /// type with no entry would make the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<PredefinedWarningMessageType, string> _predifinedMessages = new Dictionary<PredefinedWarningMessageType, string>
        {
            { PredefinedWarningMessageType.CantShootHere,           "message_cant_shoot" },
            { PredefinedWarningMessageType.CantMoveHere,            "message_cant_move" },
            { PredefinedWarningMessageType.WaveComing,              "message_wave_coming" },
            { PredefinedWarningMessageType.WaveComingStrong,        "message_wave_coming_strong" },
            { PredefinedWarningMessageType.FinalWave,               "message_final_wave" },
            { PredefinedWarningMessageType.AllSidesWave,            "message_wave_all_side" },
            { PredefinedWarningMessageType.AllSidesWaveStrong,      "message_wave_all_side_strong" },
            { PredefinedWarningMessageType.DEBUG_Feature_In_Progress, "message_debug_in_progress" },
            { PredefinedWarningMessageType.CantCastHere, "message_cant_cast" },
            { PredefinedWarningMessageType.HungerInTheCity, "warning_hunger_in_city" },
            { PredefinedWarningMessageType.PeopleDieFromHunger, "warning_hunger_citizen_dead" },
            { PredefinedWarningMessageType.SoldiersDieFromHunger, "warning_hunger_unit_dead" },
            { PredefinedWarningMessageType.AirshipReturned, "warning_zep_return" },
            { PredefinedWarningMessageType.GameSaved, "warning_game_saved" },
            { PredefinedWarningMessageType.TownHallUpgraded, "warning_townhall_upgrade_complete" },
            { PredefinedWarningMessageType.RitualStarted, "warning_saranga_ritual_start" },
            { PredefinedWarningMessageType.DroughtStarted, "warning_saranga_drought_start" },
            { PredefinedWarningMessageType.DroughtEnded, "warning_saranga_drought_end"},
            { PredefinedWarningMessageType.UndeadResurrectionLimit, "warning_undead_resurrect_limit"}
        };

        /// <summary>
        /// Remembers the character dialogue currently shown for each custom dialogue type. A new
        /// show request for a type whose stored dialogue is still valid and active therefore opens
        /// no second copy.
        /// </summary>
        private Dictionary<PredefinedCustomDialogueMessageType, CharacterMessageHideContainer> _customDialoguesReference;


        /// <summary>
        /// Resolved in OnStartRunning. It is the source of the warning callbacks that
        /// ProcessWarnings handles.
        /// </summary>
        private UIInputHandler _uiInputHandler;
        /// <summary>
        /// Construction-preview queries. Both include CurrentBuildingForConstruction, and
        /// ProcessControlTips uses them to tell trap placement and section placement apart from
        /// ordinary construction.
        /// </summary>
        private EntityQuery _trapsConstructionQuery;
        private EntityQuery _sectionConstructionQuery;
        /// <summary>
        /// Matches entities that hold both a ground position and a ground direction command. Its
        /// non-emptiness selects the unit-control tips.
        /// </summary>
        private EntityQuery _unitControlTipsCommandQuery;
        /// <summary>
        /// Panel and overlay command queries. Each non-empty query triggers a single UIViewManager
        /// call per frame, no matter how many entities it matches.
        /// </summary>
        private EntityQuery _commandToggleMarketPanelQuery;
        private EntityQuery _commandToggleResearchPanelQuery;
        private EntityQuery _commandToggleMainMenuQuery;
        private EntityQuery _commandStatisticPanelQuery;
        private EntityQuery _commandMissionPanelQuery;
        private EntityQuery _commandFormationOrderQuery;
        private EntityQuery _commandSkipCutSceneQuery;
        private EntityQuery _commandSkipWinLoseQuery;
        private EntityQuery _commandDisbandQuery;
        private EntityQuery _commandSandboxWavePanelQuery;
        /// <summary>
        /// Used in sandbox missions to watch whether wave holder entities exist.
        /// </summary>
        private EntityQuery _waveHolderQuery;
        /// <summary>
        /// Checked before the pickable view pass and then used to destroy every matched event
        /// entity at once.
        /// </summary>
        private EntityQuery _pickableViewEventQuery;

        /// <summary>
        /// Point-filtered RGBA32 texture, one texel per playable map unit. It is filled by
        /// GlobalMap.CalculateOverlayMaskForGrass and shared by every grass renderer created in
        /// RefreshGrassRenderers.
        /// </summary>
        private Texture2D _grassOverlayMask;

        /// <summary>
        /// Buildings tinted with the in-range fill colour during the last highlight pass. The list
        /// persists across frames so the next pass knows which buildings it may need to reset.
        /// </summary>
        private NativeList<Entity> _colorFilledEntities;
        /// <summary>
        /// Scratch list for the buildings whose tint must be cleared to the default colour in the
        /// current pass.
        /// </summary>
        private NativeList<Entity> _entitiesForColorUnfill;
        /// <summary>
        /// Cached grass setting. RefreshGrassRenderers rebuilds renderers only when the live
        /// setting differs from this value.
        /// </summary>
        private bool _showGrass;
        /// <summary>
        /// Holds the earliest unscaled session time at which the next under-attack sound may play.
        /// It is not the time of the last sound.
        /// </summary>
        private float _lastUnderAttackAudioEventTime;
        /// <summary>
        /// The value last sent to SetSandboxWaveButton. The button is refreshed only when the
        /// recomputed value differs from it.
        /// </summary>
        private bool _previousHasWaves;

        /// <summary>
        /// Unscaled seconds accumulated since the last minimap indicator refresh.
        /// </summary>
        private float _mapIndicatorTimer;

        /// <summary>
        /// Allocates the persistent lists and the queries. The update is then skipped until every
        /// required singleton exists: running game, building cache, initialised UI, the five
        /// resource singletons, settings and main camera.
        /// </summary>
        protected override void OnCreateSimulation()
        {
            _customDialoguesReference = new Dictionary<PredefinedCustomDialogueMessageType, CharacterMessageHideContainer>();
            _colorFilledEntities = new NativeList<Entity>(Allocator.Persistent);
            _entitiesForColorUnfill = new NativeList<Entity>(Allocator.Persistent);
            _lastUnderAttackAudioEventTime = 0f;
            InitQueries();

            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<BuildingCacheSingleton>();
            RequireSingletonForUpdate<UIInitedSingleton>();
            RequireSingletonForUpdate<CurrentWood>();
            RequireSingletonForUpdate<CurrentStone>();
            RequireSingletonForUpdate<CurrentIron>();
            RequireSingletonForUpdate<CurrentMoney>();
            RequireSingletonForUpdate<CurrentFood>();
            RequireForUpdate(GetEntityQuery(typeof(CurrentWood)));
            
            RequireSingletonForUpdate<CurrentSettingsSingleton>();
            RequireSingletonForUpdate<MainCameraRoot>();
           
        }

        /// <summary>
        /// Disposes both persistent native lists. If they are not disposed, Unity reports leaked
        /// allocations.
        /// </summary>
        protected override void OnDestroy()
        {
            _colorFilledEntities.Dispose();
            _entitiesForColorUnfill.Dispose();
            _customDialoguesReference = null;
        }

        /// <summary>
        /// Runs when the system starts updating, once the required singletons exist. It creates the
        /// grass mask sized from the mission map settings, syncs the grass renderers and the
        /// sandbox wave button, and queues an autosave for new games.
        /// </summary>
        protected override void OnStartRunning()
        {
            _uiInputHandler = World.GetOrCreateSystem<UIInputHandler>();
            _grassOverlayMask = new Texture2D(
                GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize,
                GameState.Settings.missionDifficultyConfiguration.mapGenerator.data.common.playableMapSize,
                TextureFormat.RGBA32,
                false)
            {
                filterMode = FilterMode.Point
            };

            // Sets the cache to false before the refresh. If the setting is true the refresh sees
            // a difference and builds the renderers; if it is false the refresh returns at once.
            _showGrass = false;
            RefreshGrassRenderers();

            // Pushes the stored wave flag (false until ProcessWaveEvents changes it) so the button
            // starts in a known state.
            UIViewManager.SetSandboxWaveButton(_previousHasWaves);

            if (GameState.Settings.isNewGame)
            {
                // Creates the save request entity here; its data is set further down, once the
                // name has been built.
                var entity = EntityManager.CreateEntity(typeof(SaveRequest));
                // Builds the autosave name by inserting the localized mission title into the
                // mission-begin autosave template.
                var autoSaveName = UI.LocalizationStrings.GetUIString("autosave_prefix_mission_begin", UI.LocalizationStrings.GetMissionsString(GameState.Settings.missionDifficultyConfiguration.missionEvents.missionTittle));
                // Removes every character that is not a word character, whitespace, or one of ! '
                // , - so the name contains no other punctuation. For example, "Begin: Mission (1)"
                // becomes "Begin Mission 1".
                autoSaveName = Regex.Replace(autoSaveName, @"[^\w\s!',-]", "");
                // Marks the request as an autosave. The cleaned name is stored in a fixed 128-byte
                // string so it fits in component data.
                EntityManager.SetComponentData(entity, new SaveRequest { IsAutoSave = true, SaveName = new FixedString128Bytes(autoSaveName) });
            }
        }

        /// <summary>
        /// Keeps the grass renderers in step with the user's showGrass setting. It is called on
        /// start and every frame, but does work only when the setting changes. On any change it
        /// clears all renderers; when grass is switched on it then creates one renderer per ground
        /// entity.
        /// </summary>
        private void RefreshGrassRenderers()
        {
            // Reads the live main settings, so a change from the options menu takes effect on the
            // next frame.
            bool showGrass = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.showGrass;
            if (_showGrass == showGrass)
            {
                return;
            }

            _showGrass = showGrass;

            // Gets or creates the render system; the renderers are owned there, not here.
            var grassRenderSystem = World.GetOrCreateSystem<GrassRenderSystem>();
            grassRenderSystem.ClearRenderers();

            if (!_showGrass)
            {
                return;
            }

            // Completes all scheduled jobs before the main-thread pass reads ground meshes and
            // translations.
            EntityManager.CompleteAllJobs();

            // Main-thread pass without Burst, because it calls a managed render system and passes
            // managed meshes and textures.
            Entities
                .WithoutBurst()
                .WithAll<GroundTag>()
                .ForEach((Entity e, RenderMesh groundRenderMesh, in Translation translation) =>
                {
                    // Each renderer gets that ground chunk's mesh and position, the shared overlay
                    // mask, and the mission difficulty configuration.
                    grassRenderSystem.CreateGrassRendererInstance(groundRenderMesh.mesh, translation.Value, _grassOverlayMask, GameState.Settings.missionDifficultyConfiguration);
                })
                .Run();
        }

        /// <summary>
        /// Handles all UI commands and events for the frame in a fixed order. Panel toggles come
        /// first; then action switches and shop/selection commands; then copy-building and save
        /// commands; then the disband hold and grid button state. After that it runs the highlight,
        /// grass and indicator updates driven by GameState.UpdateFlag, and finally the Process*
        /// helpers.
        /// </summary>
        protected override void OnUpdateSimulation()
        {
            // Picks up a grass setting change made since the last frame before any other UI work.
            RefreshGrassRenderers();

            // Each toggle block below asks for a UI state rebuild after calling the view. Only the
            // market, research, main menu, statistic and mission command entities are destroyed
            // later, in ClearQueries.
            if (!_commandSkipWinLoseQuery.IsEmpty)
            {
                UIViewManager.SkipWinLose();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandToggleMarketPanelQuery.IsEmpty)
            {
                UIViewManager.ToggleMarketPanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandToggleResearchPanelQuery.IsEmpty)
            {
                UIViewManager.ToggleResearchPanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandSkipCutSceneQuery.IsEmpty)
            {
                UIViewManager.SkipCutScene();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandToggleMainMenuQuery.IsEmpty)
            {
                UIViewManager.ToggleMainMenu();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandStatisticPanelQuery.IsEmpty)
            {
                UIViewManager.ToggleStatisticPanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandSandboxWavePanelQuery.IsEmpty)
            {
                UIViewManager.ToggleSandboxWavePanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandMissionPanelQuery.IsEmpty)
            {
                UIViewManager.ToggleMissionPanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            if (!_commandFormationOrderQuery.IsEmpty)
            {
                UIViewManager.ToggleFormationOrderPanel();
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }

            // Cast-action switch: sets the selected cast type from the command parameter. It
            // clears the tower output and the plain unit action, and flags GameState as changed
            // from the UI.
            Entities.WithStructuralChanges().WithAll<UnitCastSwitchActionCommand>().ForEach((Entity e, in CommandParameterData parameterData) =>
            {
                // -1 deselects any tower output, so a tower action and a unit action are never
                // active together.
                GameState.CommonState.towerOutIndex = -1;
                GameState.UIState.unitActionType = UnitActionType.Non;
                GameState.UIState.unitCastActionType = (UnitCastActionType)parameterData.parameter;
                GameState.UpdateFromUI = true;

                // With units selected, a units state rebuild is requested if any merged skill's
                // minCooldown.y is above zero. When every skill listed has zero there, no rebuild
                // is requested.
                if (GameState.SelectionCommonState.unitsSelectedCount > 0)
                {
                    if (GameState.SelectedSkillStateMerged.berserk.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.playerResurrection.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.playerSummon.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.speeds.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.rage.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.heal.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.branderExplode.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.lastStand.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.horseDose.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.massHeal.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.explosiveArrows.minCooldown.y > 0f) 
                    {
                        GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Units);
                    }
                }
            }).WithoutBurst().Run();

            // Plain unit-action switch. It mirrors the cast switch above, except here the
            // parameter sets the unit action type and the cast type is cleared to Non.
            Entities.WithStructuralChanges().WithAll<UnitSwitchActionCommand>().ForEach((Entity e, in CommandParameterData parameterData) =>
            {
                GameState.CommonState.towerOutIndex = -1;
                GameState.UIState.unitActionType = (UnitActionType)parameterData.parameter;
                GameState.UIState.unitCastActionType = UnitCastActionType.Non;
                GameState.UpdateFromUI = true;

                if (GameState.SelectionCommonState.unitsSelectedCount > 0)
                {
                    if (GameState.SelectedSkillStateMerged.berserk.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.playerResurrection.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.playerSummon.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.speeds.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.rage.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.heal.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.branderExplode.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.lastStand.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.horseDose.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.massHeal.minCooldown.y > 0f ||
                        GameState.SelectedSkillStateMerged.explosiveArrows.minCooldown.y > 0f) 
                    {
                        GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Units);
                    }
                }
            }).WithoutBurst().Run();

            // Tower switch: the parameter becomes the tower output index, and both unit action
            // types are cleared so only the tower action stays active.
            Entities.WithAll<TowerActionSwitchCommand>().ForEach((Entity e, in CommandParameterData parameterData) =>
            {
                GameState.CommonState.towerOutIndex = parameterData.parameter;
                GameState.UIState.unitActionType = UnitActionType.Non;
                GameState.UIState.unitCastActionType = UnitCastActionType.Non;
                GameState.UpdateFromUI = true;
            }).WithoutBurst().Run();

            // Sets the trainer flag mode in common state; nothing resets it in this loop.
            Entities.WithAll<UnitTrainerFlagActionCommand>().ForEach((Entity e) =>
            {
                GameState.CommonState.hasUnitTrainerFlag = true;
            }).WithoutBurst().Run();

            // Stores the chosen shop category index and requests a UI rebuild so the building list
            // shows the new category.
            Entities.WithStructuralChanges().ForEach((Entity e, in UIBridgeCommandSelectBuildingShopCategory commandData, in CommandParameterData parameterData) =>
            {
                GameState.UIState.currentBuildingCategoryIndex = parameterData.parameter;
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }).WithoutBurst().Run();

            // Lets other code force a selection state rebuild by creating this command entity.
            Entities.WithStructuralChanges().WithAll<UIBridgeCommandForceRebuildSelectionState>().ForEach((Entity e) =>
            {
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.Selection);
            }).WithoutBurst().Run();

            //copy building for construction
            Entities.WithStructuralChanges().ForEach((Entity e, ref CommandParameterData parameterData, in UIBridgeCommandCopyBuildingForConstructionCommand commandData) => {
                // Copy-building command: turns the selected building into a construction selection
                // of the same type. The parameter starts as a prefab id; a section building is
                // mapped to its blob skin id. The shop categories are then searched for a matching
                // unique id, and the restrictions are checked before the command entity is changed
                // into a construction select command. A return here ends the lambda for this
                // entity only.
                if (GameState.SelectedEntities.Length < 1) return;
                var skin = parameterData.parameter;
                // Section buildings use the skinI id from their blob as their shop id, so for them
                // the search uses that id in place of the prefab id.
                if (EntityManager.HasComponent<SectionBuilding>(GameState.PrefabsMap[skin])) {
                    var tmp = EntityManager.GetComponentData<SectionBuilding>(GameState.PrefabsMap[skin]);
                    skin = tmp.Blob.Value.skinI;
                }
                // The search runs over categories, then building types, then each type's unique
                // ids, and stops at the first match. If no id matches, nothing happens.
                for (var i = 0; i < GameState.CurrentBuildingsShop.Categories.Count; i++) {
                    var category = GameState.CurrentBuildingsShop.Categories[i];
                    for (var j = 0; j < category.types.Count; j++) {
                        var building = category.types[j];
                        for (int k = 0; k < building.buildingUniqueIds.Count; k++) {
                            var buildingId = building.buildingUniqueIds[k];
                            if (skin != buildingId) continue;
                            // Writes the matched id back so later readers of this command entity
                            // see the shop id.
                            parameterData.parameter = buildingId;

                            // This callback is passed to the resource and research helpers, which
                            // pick their warning text from the ConstructionSelectBuilding action
                            // type.
                            var callback = new PlayerActionCallback(PlayerActionType.ConstructionSelectBuilding, buildingId);
                            bool hasAlerts = false;
                            
                            // Town hall level and limit checks. A level that is too low only adds
                            // an alert and lets the other checks run. A reached building limit
                            // shows its warning and returns at once, without showing resource or
                            // research warnings.
                            if (GameState.ObjectsDataState.GetTownHallLevelRestriction(buildingId) > GameState.CommonState.townHallLevel) {
                                UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_higher_townhall"));
                                hasAlerts = true;
                            } if (GameState.ObjectsDataState.BuildingLimitReached(buildingId)) {
                                UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_limits"));
                                return;
                            }

                            // Resource and research checks. Both can show warnings in the same
                            // call, and either one blocks the selection through hasAlerts.
                            if (!GameState.ResourceState.AsResourcesContainer.Enough(GameState.ObjectsDataState.PricesById[buildingId])) {
                                ProcessResourceRestriction(callback);
                                hasAlerts = true;
                            } if (GameState.ObjectsDataState.ResearchLocksByObjectID.Contains(buildingId)) {
                                ProcessResearchRestriction(callback);
                                hasAlerts = true;
                            }
                            
                            // With any alert the selection is refused, and the warnings above stay
                            // the only feedback.
                            if (hasAlerts) return;
                            
                            // Queues a deselect-all command so the current selection is cleared
                            // when construction mode starts.
                            var deselectEntity = EntityManager.CreateEntity();
                            EntityManager.AddComponent<DeselectAllCommand>(deselectEntity);
                            EntityManager.AddComponent<CommandDataTag>(deselectEntity);
                            // Reuses this command entity as the construction select command. It
                            // also carries the first selected entity's Orientation, so the copy
                            // keeps the same facing.
                            EntityManager.AddComponent<ConstructionSelectCommand>(e);
                            EntityManager.AddComponentData(e, EntityManager.GetComponentData<Orientation>(GameState.SelectedEntities[0]));
                            GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
                            
                            return;
                        }
                    }
                }
            }).WithoutBurst().Run();

            // Save-finished event: passes the save name to the view and clears the in-save flag.
            // The entity is destroyed through the deferred command buffer.
            Entities.ForEach((Entity e, in UIBridgeCommandSaveEnded commandData) =>
            {
                var saveName = commandData.saveName;
                UIViewManager.SaveProcessEndHandle(saveName.ToString());
                GameState.CommonState.inSaveProcess = false;
                // Destroyed through the command buffer because this loop runs without structural
                // changes.
                DestroyCommandBuffer.DestroyEntity(e);
            }).WithoutBurst().Run();

            // Save-started event: sets the in-save flag that the ended event later clears.
            Entities.WithAll<UIBridgeCommandSaveStarted>().ForEach((Entity e) =>
            {
                UIViewManager.SaveProcessStartHandle();
                DestroyCommandBuffer.DestroyEntity(e);
                GameState.CommonState.inSaveProcess = true;
            }).WithoutBurst().Run();

            // Toggles photo mode, which hides or shows the UI, once per command entity; each
            // entity is destroyed through the command buffer.
            Entities.WithAll<UIBridgeCommandToggleUI>().ForEach((Entity e) =>
            {
                UIViewManager.ToggleUIPhotomod();
                DestroyCommandBuffer.DestroyEntity(e);
            }).WithoutBurst().Run();

            // Hides the sandbox sub-panels while this command exists.
            Entities.WithAll<UIBridgeCommandSandboxCloseSubMenu>().ForEach((Entity e) =>
            {
                UIViewManager.HideSandboxSubPanels();
            }).WithoutBurst().Run();

            // Disband hold tracking. While no hold command entity exists, the start time is reset
            // to -1. If a hold was in progress (start time ≥ 0), UpdateFromUI is also set so the
            // UI redraws on release.
            if (_commandDisbandQuery.IsEmptyIgnoreFilter)
            {
                if (GameState.UIState.dismissButtonHoldStartTime >= 0f) {
                    GameState.UpdateFromUI = true;
                }
                GameState.UIState.dismissButtonHoldStartTime = -1f;
            }

            // The start time is written only on the first frame of a hold, while it is still -1.
            // For example, a hold that begins at 12.5 s keeps 12.5 for as long as hold commands
            // keep arriving, so the UI can measure the hold length.
            if (GameState.UIState.dismissButtonHoldStartTime < 0f) {
                Entities.WithAll<UIBridgeCommandDisbandButtonHold>().ForEach((Entity e) =>
                {
                    GameState.UIState.dismissButtonHoldStartTime = UnityEngine.Time.realtimeSinceStartup;
                    GameState.UpdateFromUI = true;
                }).WithoutBurst().Run();
            }

            // The pressed grid button index is rebuilt each frame from the press commands, and the
            // previous value is kept for comparison.
            var previousGridButtonIndex = GameState.UIState.currentPressedGridButtonIndex;
            bool hasPressedButton = false;
            // If several press commands exist, the last one iterated sets the index.
            Entities.WithStructuralChanges().ForEach((Entity e, in UIBridgeCommandShowGridButtonPress commandData, in CommandParameterData parameterData) => {
                GameState.UIState.currentPressedGridButtonIndex = parameterData.parameter;
                hasPressedButton = true;
            }).WithoutBurst().Run();

            // With no press command this frame the button counts as released (-1).
            if (!hasPressedButton) {
                GameState.UIState.currentPressedGridButtonIndex = -1;
            }

            // A UI rebuild is requested only when the pressed index changed. Example: 3 last frame
            // and -1 now causes a rebuild; -1 in both frames does not.
            if (GameState.UIState.currentPressedGridButtonIndex != previousGridButtonIndex) {
                GameStateUpdateTasksUtility.UpdateGameState(EntityManager, GameStateUpdateTaskType.UI);
            }
            
            // Building highlight for range overlays. It runs when selection or overlay state
            // changed. Buildings tinted last frame are moved into the unfill list. Buildings that
            // touch a highlighted cell are then moved back into the fill list. Last, one job
            // clears the tint of what remains in the unfill list and tints the fill list.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Selection | GameStateUpdateFlag.Overlay))
            {
                // Local copies of the lists and state, because job lambdas cannot capture fields
                // of the system.
                var state = GameState.RadiusHighlightFlag;
                var filled = _colorFilledEntities;
                var unfilled = _entitiesForColorUnfill;
                // Clears the unfill list first, so it holds only buildings from last frame's fill
                // list.
                unfilled.Clear();

                var cells = GameState.RadiusCells;
                // The first job moves every entity of the previous fill list into the unfill list
                // and empties the fill list. The find job below then starts from an empty fill
                // list.
                if (filled.Length > 0) {
                    Job
                        .WithName("pre_color_fill_job")
                        .WithCode(() => {
                            for (var i = 0; i < filled.Length; i++) {
                                var entity = filled[i];
                                unfilled.Add(in entity);
                            }
                            filled.Clear();
                        }).Schedule();
                }
                // Houses (including burial grounds) are considered when the overlay has the heal
                // or civil restriction flag. Producers (including resource gatherers) are
                // considered when it has the produce speed flag.
                var allowHouses = UtilityMethods.HasAnyFlag((byte)state, (byte)(RadiusHighlightFlag.Heal | RadiusHighlightFlag.RestrictionCivil));
                var allowProducers = GameState.RadiusHighlightFlag.HasFlag(RadiusHighlightFlag.ProduceSpeed);
                var playableMapSize = GameState.CommonState.playableMapCellSize;
                var playableMapSizeHalf = playableMapSize / 2;
                var cellSize = GameState.CommonState.cellSize;

                // With no highlight flag set, the find job is skipped. Every previously tinted
                // building then stays in the unfill list and loses its tint.
                if (state > 0) {
                    // Scheduled after the first job through the system Dependency, since both
                    // write to the same lists.
                    Entities
                        .WithName("find_entities_for_color_fill_job")
                        .WithReadOnly(cells)
                        .WithAny<House, ProducerBase, ResourceGatheringTime, BurialGroundBase>()
                        .ForEach((Entity e, in BuildingBase buildingBase) => {
                            //only process bases with predefined components
                            var isHouse = HasComponent<House>(e) || HasComponent<BurialGroundBase>(e);
                            // A building must belong to a category allowed by the current overlay,
                            // or it is skipped without testing any cells.
                            var isProducer = HasComponent<ProducerBase>(e) || HasComponent<ResourceGatheringTime>(e);

                            if (!(allowHouses & isHouse) && !(allowProducers & isProducer)) return;
                            
                            // Bounds are stored as (minX, minZ, maxX, maxZ) in world space.
                            var bounds = buildingBase.currentMapWorldBounds;
                            var min = bounds.xy;
                            var max = bounds.zw;
                            // Samples the footprint in steps of one cell. For example, bounds
                            // (0,0,4,2) with cell size 1 test x = 0..3 and z = 0..1, which is
                            // eight cells.
                            for (var x = min.x; x < max.x; x += cellSize)
                            for (var z = min.y; z < max.y; z += cellSize) {
                                // Turns a world sample position into an index into the radius
                                // overlay cells, using the half map size as the offset from the
                                // map centre.
                                var index = GlobalMap.GetMapCellIndexByPos(new float3(x, 0, z), playableMapSizeHalf, playableMapSize, cellSize);
                                var overlay = cells[index];
                                // A house needs a heal or civil restriction bit in that cell, and
                                // a producer needs the produce speed bit; a cell that gives no
                                // match for this building's category is skipped.
                                if (!(UtilityMethods.HasAnyFlag(overlay, (byte)(RadiusHighlightFlag.Heal | RadiusHighlightFlag.RestrictionCivil)) && isHouse) &&
                                    !(UtilityMethods.HasFlag(overlay, (byte)RadiusHighlightFlag.ProduceSpeed) && isProducer)) continue;

                                // On the first matching cell the building is added to the fill
                                // list and taken out of the unfill list, so a building tinted both
                                // last frame and this frame is never reset. The return ends the
                                // footprint scan.
                                filled.Add(in e);
                                if (unfilled.Contains(e))
                                    unfilled.RemoveAt(unfilled.IndexOf(e));
                                return;
                            }
                        }).Schedule();
                }
                
                // Scheduled last, on the combined Dependency, so it sees the final contents of
                // both lists.
                Dependency = SetBuildingColorJob.Schedule(this, filled, unfilled, Dependency);
            }

            // Recomputes the grass overlay mask texture from the global map. The grass renderers
            // share this texture, so they show the new mask without being rebuilt.
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Grass))
            {
                // Fetches the shared GlobalMap container through its friendly singleton.
                var glob = Utility.SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapFriendlySingleton>(this);
                
                glob.CalculateOverlayMaskForGrass(_grassOverlayMask, GameState.CommonState.elapsedTime);
            }

            // Redraws the UI indicators only when the Indicators update flag is set.
            if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Indicators))
            {
                UIViewManager.RedrawIndicators();
            }

            // Fixed processing order. Command entities for the market, research, main menu,
            // statistic and mission toggles are destroyed in ClearQueries, after all the handlers
            // before it have run.
            ProcessControlTips();
            ProcessCustomDialogueMessages();
            ProcessWarnings();
            ProcessWaveEvents();
            ProcessUnderAttackEvents();
            ProcessMapIndicators();
            ClearQueries();
            ProcessPickableViewEvents();
            ProcessMissionPanelInfoToggle();
        }

        /// <summary>
        /// Burst job that applies or clears the in-range tint. It runs the unfill list first, then
        /// the fill list, and sets ColorFiller on every linked entity of each building.
        /// </summary>
        [BurstCompile]
        public struct SetBuildingColorJob : IJob
        {
            /// <summary>
            /// Fill colour read from the global settings when the job is scheduled.
            /// </summary>
            [ReadOnly]
            private float4 _color;
            [ReadOnly] 
            private NativeList<Entity> _entitiesForFill;
            [ReadOnly] 
            private NativeList<Entity> _entitiesForUnfill;
            /// <summary>
            /// Opened for writing because the job changes each child's ColorFiller value.
            /// </summary>
            private ComponentDataFromEntity<ColorFiller> _colorFiller;
            [ReadOnly]
            private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroup;

            /// <summary>
            /// Builds the job from the current global fill colour and component lookups taken from
            /// the given system, and schedules it after the passed handle.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, NativeList<Entity> entitiesForFill, NativeList<Entity> entitiesForUnfill, JobHandle handle) {
                return new SetBuildingColorJob()
                {
                    _color = GameState.Settings.globalSettings.data.inRangeBuildingFillColor.ToFloat4(),
                    _entitiesForFill = entitiesForFill,
                    _entitiesForUnfill = entitiesForUnfill,
                    _colorFiller = system.GetComponentDataFromEntity<ColorFiller>(false),
                    _linkedEntityGroup = system.GetBufferFromEntity<LinkedEntityGroup>(true)
                }.Schedule(handle);
            }

            /// <summary>
            /// Clears before filling, so if an entity is in both lists it ends up with the fill
            /// colour.
            /// </summary>
            public void Execute()
            {
                for (var i = 0; i < _entitiesForUnfill.Length; i++)
                {
                    var entity = _entitiesForUnfill[i];
                    // default is float4(0,0,0,0), the value used for "no tint".
                    Color(entity, default);
                }

                for (var i = 0; i < _entitiesForFill.Length; i++)
                {
                    var entity = _entitiesForFill[i];
                    Color(entity, _color);
                }
            }

            /// <summary>
            /// Writes the colour into every member of the building's LinkedEntityGroup that has a
            /// ColorFiller. Buildings without that buffer are ignored.
            /// </summary>
            private void Color(Entity entity, float4 color)
            {
                if (!_linkedEntityGroup.HasComponent(entity))
                {
                    return;
                }

                var group = _linkedEntityGroup[entity];
                for (var i = 0; i < group.Length; i++)
                {
                    var childEntity = group[i].Value;
                    if (_colorFiller.HasComponent(childEntity))
                    {
                        var colorFiller = _colorFiller[childEntity];
                        colorFiller.Value = color;
                        _colorFiller[childEntity] = colorFiller;
                    }
                }
            }
        }

        /// <summary>
        /// Creates all cached queries once, in OnCreateSimulation. All of them use read-only
        /// access.
        /// </summary>
        private void InitQueries()
        {
            _trapsConstructionQuery = GetEntityQuery(ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<TrapTag>());
            _sectionConstructionQuery = GetEntityQuery(ComponentType.ReadOnly<CurrentBuildingForConstruction>(), ComponentType.ReadOnly<SectionBuilding>());
            _unitControlTipsCommandQuery = GetEntityQuery(
                ComponentType.ReadOnly<CommandGroundPositionData>(),
                ComponentType.ReadOnly<CommandGroundDirectionData>());
            _commandToggleMarketPanelQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleMarketPanel>());
            _commandToggleResearchPanelQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleResearchPanel>());
            _commandToggleMainMenuQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleMainMenu>());
            _commandStatisticPanelQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleStatisticPanel>());
            _commandSandboxWavePanelQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleSandboxWavePanel>());
            _commandMissionPanelQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleMissionPanel>());
            _commandFormationOrderQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandToggleFormationOrderPanel>());
            _commandSkipCutSceneQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandSkipCutScene>());
            _commandSkipWinLoseQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandSkipWinLose>());
            _commandDisbandQuery = GetEntityQuery(ComponentType.ReadOnly<UIBridgeCommandDisbandButtonHold>());
            _waveHolderQuery = GetEntityQuery(
                ComponentType.ReadOnly<WaveHolder>());
            _pickableViewEventQuery = GetEntityQuery(
                ComponentType.ReadOnly<PickableViewEvent>());
        }

        /// <summary>
        /// Destroys the command entities of the market, research, main menu, statistic and mission
        /// toggle queries, so each such command takes effect in just one frame.
        /// </summary>
        private void ClearQueries()
        {
            EntityManager.DestroyEntity(_commandToggleMarketPanelQuery);
            EntityManager.DestroyEntity(_commandToggleResearchPanelQuery);
            EntityManager.DestroyEntity(_commandToggleMainMenuQuery);
            EntityManager.DestroyEntity(_commandStatisticPanelQuery);
            EntityManager.DestroyEntity(_commandMissionPanelQuery);
        }

        /// <summary>
        /// Handles wave events. State update events refresh the wave panel and can clear obsolete
        /// indicators. Indicator events add, move or remove minimap markers, keyed by the pair
        /// (wave id, wave component id). In sandbox missions it then syncs the wave button.
        /// </summary>
        private void ProcessWaveEvents()
        {
            Entities
                .WithoutBurst()
                .WithStructuralChanges()
                .ForEach((Entity e, in WavesStateUpdateEvent wavesStateUpdateEvent) =>
                {
                    UIViewManager.UpdateWaveState();
                    // The event decides whether obsolete wave indicators and fronts are removed
                    // too.
                    if (wavesStateUpdateEvent.WithIndicatorsRemove)
                    {
                        UIViewManager.RemoveObsoleteWaveIndicatorsAndFronts();
                    }
                    EntityManager.DestroyEntity(e);
                })
                .Run();

            Entities
                .WithoutBurst()
                .WithStructuralChanges()
                .ForEach((Entity e, in WaveIndicatorEvent eventData) =>
                {
                    // Show adds a marker and a front. Update moves the marker and removes the
                    // front. Hide removes the marker.
                    switch (eventData.State)
                    {
                        case WaveIndicatorState.Show:
                            UIViewManager.AddOrUpdateWaveMinimapIndicator(eventData.WorldCenterOfMass, new int2(eventData.WaveId, eventData.WaveComponentId));
                            UIViewManager.AddMinimapFront(eventData.WorldCenterOfMass, new int2(eventData.WaveId, eventData.WaveComponentId));
                            break;
                        case WaveIndicatorState.Update:
                            UIViewManager.AddOrUpdateWaveMinimapIndicator(eventData.WorldCenterOfMass, new int2(eventData.WaveId, eventData.WaveComponentId));
                            UIViewManager.RemoveMinimapFront(new int2(eventData.WaveId, eventData.WaveComponentId));
                            break;
                        case WaveIndicatorState.Hide:
                            UIViewManager.RemoveWaveIndicator(new int2(eventData.WaveId, eventData.WaveComponentId));
                            break;
                        // Any other state value throws ArgumentOutOfRangeException.
                        default:
                            throw new ArgumentOutOfRangeException();
                    }

                    UIViewManager.UpdateWaveState();
                    EntityManager.DestroyEntity(e);
                })
                .Run();

            // In sandbox missions it stores whether the wave holder query is empty, and calls
            // SetSandboxWaveButton with that value when it differs from the stored one.
            if (GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
            {
                var hasWaves = _waveHolderQuery.IsEmptyIgnoreFilter;
                if (_previousHasWaves != hasWaves)
                {
                    _previousHasWaves = hasWaves;
                    UIViewManager.SetSandboxWaveButton(_previousHasWaves);
                }
            }
        }

        /// <summary>
        /// Turns under-attack events into a minimap alert and a world UI indicator every time. A
        /// notification sound is queued only when the global audio cooldown has elapsed, measured
        /// in unscaled session time.
        /// </summary>
        private void ProcessUnderAttackEvents()
        {
            var elapsedTimeUnscaled = GetSingleton<CurrentSessionTimeSingleton>().elapsedTimeUnscaled;
            Entities.WithName("process_under_attack_events").WithoutBurst().WithStructuralChanges().ForEach((Entity e, in UnderAttackEventMessage eventMessage) =>
            {
                // The alert and the indicator are added before the cooldown check, so no attack
                // event loses its visual marker.
                UIViewManager.AddAlertIndicator(eventMessage.WorldPos);
                IndicatorsUtility.AddUiIndicator(new EntityManagerCommands(EntityManager), UIIndicatorType.UnderAttack,
                    eventMessage.WorldPos, GameState.Settings.globalSettings.data.underAttackUiIndicatorLifetime);
                NotificationAudioEventType soundName;

                // The event is destroyed before the cooldown check, so events whose sound is
                // skipped are consumed as well.
                EntityManager.DestroyEntity(e);
                // Example: with a cooldown of 5, a sound at t = 10 sets the next allowed time to
                // 15, so an event at t = 12 plays no sound and an event at t = 16 does.
                if (_lastUnderAttackAudioEventTime > elapsedTimeUnscaled)
                {
                    return;
                }
                _lastUnderAttackAudioEventTime = elapsedTimeUnscaled + GameState.Settings.globalSettings.data.underAttackGlobalAudioCooldown;
                // Sound priority: town hall first, then civilian building, then wall, then any
                // other building (fortifications), then non-civilian unit, and citizen last.
                if (eventMessage.IsTownhall)
                {
                    soundName = NotificationAudioEventType.TownhallDestroy;
                }
                else if (eventMessage.IsBuilding && eventMessage.IsCivilian)
                {
                    soundName = NotificationAudioEventType.CivilianBuildingUnderAttack;
                }
                else if (eventMessage.IsBuilding)
                {
                    if (eventMessage.IsWall)
                    {
                        soundName = NotificationAudioEventType.WallsBuildingUnderAttack;
                    }
                    else
                    {
                        soundName = NotificationAudioEventType.FortificationsUnderAttack;
                    }
                }
                else if (!eventMessage.IsCivilian)
                {
                    soundName = NotificationAudioEventType.UnitUnderAttack;
                }
                else
                {
                    soundName = NotificationAudioEventType.CitizenUnderAttack;
                }

                // Queues the sound as a task entity instead of playing it directly.
                EntityManager.AddComponentData(EntityManager.CreateEntity(), new PlayNotificationAudioTask() { audioEventTypeType = soundName });
            }).Run();
        }

        /// <summary>
        /// Shows warnings: first predefined warning messages from command entities, then
        /// UIInputHandler's warning callbacks. Research-run and spell-cast callbacks return from
        /// the method right after their message. For the other callbacks the action's restriction
        /// flags decide the messages. Some flags end the method, and the others add their messages
        /// one after another.
        /// </summary>
        private void ProcessWarnings()
        {
            ProcessWarningMessages();
            // Research-run callbacks get their own state-based message and then end the method, so
            // callbacks after them in the list get no message this frame.
            if (_uiInputHandler.WarningCallbacks.Length <= 0) return;
            for (var index = 0; index < _uiInputHandler.WarningCallbacks.Length; index++)
            {
                var warningCallback = _uiInputHandler.WarningCallbacks[index];
                if (warningCallback.ActionId.ActionType == PlayerActionType.RunResearch)
                {
                    ProcessRunResearchWarnings(warningCallback);
                    return;
                }

                // Called for every callback that is not a research run; the method body is empty.
                ProcessCloseResearchWarnings(warningCallback);
                if (warningCallback.ActionId.ActionType == PlayerActionType.SpellTargetCast)
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("message_cant_cast"));
                    return;
                }

                // Each callback's restriction flags are looked up in the player action state. A
                // callback with no entry is logged as an error and ends the method.
                var restrictions = GameState.PlayerActionState.ActionRestrictions;

                if (!restrictions.ContainsKey(warningCallback))
                {
                    Debug.LogError(string.Format("Missing restriction for action callback '{0}:{1}", warningCallback.ActionId.ActionType, warningCallback.Parameter));
                    return;
                }

                var restriction = restrictions[warningCallback];
                
                // The ritual restriction replaces all other messages for this callback and ends
                // the method.
                if (restriction.HasFlag(ActionRestrictionType.SarangaRitualRestricted)) {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_cant_build_saranga_ritual"));
                    return;
                }
                
                // The checks below are independent, so one callback can show several messages,
                // e.g. both the higher town hall warning and the research warning.
                if (restriction.HasFlag(ActionRestrictionType.TownHallLevelRestricted)) {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_higher_townhall"));
                }
                
                if (restriction.HasFlag(ActionRestrictionType.ResearchRestricted))
                {
                    ProcessResearchRestriction(warningCallback);
                }

                if (restriction.HasFlag(ActionRestrictionType.NoTrainerRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_cant_train"));
                }
                

                if (restriction.HasFlag(ActionRestrictionType.TrainerOverloadRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_building_overloaded"));;
                }
                
                if (restriction.HasFlag(ActionRestrictionType.FullHPRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_full_health"));;
                }

                // A count limit ends the method before the resource, market and radius checks. For
                // worker distribution, parameter 0 selects the max-limit text and any other value
                // the min-limit text.
                if (restriction.HasFlag(ActionRestrictionType.CountRestricted))
                {
                    if (warningCallback.ActionId.ActionType == PlayerActionType.WorkerDistributionLimit)
                    {
                        UIViewManager.ShowWarningMessage(warningCallback.Parameter == 0
                            ? LocalizationStrings.GetUIString("warning_worker_maxlimit")
                            : LocalizationStrings.GetUIString("warning_worker_minlimit"));
                    }
                    else
                    {
                        UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_limits"));
                    }
                    return;
                }

                // Shows a price warning for the resource shortage, chosen by action type in
                // ProcessResourceRestriction.
                if (restriction.HasFlag(ActionRestrictionType.ResourceRestricted))
                {
                    ProcessResourceRestriction(warningCallback);
                }

                if (restriction.HasFlag(ActionRestrictionType.NoMarketRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_no_market"));
                }

                if (restriction.HasFlag(ActionRestrictionType.MinRadiusRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_min_limit"), true);
                }

                if (restriction.HasFlag(ActionRestrictionType.MaxRadiusRestricted))
                {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_max_limit"), true);
                }
            }
        }

        /// <summary>
        /// True when a single building, or several buildings of the same kind, are selected with no
        /// enemies among them. The limit for the selection id must also not be reached, and the
        /// selection must not contain a town hall. ProcessControlTips uses it to offer the
        /// copy-building tip.
        /// </summary>
        private bool CanCopyBuilding 
        {
            get {
                if (GameState.SelectionCommonState.MultipleSame || GameState.SelectionCommonState.SingleSelection) {
                var selected = GameState.SelectionCommonState;
                    if (selected.enemiesSelectedCount == 0 && selected.buildingsSelectedCount > 0
                        && !GameState.ObjectsDataState.BuildingLimitReached(GameState.SelectionCommonState.id))
                        if (!GameState.SelectedBuildingsState.state.Has(SelectedBuildingGameState.HasTownHall)) {
                            return true;
                        }
                }
                return false;
            }
        }

        /// <summary>
        /// Picks the control tips for the current mode. Nothing is updated when tips are turned off
        /// or the win/lose sequence is playing. In construction, section and trap placement take
        /// priority over ordinary construction. Outside construction the order is: flag modes, unit
        /// commands, sandbox brush, then copy-building or no tips.
        /// </summary>
        private void ProcessControlTips()
        {
            if (!GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.showControlTips ||
                GameState.CommonState.inWinOrLoseProcess)
            {
                return;
            }

            // In construction the section query takes precedence over the trap query, and the
            // method returns without checking the other modes.
            if (GameState.CommonState.inConstruction)
            {
                if (!_sectionConstructionQuery.IsEmpty)
                {
                    UIViewManager.UpdateControlTips(ControlTipsType.SectionConstruction);
                }
                else if (!_trapsConstructionQuery.IsEmptyIgnoreFilter)
                {
                    UIViewManager.UpdateControlTips(ControlTipsType.TrapsConstruction);
                }
                else
                {
                    UIViewManager.UpdateControlTips(ControlTipsType.Construction);
                }

                return;
            }

            // Flag actions take priority over unit control. They still show the combined copy tip
            // when the selection can be copied.
            if (GameState.PlayerActionState.IsAvailable(PlayerActionType.WorkTargetLinkFlag)
                || GameState.PlayerActionState.IsAvailable(PlayerActionType.UnitTrainerFlag))
            {
                if (CanCopyBuilding) {
                    UIViewManager.UpdateControlTips(ControlTipsType.CopyBuildingAndSetFlag);
                }
                else {
                    UIViewManager.UpdateControlTips(ControlTipsType.SetFlag);
                }
            }
            else if (!_unitControlTipsCommandQuery.IsEmpty) 
            {
                UIViewManager.UpdateControlTips(ControlTipsType.UnitControl);
            }
            else if (GameState.SandboxCheatState.isSpawnEnable)
            {
                UIViewManager.UpdateControlTips(ControlTipsType.SandboxBrush);
            }
            else
            {
                if (CanCopyBuilding) {
                    UIViewManager.UpdateControlTips(ControlTipsType.CopyBuilding);
                }
                else {
                    UIViewManager.UpdateControlTips(ControlTipsType.Non);
                }               
            }
        }

        /// <summary>
        /// Passes each pickable view event to the view, then destroys all of them at once through
        /// the query. The loop can then run without structural changes.
        /// </summary>
        private void ProcessPickableViewEvents()
        {
            if (_pickableViewEventQuery.IsEmptyIgnoreFilter)
            {
                return;
            }

            Entities 
                .WithoutBurst()
                .ForEach((in PickableViewEvent viewEvent) =>
                {
                    UIViewManager.ShowPickableView(viewEvent);
                })
                .Run();

            EntityManager.DestroyEntity(_pickableViewEventQuery);
        }

        /// <summary>
        /// Calls the mission panel toggle action while a MissionPanelInfoToggleCommand singleton
        /// exists.
        /// </summary>
        private void ProcessMissionPanelInfoToggle()
        {
            if (!HasSingleton<MissionPanelInfoToggleCommand>())
            {
                return;
            }
            UIViewManager.MissionPanelToggleAction();
        }

        /// <summary>
        /// Shows a "research not complete" message for each building id locked behind research. For
        /// upgrades the ids come from the distinct selected object ids; for construction selection,
        /// from the callback parameter. Other action types leave the array uncreated, and nothing
        /// is shown.
        /// </summary>
        private void ProcessResearchRestriction(PlayerActionCallback callback)
        {
            var researchSettingsDefinition = GameState.Settings.missionDifficultyConfiguration.researchConfig;
            NativeArray<int> selectedIdArray = default;
            switch (callback.ActionId.ActionType)
            {
                case PlayerActionType.UpgradeBuilding:
                    // The selected ids counts map yields each distinct selected object id once.
                    selectedIdArray = GameState.SelectedEntitiesObjectIdsCounts.GetKeyArray(Allocator.Temp);
                    break;
                case PlayerActionType.ConstructionSelectBuilding:
                    selectedIdArray = new NativeArray<int>(1, Allocator.Temp);
                    selectedIdArray[0] = callback.Parameter;
                    break;
            }

            // Stops when no array was created for this action type, or when it is empty.
            if (!selectedIdArray.IsCreated || selectedIdArray.Length <= 0) return;

            for (var i = 0; i < selectedIdArray.Length; i++)
            {
                var buildingId = selectedIdArray[i];
                // Ids without a research lock are skipped; a locked id is mapped to its research
                // and then to its research definition.
                if (!GameState.ObjectsDataState.ResearchLocksByObjectID.Contains(buildingId)) continue;
                var researchId = GameState.ObjectsDataState.ResearchLockIdsByObjectID[buildingId];
                // Searches the research config by id. If no definition matches, that id is skipped
                // without a message.
                var restrictedResearch = researchSettingsDefinition.researches.FirstOrDefault(item => item.researchSetting.id == researchId);
                if (restrictedResearch == null) continue;
                var part1 = LocalizationStrings.GetUIString("warning_not_complete_quotes");
                var part2 = LocalizationStrings.GetResearchesString(restrictedResearch.researchName);
                var part3 = LocalizationStrings.GetUIString("warning_not_complete");

                // Joins the three localized parts with spaces into a single warning line.
                UIViewManager.ShowWarningMessage($"{part1} {part2} {part3}");
            }
        }

        /// <summary>
        /// Shows the price warning that fits the action. Upgrades use the total upgrade price of
        /// the selection. Training, building and selecting a building use the price of the object
        /// id in the parameter. Spell changes use the soul cost of the spell in the parameter.
        /// </summary>
        private void ProcessResourceRestriction(PlayerActionCallback callback)
        {
            switch (callback.ActionId.ActionType)
            {
                case PlayerActionType.UpgradeBuilding:
                    UIViewManager.ShowPriceWarnings(GameState.SelectedBuildingsState.totalUpgradePrice);
                    break;
                case PlayerActionType.StartTrainUnit:
                case PlayerActionType.ConstructionBuild:
                case PlayerActionType.ConstructionSelectBuilding:
                    UIViewManager.ShowPriceWarnings(GameState.ObjectsDataState.PricesById[callback.Parameter]);
                    break;
                // The parameter holds the spell type. Summon takes its cost from the current
                // summon spell data; the other spells take theirs from the global settings.
                case PlayerActionType.ChangeSpellType:
                    var spellType = (SpellType)callback.Parameter;
                    switch (spellType) {
                        case SpellType.Meteorite:
                            UIViewManager.ShowPriceWarnings(new PriceBaseData() { soulsPrice = GameState.Settings.globalSettings.data.meteoriteSpellData.meteoriteCost});
                            break;
                        case SpellType.Heal:
                            UIViewManager.ShowPriceWarnings(new PriceBaseData() { soulsPrice = GameState.Settings.globalSettings.data.healSpellData.healCost});
                            break;
                        case SpellType.Summon:
                            UIViewManager.ShowPriceWarnings(new PriceBaseData() { soulsPrice = GameState.CurrentSummonSpellData.summonCost});
                            break;
                        case SpellType.DeathRay:
                            UIViewManager.ShowPriceWarnings(new PriceBaseData() { soulsPrice = GameState.Settings.globalSettings.data.deathRaySpellData.deathRayCost});
                            break;
                        case SpellType.UndeadResurrection:
                            UIViewManager.ShowPriceWarnings(new PriceBaseData() { soulsPrice = GameState.Settings.globalSettings.data.undeadResurrectionSpellData.cost});
                            break;
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Explains why a research cannot start, based on its current state in the research state
        /// map. An id missing from that map shows the in-progress debug message.
        /// </summary>
        private void ProcessRunResearchWarnings(PlayerActionCallback callback)
        {
            var researchState = GameState.ResearchesState;
            var researchId = callback.Parameter;
            if (!researchState.ResearchStateMap.ContainsKey(researchId)) {
                UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("message_debug_in_progress"));
                return;
            }
            
            // Setting map from the research container singleton. It holds owner ids and prices for
            // each research id.
            var map = this.GetSingleton<ResearchContainerSingleton>().Container.ResearchSettingMap;
            // The Undefended state is logged as an error with no message. The other states each
            // show their matching warning and return.
            switch (researchState.ResearchStateMap[researchId])
            {
                case ResearchState.Undefended:
                    Debug.LogError(string.Format("Research view item has undefended state: {0}", researchId));
                    return;
                case ResearchState.Active:
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_current_research"));
                    return;
                case ResearchState.MissingOwner:
                {
                    // The missing owner's id is looked up through the research setting, and its
                    // name through the owner name map, to build the "build X" message.
                    var researchSetting = map[researchId];
                    var requiredObjectId = researchSetting.ownerObjectId;
                    var ownerName = researchState.OwnerNameMap[requiredObjectId];
                    UIViewManager.ShowWarningMessage($"{LocalizationStrings.GetUIString("warning_build")} {LocalizationStrings.GetObjectString(ownerName)}");
                    return;
                }
                case ResearchState.NoEnoughResources:
                    // Completes jobs that write to the research container before its map is read
                    // for the price.
                    this.CompleteWriteDependencies<ResearchContainerSingleton>();
                    UIViewManager.ShowPriceWarnings(map[researchId].price);
                    return;
                case ResearchState.ParentNotResearched:
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_previous_research"));
                    return;
                case ResearchState.NotImplemented:
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("message_debug_in_progress"));
                    return;
            }
        }

        private void ProcessCloseResearchWarnings(PlayerActionCallback callback)
        {
        }

        /// <summary>
        /// Shows predefined warnings from command entities and destroys each entity. Drought and
        /// ritual messages go to the disaster warning view. All other types are looked up in the
        /// key dictionary and shown as a 5-second warning.
        /// </summary>
        private void ProcessWarningMessages()
        {
            Entities.WithoutBurst().WithStructuralChanges().ForEach((Entity e, in UIBridgeCommandPredefinedWarning data) =>
            {
                var type = data.messageType;
                if (type == PredefinedWarningMessageType.DroughtStarted ||
                    type == PredefinedWarningMessageType.RitualStarted ||
                    type == PredefinedWarningMessageType.DroughtEnded) {
                    UIViewManager.ShowDisasterWarning(data.messageType);
                } else {
                    UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString(_predifinedMessages[data.messageType]), false, 5f);
                }

                EntityManager.DestroyEntity(e);
            }).Run();
        }

        /// <summary>
        /// Shows or hides custom character dialogues. A show request opens a new dialogue only when
        /// no stored dialogue for that type is valid and active; a stale entry is dropped first. A
        /// hide request hides the stored dialogue if it is still valid. Each command entity is
        /// destroyed afterwards.
        /// </summary>
        private void ProcessCustomDialogueMessages() 
        {
            Entities.WithoutBurst().WithStructuralChanges().ForEach((Entity e, in UIBridgeCommandCustomDialogueMessages data) =>
            {
                if (data.show && _customDialoguesReference != null) {
                    // A stored dialogue is kept only if it exists, is still valid and its panel is
                    // active. Otherwise it is removed and may be replaced.
                    var containsType = _customDialoguesReference.ContainsKey(data.messageType);
                    var isValid = containsType && _customDialoguesReference[data.messageType].IsValid;
                    var isActive = containsType && _customDialoguesReference[data.messageType].Panel.Active;

                    if (!containsType || !isValid || !isActive) {
                        if (containsType) {
                            _customDialoguesReference.Remove(data.messageType);
                        }

                        // A dialogue is created here only for the not-enough-food type. The
                        // counselor message depends on the predefined message character, and
                        // unknown characters get the default counselor message.
                        if (data.messageType == PredefinedCustomDialogueMessageType.CounselorFoodNotEnough) {
                            CharacterMessageContainer message;
                            switch (GameState.CommonState.predefinedMessageCharacterType) {
                                case PredefinedMessagesCharacter.Shanhar:
                                    message = GameState.Settings.globalSettings.data.uiSettings.notEnoughFoodShanharMessage;
                                    break;
                                case PredefinedMessagesCharacter.RebelSnut:
                                    message = GameState.Settings.globalSettings.data.uiSettings.notEnoughFoodСounselorRebelMessage;
                                    break;
                                case PredefinedMessagesCharacter.SarangaSnut:
                                    message = GameState.Settings.globalSettings.data.uiSettings.notEnoughFoodСounselorSarangaMessage;
                                    break;
                                default:
                                    message = GameState.Settings.globalSettings.data.uiSettings.notEnoughFoodСounselorMessage;
                                    break;
                            }
                            
                            // Keeps the returned container so later show and hide commands can
                            // find this dialogue.
                            _customDialoguesReference.Add(data.messageType, UIViewManager.ShowCharacterMessage(message));
                        }
                    }
                } else if (!data.show && _customDialoguesReference != null && _customDialoguesReference.ContainsKey(data.messageType)) {
                    // Hides the stored dialogue without removing its entry. A later show request
                    // checks it again for validity and panel activity.
                    if (_customDialoguesReference[data.messageType].IsValid) {
                        UIViewManager.HideCharacterMessage(_customDialoguesReference[data.messageType]);
                    }
                }

                EntityManager.DestroyEntity(e);
            }).Run();
        }

        /// <summary>
        /// Refreshes the minimap markers of all living entities that have a map indicator, at most
        /// once per second of unscaled time. It then removes the markers of destroyed entities.
        /// </summary>
        private void ProcessMapIndicators()
        {
            _mapIndicatorTimer += UnityEngine.Time.unscaledDeltaTime;

            // The timer is reset to zero, not reduced by one, so leftover time is dropped.
            // Example: frames of 0.3 s give 0.3, 0.6, 0.9 and 1.2, so the refresh runs on the
            // fourth frame and the count restarts from 0.
            if (_mapIndicatorTimer < 1f)
            {
                return;
            }

            _mapIndicatorTimer = 0f;

            // Indicator display data, indexed by each entity's mapIndicatorIndex.
            var uiDataMap = this.GetSingleton<ObjectsUIDataMapSingleton>().MapIndicators;

            // Skips entities that are dead, marked for delayed destroy or awaiting building
            // destruction. Each remaining entity's marker is placed at its xz position.
            Entities
                .WithoutBurst()
                .WithNone<Dead, DelayedDestroy, BuildingDestroyRequest>()
                .ForEach((Entity e, in MapIndicatorReference reference, in Translation translation)
                    => UIViewManager.AddOrUpdateEntityMinimapIndicator(e, translation.Value.xz, uiDataMap[reference.mapIndicatorIndex]))
                .Run();

            // Runs after the update pass, so markers of entities that were not refreshed above can
            // be cleared.
            UIViewManager.RemoveDestroyedEntitiesIndicators();
        }
    }
}
