/*
 * Drains pending voice and skill sound tasks once per update and turns each into an event path for
 * `_manager`. It does this in three passes. The 2D pass plays a unit voice line or a skill sound.
 * The unit 3D pass plays a death voice at the unit's position. The caravan pass plays a death
 * voice for caravan entities. Every pass removes the task component through `ChangeCommandBuffer`,
 * so a task is consumed whether or not it produces sound. The two unit passes share
 * `soundCounter`, which is reset between them, while the caravan pass has no cap. All passes run
 * on the main thread so they can write captured locals and call the manager.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Components;
using Utility.LocalizationSystemNamespace;
using Core.Sound;
using Components.RawComponents;
using Newtonsoft.Json.Linq;
using Components.Extensions;
using Utility.EnumsStorage;

namespace Systems
{
    public partial class AudioBridge : SystemBaseSimulation
    {
        /// <summary>
        /// Runs the 2D pass, then the unit 3D pass, then the caravan pass. Each `Run()` executes
        /// immediately on the main thread, so the passes see the locals in that order. Removals
        /// queued on `ChangeCommandBuffer` are not applied inside this method, so all task
        /// components still exist while these queries run.
        /// </summary>
        protected override void OnUpdate()
        {
            #region -------------- 2d Audio --------------

            // Counts every visited task, including ones that end up silent. The increment comes
            // before the cap check, so only the first MAX_SAME_SOUND_COUNT minus one tasks can
            // play. For example, with a cap of 3, tasks 1 and 2 continue and task 3 returns
            // because 3 >= 3.
            int soundCounter = 0;
            int[] priorities = { 3, 1, 2, 6, 0 };
            // The query is stored in `_task2dAudioQuery`. Unlike both 3D passes, this pass has no
            // change filter, so every entity with the task is visited each update.
            Entities
                .WithStoreEntityQueryInField(ref _task2dAudioQuery)
                .ForEach((Entity e, in Unit2dVoiceAudioTask task, in PotentialAudioSource source, in UnitBase unitBase) =>
                {
                    // Removal is queued before the cap and priority checks, so tasks that are
                    // capped, lose the priority match or map to no sound are dropped, not retried
                    // next update.
                    ChangeCommandBuffer.RemoveComponent<Unit2dVoiceAudioTask>(e);

                    soundCounter++;

                    // Once the cap is reached, the remaining tasks are still removed and counted
                    // at the lines above but play nothing.
                    if (soundCounter >= MAX_SAME_SOUND_COUNT)
                        return;

                    string state = "";
                    UnitType unitType = unitBase.value.Value.type;

                    // Relies on enum ordering: values at or below `TaskAttack` are voice events
                    // gated by priority, and larger values are treated as skill sounds.
                    if (task.type <= Unit2dVoiceEventType.TaskAttack)
                    {
                        // A voice task plays only when its source's priority equals the slot for
                        // its event type. For example, a task whose type has int value 1 reads
                        // slot 1, which starts at 1. A source with priority 1 matches, and the
                        // slot then becomes -1, so later tasks of that type in this update match
                        // only a source with priority -1.
                        if (priorities[ (int)task.type ] == source.priority)
                        {
                            // Shared prefix for all 2D voice events. The switch appends a per-unit
                            // suffix, and some units share one: Catapult and PeasantCatapult both
                            // map to "catapult", and several Royal soldier types map to
                            // "royal_soldier".
                            string trackStart = "event:/Voice_over/2D/";

                            // The default arm returns the current value of `state`, which is still
                            // empty here, so an unmapped unit type yields no sound.
                            state = unitType switch
                            {
                                UnitType.Archer => trackStart + "archer",
                                UnitType.Ballista => trackStart + "ballista",
                                UnitType.Catapult => trackStart + "catapult",
                                UnitType.Hammerman => trackStart + "hammerman",
                                UnitType.Crossbowman => trackStart + "crossbower",
                                UnitType.Doctor => trackStart + "healer",
                                UnitType.Horseman => trackStart + "horseman",
                                UnitType.Spearman => trackStart + "spearman",
                                UnitType.Swordsman => trackStart + "swordman",
                                UnitType.Trebuchet => trackStart + "trebuchet",
                                UnitType.BannerPeasant => trackStart + "banner_bomj",
                                UnitType.ShieldPeasant => trackStart + "club_bomj",
                                UnitType.BigPeasant => trackStart + "big_bomj",
                                UnitType.ForkPeasant => trackStart + "fork_bomj",
                                UnitType.ScythePeasant => trackStart + "scythe_bomj",
                                UnitType.PeasantCatapult => trackStart + "catapult",
                                UnitType.Scott => trackStart + "scott_bloody",
                                UnitType.DarkKnight => trackStart + "shadow_knight",
                                UnitType.MountedArcher => trackStart + "mounted_archer",
                                UnitType.Cavalier => trackStart + "cavalier",
                                UnitType.Knight => trackStart + "knight",
                                UnitType.AxeWarrior => trackStart + "axe_warrior",
                                UnitType.Brander => trackStart + "brander",
                                UnitType.Cadaver => trackStart + "zombie_3",

                                UnitType.CadaverHorse => trackStart + "cadaver_horse",
                                UnitType.UndeadCatapult => trackStart + "undead_catapult",
                                UnitType.UndeadArmored => trackStart + "armored_cadaver",
                                UnitType.UndeadGhost => trackStart + "ghost",
                                UnitType.UndeadKamikaze => trackStart + "undead_kamikaze",
                                UnitType.UndeadRabid => trackStart + "rabid",
                                UnitType.UndeadZerg => trackStart + "zerg",
                                UnitType.UndeadChest => trackStart + "undead_chest",



                                UnitType.LichNecro => trackStart + "lich_necromancer",
                                UnitType.LichSummon => trackStart + "lich_summoner",
                                UnitType.DemonBoss => trackStart + "demon_boss",

                                UnitType.NativesHealer => trackStart + "natives_monk",
                                UnitType.NativesArcher => trackStart + "natives_archer",
                                UnitType.NativesBomber => trackStart + "natives_bomber",
                                UnitType.NativesChest => trackStart + "natives_chest",
                                UnitType.NativesCrusher => trackStart + "natives_crusher",
                                UnitType.NativesKnight => trackStart + "natives_knight",
                                UnitType.NativesRogue => trackStart + "natives_rogue",
                                UnitType.NativesScorpion => trackStart + "natives_scorpion",
                                UnitType.NativesPlayerHealer => trackStart + "natives_monk",

                                UnitType.SummonedRange => trackStart + "summon_range",
                                UnitType.SummonedMelee => trackStart + "summon_melee",

                                UnitType.RoyalSwordsman => trackStart + "royal_soldier",
                                UnitType.RoyalSpearHorseman => trackStart + "royal_horseman",
                                UnitType.RoyalSwordHorseman => trackStart + "royal_horseman",
                                UnitType.RoyalBigSwordsMan => trackStart + "royal_tough_guy",
                                UnitType.RoyalCatapult => trackStart + "royal_catapult",
                                UnitType.RoyalRam => trackStart + "royal_ram",
                                UnitType.RoyalBanner => trackStart + "royal_ban",
                                UnitType.RoyalSpearman => trackStart + "royal_soldier",
                                UnitType.RoyalBallista => trackStart + "royal_ballista",
                                UnitType.RoyalTrebuchet => trackStart + "royal_treb_heavy",
                                UnitType.RoyalTrebuchetLight => trackStart + "royal_treb_light",
                                UnitType.RoyalDestructionMachine => trackStart + "royal_destruction_machine",
                                UnitType.RoyalCrossbowman => trackStart + "royal_crossbower",
                                UnitType.RoyalShortswordsman => trackStart + "royal_soldier",
                                UnitType.RoyalArcher => trackStart + "royal_archer",
                                UnitType.RoyalHulk => trackStart + "royal_hulk",


                                UnitType.WaterCreature => trackStart + "water_creature",
                                UnitType.WaterCreatureStrong => trackStart + "water_creature_strong",
                                UnitType.WaterCreatureSmall => trackStart + "water_creature_small",
                                UnitType.WaterCreatureRegular => trackStart + "water_creature_regular",

                                UnitType.Giant => trackStart + "giant",
                                UnitType.GiantBig => trackStart + "giant_big",
                                UnitType.HarpyAcid => trackStart + "harpy_acid",
                                UnitType.HarpyBig => trackStart + "harpy_big",
                                UnitType.HarpyBoss => trackStart + "harpy_boss",
                                UnitType.HarpyRegular => trackStart + "harpy_regular",
                                UnitType.HarpyTiny => trackStart + "harpy_tiny",
                                UnitType.HarpyFast => trackStart + "harpy_fast",
                                UnitType.Lord => trackStart + "lord",
                                UnitType.Shanhar => trackStart + "shanhar",
                                UnitType.ShanharOnGiant => trackStart + "shanhar_on_giant",
                                UnitType.Snut => trackStart + "snut",
                                UnitType.Dragon => trackStart + "dragon",
                                UnitType.King => trackStart + "king",

                                UnitType.Pinata => trackStart + "pinata",

                                UnitType.Wolf => trackStart + "wolf",
                                UnitType.WolfAgile => trackStart + "wolf_agile",
                                UnitType.WolfWeak => trackStart + "wolf_weak",
                                UnitType.WolfMagic => trackStart + "wolf_magic",
                                UnitType.GiantFather => trackStart + "giant_father",
                                UnitType.Rabbit => trackStart + "rabbit",

                                UnitType.PlayerUndeadKamikaze => trackStart + "undead_kamikaze",

                                _ => state,
                            };

                            // The slot is consumed even when the switch produced an empty string.
                            // An unmapped unit type therefore still blocks later tasks of the same
                            // event type for the rest of this update.
                            priorities[(int)task.type] = -1;
                        }
                    }
                    else
                    {
                        // Skill sounds ignore the priority slots and the unit type, and use a
                        // separate SFX path. The checks are independent ifs on one value, so at
                        // most one assigns. A skill type not listed here leaves `state` empty and
                        // plays nothing.
                        if (task.type == Unit2dVoiceEventType.SkillBerserk)
                            state = "event:/SFX/Unit_sfx/Skills/skill_berserk";

                        if (task.type == Unit2dVoiceEventType.SkillBrander)
                            state = "event:/SFX/Unit_sfx/Skills/skill_brander";

                        if (task.type == Unit2dVoiceEventType.SkillRage)
                            state = "event:/SFX/Unit_sfx/Skills/skill_rage";

                        if (task.type == Unit2dVoiceEventType.SkillLastStand)
                            state = "event:/SFX/Unit_sfx/Skills/skill_last_stand";

                        if (task.type == Unit2dVoiceEventType.SkillSpeeds)
                            state = "event:/SFX/Unit_sfx/Skills/sound_speed_up";

                        if (task.type == Unit2dVoiceEventType.SkillHorseDose)
                            state = "event:/SFX/Unit_sfx/Skills/skill_horse_dose";

                        if (task.type == Unit2dVoiceEventType.SkillExplosiveArrow)
                            state = "event:/SFX/Unit_sfx/Skills/skill_explosive_arrow";

                        if (task.type == Unit2dVoiceEventType.SkillMassHeal)
                            state = "event:/SFX/Unit_sfx/Skills/skill_mass_heal";

                    }


                    // This is the only place the 2D pass plays anything. `task.type` is passed
                    // along so the manager receives the event kind with the path.
                    if (!string.IsNullOrEmpty(state))
                        _manager.PlayUnit2dAudio(state, task.type);




                }).WithoutBurst().Run();

            // The job runs on the main thread because it writes captured locals (soundCounter,
            // priorities) and calls the manager. It must finish before soundCounter is reset for
            // the 3D pass and before the next query runs.
            CompleteDependency();

            #endregion

            #region -------------- 3d Audio --------------

            // Reset so the 3D pass gets its own budget under MAX_SAME_SOUND_COUNT, independent of
            // how many 2D tasks were seen. The `priorities` slots are not used below.
            soundCounter = 0;
            // The query is stored in `_task3dAudioQuery`. The change filter at the end of the
            // chain skips chunks whose `Unit3dVoiceAudioTask` has not been written since this
            // system last ran. Because the filter works per chunk, all matching entities in a
            // changed chunk are visited, not only the changed ones.
            Entities
                .WithStoreEntityQueryInField(ref _task3dAudioQuery)
                .ForEach((Entity e, in Unit3dVoiceAudioTask task, in UnitBase unitBase, in Translation translation) =>
                {
                    // Queued before the cap check, as in the 2D pass, so capped tasks are
                    // discarded rather than deferred.
                    ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);

                    soundCounter++;

                    // Same rule as the 2D pass: the first MAX_SAME_SOUND_COUNT minus one tasks of
                    // this pass can play.
                    if (soundCounter >= MAX_SAME_SOUND_COUNT)
                        return;

                    string state = "";
                    // The sound depends only on the unit type. `task.type` does not affect the
                    // chosen event and is only forwarded to the manager.
                    var unitType = unitBase.value.Value.type;
                    #region Death
                    // Produces a bare suffix, and the "event:/Voice_over/3D/" prefix is added
                    // afterwards. Several types share a suffix, for example Doctor and
                    // NativesPlayerHealer map to different names but NativesHealer and
                    // NativesPlayerHealer both give "natives_monk_die". The default arm keeps the
                    // empty string.
                    state = unitType switch
                    {
                        UnitType.Archer => "archer_die",
                        UnitType.Ballista => "ballista_die",
                        UnitType.Catapult => "catapult_die",
                        UnitType.Hammerman => "hammerman_die",
                        UnitType.Crossbowman => "crossbower_die",
                        UnitType.Doctor => "healer_die",
                        UnitType.NativesPlayerHealer => "natives_monk_die",
                        UnitType.Horseman => "horseman_die",
                        UnitType.Spearman => "spearman_die",
                        UnitType.Swordsman => "swordman_die",
                        UnitType.Trebuchet => "trebuchet_die",
                        UnitType.BannerPeasant => "Ban_bomj_die",
                        UnitType.ShieldPeasant => "club_bomj_die",
                        UnitType.BigPeasant => "big_bomj_die",
                        UnitType.ForkPeasant => "fork_bomj_die",
                        UnitType.ScythePeasant => "scythe_bomj_die",
                        UnitType.PeasantCatapult => "catapult_die",
                        UnitType.Cadaver => "zombie_1_die",
                        UnitType.DarkKnight => "shadow_knight_die",
                        UnitType.Scott => "scott_bloody_die",

                        UnitType.AxeWarrior => "axe_warrior_die",
                        UnitType.Knight => "knight_die",
                        UnitType.Cavalier => "cavalier_die",
                        UnitType.Brander => "brander_die",
                        UnitType.MountedArcher => "mounted_archer_die",
                        UnitType.CadaverHorse => "cadaver_horse_die",

                        UnitType.UndeadCatapult => "undead_catapult_die",
                        UnitType.UndeadArmored => "armored_cadaver_die",
                        UnitType.UndeadGhost => "ghost_die",
                        UnitType.UndeadKamikaze => "undead_kamikaze_die",
                        UnitType.UndeadRabid => "rabid_die",
                        UnitType.UndeadZerg => "zerg_die",
                        UnitType.UndeadChest => "undead_chest_die",

                        UnitType.LichNecro => "lich_necromancer_die",
                        UnitType.LichSummon => "lich_summoner_die",
                        UnitType.DemonBoss => "demon_boss_die",

                        UnitType.NativesHealer => "natives_monk_die",
                        UnitType.NativesArcher => "natives_archer_die",
                        UnitType.NativesBomber => "natives_bomber_die",
                        UnitType.NativesChest => "natives_chest_die",
                        UnitType.NativesCrusher => "natives_crusher_die",
                        UnitType.NativesKnight => "natives_knight_die",
                        UnitType.NativesRogue => "natives_rogue_die",
                        UnitType.NativesScorpion => "natives_scorpion_die",

                        UnitType.SummonedRange => "summon_range_die",
                        UnitType.SummonedMelee => "summon_melee_die",
                        UnitType.RoyalSwordsman => "royal_soldier_die",
                        UnitType.RoyalSpearHorseman => "royal_horseman_die",
                        UnitType.RoyalSwordHorseman => "royal_horseman_die",
                        UnitType.RoyalBigSwordsMan => "royal_tough_guy_die",
                        UnitType.RoyalCatapult => "royal_catapult_die",
                        UnitType.RoyalRam => "royal_ram_die",
                        UnitType.RoyalBanner => "royal_ban_die",
                        UnitType.RoyalSpearman => "royal_soldier_die",
                        UnitType.RoyalBallista => "royal_ballista_die",
                        UnitType.RoyalTrebuchet => "royal_treb_heavy_die",
                        UnitType.RoyalTrebuchetLight => "royal_treb_light_die",
                        UnitType.RoyalDestructionMachine => "royal_destruction_machine_die",
                        UnitType.RoyalCrossbowman => "royal_crossbower_die",
                        UnitType.RoyalShortswordsman => "royal_soldier_die",
                        UnitType.RoyalArcher => "royal_archer_die",
                        UnitType.RoyalHulk => "royal_hulk_die",

                        UnitType.WaterCreature => "water_creature_die",
                        UnitType.WaterCreatureRegular => "water_creature_regular_die",
                        UnitType.WaterCreatureSmall => "water_creature_small_die",
                        UnitType.WaterCreatureStrong => "water_creature_strong_die",

                        UnitType.Giant => "giant_die",
                        UnitType.GiantBig => "giant_big_die",
                        UnitType.HarpyAcid => "harpy_acid_die",
                        UnitType.HarpyBig => "harpy_big_die",
                        UnitType.HarpyBoss => "harpy_boss_die",
                        UnitType.HarpyRegular => "harpy_regular_die",
                        UnitType.HarpyTiny => "harpy_tiny_die",
                        UnitType.HarpyFast => "harpy_fast_die",
                        UnitType.Lord => "lord_die",
                        UnitType.Shanhar => "shanhar_die",
                        UnitType.ShanharOnGiant => "shanhar_on_giant_die",
                        UnitType.Snut => "snut_die",
                        UnitType.Dragon => "dragon_die",
                        UnitType.King => "king_die",
                        UnitType.Pinata => "pinata_die",

                        UnitType.Wolf => "wolf_die",
                        UnitType.WolfAgile => "wolf_agile_die",
                        UnitType.WolfWeak => "wolf_weak_die",
                        UnitType.WolfMagic => "wolf_magic_die",
                        UnitType.GiantFather => "giant_father_die",
                        UnitType.Rabbit => "rabbit_die",

                        UnitType.PlayerUndeadKamikaze => "undead_kamikaze_die",




                        _ => state,
                    };

                    if (!string.IsNullOrEmpty(state))
                        state = $"event:/Voice_over/3D/{state}";
                    #endregion




                    // The position comes from the entity's `Translation` at the time of this
                    // update, so the manager receives where the unit stood when the task was read.
                    if (!string.IsNullOrEmpty(state))
                        _manager.PlayUnit3dAudio(state, task.type, translation.Value);

                })
                .WithChangeFilter<Unit3dVoiceAudioTask>()
                .WithoutBurst()
                .Run();


            // Finishes the unit 3D pass before the caravan pass starts its own query over the same
            // task component.
            CompleteDependency();


            // The caravan pass selects entities by `Caravan` and `ObjectId` instead of `UnitBase`.
            // It has no `soundCounter` cap and no empty-string check, so every visited task plays
            // exactly one event. It uses the same change filter, so only chunks with a written
            // task component are visited.
            Entities
               .ForEach((Entity e, in Unit3dVoiceAudioTask task, in Caravan caravan, in Translation translation, in ObjectId id) =>
               {
                   // Queued removal, as in the other passes. It is applied once the command buffer
                   // plays back.
                   ChangeCommandBuffer.RemoveComponent<Unit3dVoiceAudioTask>(e);

                   // Only the one listed `ObjectId` value selects the bug caravan event. Every
                   // other caravan, including ones with an unexpected id, falls back to the
                   // shanhar death event.
                   string state = id.value == 385579040 ? "event:/Voice_over/3D/bug_caravan_die" : "event:/Voice_over/3D/shanhar_die";

                   _manager.PlayUnit3dAudio(state, task.type, translation.Value);
               })
               .WithChangeFilter<Unit3dVoiceAudioTask>()
               .WithoutBurst()
               .Run();


            // Finishes the caravan pass so nothing from this update is still pending when
            // `OnUpdate` returns.
            CompleteDependency();

            #endregion
        }
    }
}
