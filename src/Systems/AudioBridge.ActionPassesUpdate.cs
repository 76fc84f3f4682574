/*
 * Drains several kinds of audio request components on each update of the initialization group and
 * turns them into calls on the audio manager. Action and ambient-parameter requests sit on their
 * own entities, which are queued for destruction in one temporary buffer that is played back only
 * after every pass has run. Selection requests either pick a building event path from the entity's
 * components or become unit voice requests, added through ChangeCommandBuffer. Voice requests go
 * through two passes: the first builds a per-type priority table and the second plays only the
 * matching sources. The last clicked unit, the repeat-click count and the per-entity counter
 * dictionary persist across updates.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Utility;
using DOTS.Economy.Career;
using Typing;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;
using System.Collections.Generic;
using System.Linq;
using Systems;
using TMPro;
using UI.GlobalBootStrap;
using UI.Systems;
using Unity.Mathematics;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class AudioBridge : SystemBaseSimulation
    {
        /// <summary>
        /// Keyed by entity. The voice pass adds a zero entry the first time an entity carries a
        /// voice request, and the entry stays across updates because the dictionary is an instance
        /// field.
        /// </summary>
        private Dictionary<Entity, float> _counters = new Dictionary<Entity, float>();

        protected override void OnUpdate()
        {
            var manager = Audio.AudioManager.Instance;
            // Returning here runs no query, so every pending request component stays in place and
            // is handled on the first update where the manager exists.
            if (manager == null) return;

            // One buffer serves both entity-destroying passes. Destroying directly inside a Run
            // ForEach would be a structural change during iteration, so destruction waits for the
            // playback at the end of the method.
            var destroyBuffer = new EntityCommandBuffer(Allocator.TempJob);

            Entities
                .WithoutBurst()
                .ForEach((
                    Entity e,
                    in PlayActionAudioTask task) =>
                {
                    Audio.AudioManager.PlayActionSound(task.audioActionAudioType);
                    // Each action request entity is one-shot. Queuing its destruction keeps the
                    // same sound from playing again on the next update.
                    destroyBuffer.DestroyEntity(e);
                })
                .Run();

            // Fetched once, outside the loop, and captured by the ambient lambda, which reads it
            // only in the Height case.
            var settings = World.EntityManager.GetObjectSingleton<CurrentSettingsSingleton>();

            Entities
                .WithoutBurst()
                .ForEach((
                    Entity e,
                    in AmbientParameterChangeAudioTask task) =>
                {
                    // The parameter is stored as a raw value and cast here. A value matching none
                    // of the cases makes no manager call, but its entity is still destroyed below.
                    var ambienceSoundParameter = (EnumsStorage.AmbienceSoundParameters)task.parameter;
                    switch (ambienceSoundParameter)
                    {
                        case EnumsStorage.AmbienceSoundParameters.DayTime:
                            _manager.SetAmbientDayTime(task.value);
                            break;
                        case EnumsStorage.AmbienceSoundParameters.Height:
                            // Normalises the height against the configured maximum and clamps it
                            // to 0..1. With a maximum of 200, a value of 50 gives 0.25, a value of
                            // 300 gives 1.5 and is clamped to 1, and a negative value is clamped
                            // to 0.
                            _manager.SetAmbientHeight(math.clamp(task.value / settings.globalSettings.data.soundSettings.maxCameraAmbientHeight, 0, 1));
                            break;
                        case EnumsStorage.AmbienceSoundParameters.Sea:
                            _manager.SetAmbientSea(task.value);
                            break;
                        case EnumsStorage.AmbienceSoundParameters.Swamp:
                            _manager.SetAmbientSwamp(task.value);
                            break;
                        case EnumsStorage.AmbienceSoundParameters.Tropic:
                            _manager.SetAmbientTropic(task.value);
                            break;
                        case EnumsStorage.AmbienceSoundParameters.Cave:
                            _manager.SetAmbientCave(task.value);
                            break;
                    }


                    destroyBuffer.DestroyEntity(e);
                })
                .Run();

            // Captured by the selection lambda so that only the first qualifying building in this
            // pass gets a sound. Later building requests skip the building branch, fall through to
            // the other branches, and still have their request removed.
            var alreadyPlayed = false;

            Entities
                .WithoutBurst()
                .ForEach((
                    Entity e,
                    in SelectionAudioTask task) =>
                {
                    // FarmField entities are kept out of the building branch even when they carry
                    // BuildingBase.
                    if (!HasComponent<FarmField>(e) && HasComponent<BuildingBase>(e) && !alreadyPlayed)
                    {
                        // Selecting a building forgets the last clicked unit, so the next click on
                        // any unit counts as a fresh selection.
                        _previousClickedUnitEvent = Entity.Null;
                        var targetEvent = "";
                        alreadyPlayed = true;
                        // Each branch appends a suffix to this prefix, some of them with the
                        // building level. A House at level 2 yields house_selection_2. The sawmill
                        // clamps its level to 0..2, so level 5 yields lumbermill_selection_2.
                        var buildingSelectionEvent = "event:/SFX/Buildings/Select_building/";
                        // Branch order matters because only the first matching component sets the
                        // path. An entity that has TownHall together with TownHallAlternative
                        // skips the town hall case and is tested against the later components.
                        if (HasComponent<Barraks>(e))
                        {
                            targetEvent = buildingSelectionEvent + "barrack_selection_" +
                                          GetComponent<BuildingBase>(e).value.Value.level;
                            // The listed ObjectId values replace the level-based barrack path. Any
                            // other id keeps it.
                            if (HasComponent<ObjectId>(e))
                                switch (GetComponent<ObjectId>(e).value)
                                {
                                    case 1722068924: // berber barrack
                                    case 1888641249: // berber barrack2
                                    case 1621870837: // native barrack
                                        targetEvent = buildingSelectionEvent + "native_barrack_selection";
                                        break;
                                    case 2013294239: // shanhar barrack
                                    case 1758500749: // shanhar 2
                                    case 926505642: // shanhar 3
                                        targetEvent = buildingSelectionEvent + "shanhar_house_selection";
                                        break;
                                }
                        }
                        else if (HasComponent<TownHall>(e) && !HasComponent<TownHallAlternative>(e))
                            targetEvent = buildingSelectionEvent + "townhall_selection_" +
                                          GetComponent<BuildingBase>(e).value.Value.level;
                        else if (HasComponent<House>(e))
                            targetEvent = buildingSelectionEvent + "house_selection_" +
                                          GetComponent<BuildingBase>(e).value.Value.level;
                        else if (HasComponent<BuilderHouse>(e))
                            targetEvent = buildingSelectionEvent + "builders_selection";
                        else if (HasComponent<ResearchProducerData>(e))
                            targetEvent = buildingSelectionEvent + "univer_selection";
                        else if (HasComponent<EngineerGuild>(e))
                            targetEvent = buildingSelectionEvent + "engineer_selection_" +
                                          GetComponent<BuildingBase>(e).value.Value.level;
                        else if (HasComponent<Farm>(e))
                            targetEvent = buildingSelectionEvent + "farm_selection";
                        else if (HasComponent<FisherHouse>(e))
                            targetEvent = buildingSelectionEvent + "fisher_selection";
                        else if (HasComponent<Fountain>(e))
                            targetEvent = buildingSelectionEvent + "fountain_selection";
                        else if (HasComponent<HospitalBase>(e))
                            targetEvent = buildingSelectionEvent + "hospital_selection";
                        else if (HasComponent<IronMine>(e))
                            targetEvent = buildingSelectionEvent + "iron_mine_selection";
                        else if (HasComponent<InfiniteIronMine>(e))
                            targetEvent = buildingSelectionEvent + "iron_mine_selection";
                        else if (HasComponent<SawmillHouse>(e))
                            targetEvent = buildingSelectionEvent + "lumbermill_selection_" +
                                          Mathf.Clamp(GetComponent<BuildingBase>(e).value.Value.level, 0, 2);
                        else if (HasComponent<Market>(e))
                            targetEvent = buildingSelectionEvent + "market_selection";
                        else if (HasComponent<StoneMine>(e))
                            targetEvent = buildingSelectionEvent + "stone_mine_selection";
                        else if (HasComponent<InfiniteStoneMine>(e))
                            targetEvent = buildingSelectionEvent + "stone_mine_selection";
                        else if (HasComponent<Tavern>(e))
                            targetEvent = buildingSelectionEvent + "tavern_selection";
                        else if (HasComponent<Woodcutter>(e))
                            targetEvent = buildingSelectionEvent + "wood_cutter_selection";
                        else
                            if (HasComponent<BerryPickerHouse>(e))
                            targetEvent = buildingSelectionEvent + "berrypicker_selection";

                        else if (HasComponent<Workshop>(e))
                            targetEvent = buildingSelectionEvent + "workshop_selection";
                        else if (HasComponent<CorpseStorage>(e))
                            targetEvent = buildingSelectionEvent + "cemetry_selection";
                        else if (HasComponent<GravediggerHouse>(e))
                            targetEvent = buildingSelectionEvent + "undertaker_selection";
                        else if (HasComponent<Obelisk>(e))
                            targetEvent = buildingSelectionEvent + "obelisk_selection_" +
                                          GetComponent<BuildingBase>(e).value.Value.level;
                        else if (HasComponent<Stables>(e))
                            targetEvent = buildingSelectionEvent + "stables_selection";
                        else if (HasComponent<InnerMissionEventObject>(e))
                        {
                            // A mission event object gets the shipyard sound only for this id. Any
                            // other id leaves targetEvent empty, so it falls back to the default
                            // sound below.
                            if (HasComponent<ObjectId>(e) && GetComponent<ObjectId>(e).value == 1023)
                                targetEvent = buildingSelectionEvent + "shipyard_selection";
                        }
                        else if (HasComponent<ObjectId>(e))
                        {
                            // These two checks are independent ifs, but their id sets do not
                            // overlap, so at most one of them sets the path.
                            if (GetComponent<ObjectId>(e).value == 1020 || GetComponent<ObjectId>(e).value == 1021 ||GetComponent<ObjectId>(e).value == 1022)
                                targetEvent = buildingSelectionEvent + "shipyard_inbuild_selection";
                            if (GetComponent<ObjectId>(e).value == 201019463)
                                targetEvent = buildingSelectionEvent + "native_storage_selection";
                        }
                        // Both an unmatched entity and one still under construction use the
                        // generic UI selection sound. A building under construction therefore
                        // never plays the sound for its type.
                        if (string.IsNullOrEmpty(targetEvent) || HasComponent<InConstruction>(e))
                            targetEvent = "event:/SFX/UI/default_selection";
                        _manager.PlayBuildingSelectionAudio(targetEvent);
                    }
                    else if (HasComponent<Unit>(e) && HasComponent<PotentialAudioSource>(e))
                    {
                        // A click on a unit other than the last one always queues a plain Select
                        // and records that unit.
                        if (_previousClickedUnitEvent != e)
                        {
                            _previousClickedUnitEvent = e;
                            ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
                            {
                                type = EnumsStorage.Unit2dVoiceEventType.Select
                            });
                        }
                        else
                        {
                            // Repeat clicks on the same unit walk the counter. From 1, the next
                            // four repeats each queue Select and raise it to 2, 3, 4 and 5. The
                            // fifth repeat sees 5 > 4, queues SelectBonus and resets the counter
                            // to 1. Selecting a building does not reset the counter.
                            if (_unitClicksCount > 4)
                            {
                                _unitClicksCount = 1;
                                ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
                                {
                                    type = EnumsStorage.Unit2dVoiceEventType.SelectBonus
                                });
                            }
                            else
                            {
                                ChangeCommandBuffer.AddComponent(e, new Unit2dVoiceAudioTask()
                                {
                                    type = EnumsStorage.Unit2dVoiceEventType.Select
                                });
                                _unitClicksCount++;
                            }
                        }
                    } else if (HasComponent<Caravan>(e))
                    {
                        // ObjectId is read here without a HasComponent check, so caravans are
                        // expected to carry it.
                        if (GetComponent<ObjectId>(e).value == 385579040)
                            _manager.PlayBuildingSelectionAudio("event:/SFX/Unit_sfx/bug_caravan_selection");
                        else
                            _manager.PlayUnit2dAudio("event:/Voice_over/2D/shanhar", EnumsStorage.Unit2dVoiceEventType.Select);
                    }
                    else if (HasComponent<EnemyCitizen>(e) && HasComponent<InnerMissionEventObjectAdditional>(e))
                    {
                        _manager.PlayBuildingSelectionAudio("event:/SFX/Unit_sfx/giant_deer_selection");
                    }

                    // The request is removed whichever branch ran, including when none matched, so
                    // each selection is handled only once.
                    ChangeCommandBuffer.RemoveComponent<SelectionAudioTask>(e);
                })
                .Run();

            // The table is indexed by the voice type's numeric value, and each slot starts at the
            // listed enum's integer value. The next pass raises a slot to the highest source
            // priority among pending requests of that type, and the pass after it plays only
            // sources that match that slot.
            int[] priorities =
            {
                (int)EnumsStorage.Unit2dVoiceEventType.Death,
                (int)EnumsStorage.Unit2dVoiceEventType.Select,
                (int)EnumsStorage.Unit2dVoiceEventType.SelectBonus,
                (int)EnumsStorage.Unit2dVoiceEventType.Confirm,
                (int)EnumsStorage.Unit2dVoiceEventType.ConfirmBonus,
                (int)EnumsStorage.Unit2dVoiceEventType.SelfDestroy
            };

            Entities
                .WithoutBurst()
                .ForEach((
                    Entity e,
                    in Unit2dVoiceAudioTask task,
                    in PotentialAudioSource source,
                    in UnitBase unitBase) =>
                {
                    var potentialSourcePriority = GetComponent<PotentialAudioSource>(e).priority;

                    // Keeps the maximum per type. If two Death requests have priorities 3 and 7
                    // and their slot starts below both, the slot ends at 7, and only the source
                    // with priority 7 can play Death below.
                    if (priorities[(byte)task.type] < potentialSourcePriority)
                        priorities[(byte)task.type] = potentialSourcePriority;
                })
                .Run();
            // Caps Death voices at one per update.
            var soundCounter = 0;
            Entities
                .WithoutBurst()
                .ForEach((Entity e,
                    in Unit2dVoiceAudioTask task,
                    in PotentialAudioSource source,
                    in UnitBase unitBase) =>
                {
                    if (!_counters.ContainsKey(e))
                        _counters.Add(e, 0);

                    var potentialSourcePriority = GetComponent<PotentialAudioSource>(e).priority;

                    switch (task.type)
                    {
                        // Select does not consult the priority table, so every pending Select
                        // plays and is removed in this pass.
                        case EnumsStorage.Unit2dVoiceEventType.Select :
                            UnityEngine.Debug.Log("unit clicked or something");
                            // The unit name chooses the event. The named vehicle and worker types
                            // map to fixed voices, and all other units take the default case.
                            switch (unitBase.name.ToString())
                            {
                                case "RousingDesertBolt":
                                case "ElQusaiyirBolt":
                                case "Spice Excavator" :
                                    _manager.PlayUnit2dAudio("event:/Voice_over/2D/vehicle", task.type);

                                    ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);

                                    break;
                                case "Wheat Harvester" :
                                    _manager.PlayUnit2dAudio("event:/Voice_over/2D/farmer", task.type);

                                    ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);

                                    break;
                                case "Fisher" :
                                    _manager.PlayUnit2dAudio("event:/Voice_over/2D/shanhar", task.type);

                                    ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);

                                    break;

                                default:
                                    // For other units a coin flip decides the voice. One half uses
                                    // the unit's own lower-cased name as the event suffix, and the
                                    // other half uses a race-based voice: berber for Native and
                                    // shanhar for every other race.
                                    if(UnityEngine.Random.value < 0.5f)
                                        _manager.PlayUnit2dAudio("event:/Voice_over/2D/" + unitBase.name.ToString().ToLower(), task.type);
                                    else
                                        _manager.PlayUnit2dAudio("event:/Voice_over/2D/" + (unitBase.race == Utility.EnumsStorage.OriginalRace.Native ? "berber" : "shanhar"), task.type);
                                    ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);
                                    break;
                            }
                            break;
                        case EnumsStorage.Unit2dVoiceEventType.Death :
                            // Only a source whose priority equals the type's maximum can play, and
                            // only the first such source in iteration order. Any other Death
                            // request keeps its component and is tested again next update, after
                            // the table is rebuilt.
                            if (priorities[(int)task.type] == potentialSourcePriority && soundCounter < 1)
                            {
                                soundCounter++;
                                _manager.PlayUnit2dAudio("event:/Voice_over/2D/" + unitBase.name, task.type);

                                ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);
                            }

                            break;
                        default :
                            // All sources that tie at the maximum priority play. Sources with
                            // lower priority keep their request for a later update.
                            if (priorities[(int)task.type] == potentialSourcePriority)
                            {
                                _manager.PlayUnit2dAudio("event:/Voice_over/2D/" + unitBase.name, task.type);

                                ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);
                            }

                            break;
                    }
                })
                .Run();

            // Playback comes after every pass, so the action and ambient request entities are
            // destroyed only once all queries have finished. Dispose then frees the TempJob
            // allocation.
            destroyBuffer.Playback(EntityManager);
            destroyBuffer.Dispose();
        }
    }
}
