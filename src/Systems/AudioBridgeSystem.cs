/*
 * Turns ECS component data into audio event calls on each update, running in the initialization
 * group. Airships, caravans, death-ray traces and working builders or woodcutters get looping 3D
 * emitters through _manager. Each is then tagged through ChangeCommandBuffer with
 * PlayingAudioSource, and vehicles and rays also with MovingAudioSource. Task components carry
 * requests from other code: parameter changes, one-shot events and unit action sounds. Each
 * request is used up by removing its task or, for position-only one-shots, by destroying the
 * entity through the destroy command buffer. Tag and task changes are only recorded in buffers, so
 * later queries in the same update still see the old components, and horse sounds and unit action
 * sounds are throttled by a shared timer and a per-update counter.
 */
using Components;
using Components.BuildingComponents;
using Components.RawComponents;
using Components.RawComponents.House;
using Components.SingletonComponents;
using System;
using UI.UIElements.Infobox;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Audio;
using DG.Tweening;
using FMODUnity;
using Foliage;
using Scripting.Objects.Foliage;
using Systems.Internal.Jobs;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Serialization;
using UnityEngine.UI;
using static Unity.Mathematics.math;
using float3 = Unity.Mathematics.float3;
using quaternion = Unity.Mathematics.quaternion;
using Color = UnityEngine.Color;
using Random = Unity.Mathematics.Random;
using Unity.Rendering;
using Utility.EnumsStorage;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class AudioBridge : SystemBaseSimulation
    {
        private float _magicSoundTimer = 0f;
        private float _magicSoundCooldown = 0.07f;

        private float _sundialSoundTimer = 0f;
        private float _sundialSoundCooldown = 0.1f;
        private float _spawnSoundCooldown = 0.04f;
        private float _spawnSoundTimer = 0f;

        /// <summary>
        /// Seconds since the last horse or siege-engine movement sound. It grows on every update
        /// and resets only when such a sound plays, so after a stretch with no mounted units the
        /// next one sounds at once.
        /// </summary>
        private float _horseSoundTimer = 0f;
        private const float _horseSoundCooldown = 0.05f;
        private float _horseSoundCounter = 0f;

        private const float INIT_SOUND_DELAY = 0.2f;

        private float _sameSoundTime = 0f;
        /// <summary>
        /// Per-update cap on UnitActionAudioTask handling. The counter is raised before the check,
        /// so counts 1 to 3 pass and the fourth request onward is skipped: at most three sounds per
        /// update.
        /// </summary>
        private const int MAX_SAME_SOUND_COUNT = 4;
        private const float MAX_SAME_SOUND_UPDATE_TIME = 0.03f;
        
        

        /// <summary>
        /// Runs a fixed sequence of main-thread queries. The order matters because each query sees
        /// components as they were before this update's command buffers play back.
        /// </summary>
        protected override void OnUpdate()
        {
            // Unlike the death-ray query below, this one has no WithNone<PlayingAudioSource>
            // filter, so Set3dEventEmitter is called for every airship on every update and the tag
            // adds repeat as well.
            Entities.ForEach((Entity e, in Airship airship, in Translation translation) =>
            {
                _manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/airship", true);
                ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
                ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
            }).WithoutBurst().Run();

            // The WithNone filter limits setup to one pass per ray while PlayingAudioSource stays
            // on it: the tag added here takes effect when the buffer plays back, so the next
            // update excludes the entity. Ray_State starts at the Trace value.
            Entities.WithNone<PlayingAudioSource>().ForEach((Entity e, in DeathRayTrace deathRay, in Translation translation) =>
            {
                _manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Magic/death_ray_spell", true);
                _manager.Set3dEventEmitterParameter(e, "Ray_State", (float)DeathRayState.Trace);
                ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
                ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
            }).WithoutBurst().Run();
            
            // Runs after emitter setup, so a ray created and given a state change in the same
            // update already has its emitter when the parameter is set. Removing the task makes
            // each request apply once.
            Entities.ForEach((Entity e, in SetDeathRayAudioEventTask task) =>
            {
                _manager.Set3dEventEmitterParameter(e, "Ray_State", task.parameter);
                ChangeCommandBuffer.RemoveComponent<SetDeathRayAudioEventTask>(e);
            }).WithoutBurst().Run();
            
            // Besides setting the Airship_stop parameter on the looping emitter, a Stop value also
            // fires a separate stop one-shot at the airship's position with parameter 0.
            Entities.ForEach((Entity e, in SetAirShipAudioEventTask task, in Translation trans) =>
            {
                _manager.Set3dEventEmitterParameter(e, "Airship_stop", task.parameter);
                if (task.parameter == (float)AirshipState.Stop)
                {
                    AudioManager.Play3dOneShotEvent(MapOneShotEventType.AIRSHIP_STOP, trans.Value, 0f);
                }
                ChangeCommandBuffer.RemoveComponent<SetAirShipAudioEventTask>(e);
            }).WithoutBurst().Run();

            // Caravans, like airships, are not filtered by PlayingAudioSource, so their looping
            // emitter is set again on each update.
            Entities.ForEach((Entity e,in Caravan caravan, in Translation translation) =>
            {
                _manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/caravan_moving", true);
                ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
                ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
            }).WithoutBurst().Run();

            // Reset on each update so the limit of one movement sound applies per update, not
            // across updates.
            bool oneEventFlag = false;
            _horseSoundTimer += Time.DeltaTime;

            // At most one movement sound plays each frame; oneEventFlag is captured by the closure
            // and set once a sound plays, so the rest of the units skip the timer and the switch.
            Entities.ForEach((Entity e, in UnitBase unitBase, in Translation translation) =>
            {
                if(oneEventFlag) return;

                // The timer advances once per frame, before the query. With a 0.05 cooldown at
                // 60 fps (about 0.0167 per frame), a movement sound plays roughly every third frame.
                if( _horseSoundTimer < _horseSoundCooldown)
                    return;
                
                string horseEventPath = "";
                switch (unitBase.value.Value.type)
                {
                    case UnitType.Horseman:
                    case UnitType.Scott:
                    case UnitType.RoyalSpearHorseman:
                    case UnitType.RoyalSwordHorseman:
                    case UnitType.MountedArcher:
                    case UnitType.Cavalier:
                    case UnitType.CadaverHorse:
                        horseEventPath = "event:/SFX/Unit_sfx/horse_moving";
                        break;
                    case UnitType.Trebuchet:
                    case UnitType.Brander:
                        horseEventPath = "event:/SFX/Unit_sfx/tech_moving";
                        break;
                    default:
                        // Unit types without a movement sound leave the lambda here, so the next
                        // unit is tried.
                        return;
                }
                
                oneEventFlag = true;
                // Resetting only here means units rejected by the switch do not use up the
                // cooldown.
                _horseSoundTimer = 0.0f;
                AudioManager.Play3dOneShotEvent(translation.Value, horseEventPath, null, 0f);
            }).WithoutBurst().Run();

            // Settings are read into locals once and captured by the unit action query, where
            // cameraGroundPosition is the reference point for the distance cut-off.
            var settings = this.settings;
            var cameraGroundPosition = settings.globalSettings.data.soundSettings.cameraGroundPosition;

            // Plays the one-shot at the entity's current position and keeps the entity, removing
            // only the task.
            Entities.ForEach((Entity e, in OneShotEventTask task, in Translation translation) =>
            {
                AudioManager.Play3dOneShotEvent(task.type, translation.Value, task.parameter);
                ChangeCommandBuffer.RemoveComponent<OneShotEventTask>(e);
            }).WithoutBurst().Run();

            // Entities queued in this buffer are destroyed when the DestroyCommandBufferSystem
            // plays it back, not during the query.
            var destroyBuffer = World.GetOrCreateSystem<ComponentSystemGroups.DestroyCommandBufferSystem>().CreateCommandBuffer();

            try
            {
                // This query excludes entities with a Translation, which were handled just above
                // and still have their task here, because the removal is only recorded in
                // ChangeCommandBuffer.
                Entities.WithNone<Translation>().ForEach((Entity e, in OneShotEventTask task) =>
                {
                    AudioManager.Play3dOneShotEvent(task.type, task.translation, task.parameter);
                    // These entities only carry the one-shot, so they are destroyed once the
                    // event, positioned from task.translation, has played.
                    destroyBuffer.DestroyEntity(e);
                }).WithoutBurst().Run();
            }
            catch (Exception e)
            {
                // The exception is logged and then rethrown, so the update still fails after the
                // log entry.
                Debug.LogError(e);
                throw;
            }

            // Shared by all matches of the next query and not reset inside it, so the cap counts
            // requests across all unit types together.
            var soundCounter = 0;
            
            Entities.ForEach((Entity e, in PotentialAudioSource source, in UnitActionAudioTask task, in Translation translation) =>
            {
                // The task is removed before any early return, so requests past the cap or out of
                // range are dropped rather than kept for a later update.
                ChangeCommandBuffer.RemoveComponent<UnitActionAudioTask>(e);

                soundCounter++;
                if (soundCounter >= MAX_SAME_SOUND_COUNT)
                {
                    return;
                }
                // Entities outside the radius still used a slot in the counter above. distancesq
                // is compared with soundSearchRadius as stored, so the setting works as a squared
                // limit: a value of 400 admits units up to 20 away.
                if(math.distancesq(translation.Value, cameraGroundPosition) > settings.globalSettings.data.soundSettings.soundSearchRadius)
                {
                    return;
                }

                // The checks run in order Builder, Woodcutter, UnitBase, and each matched branch
                // returns, so an entity with several of these components only gets the first
                // matching sound.
                if (HasComponent<Builder>(e))
                {
                    _manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/citizen_build", true);
                    // Builders and woodcutters get a looping emitter tagged PlayingAudioSource but
                    // not MovingAudioSource, unlike the vehicles above.
                    ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);

                    return;
                }
                
                if (HasComponent<Woodcutter>(e))
                {
                    _manager.Set3dEventEmitter(translation.Value, e, "event:/SFX/Unit_sfx/citizen_treecutter", true);
                    // Requires the entity to also have a Citizen component; isMan selects the Man
                    // or Woman value for the Citizen_type parameter.
                    _manager.Set3dEventEmitterParameter(e, "Citizen_type", GetComponent<Citizen>(e).isMan ? (float)CitizenSex.Man : (float)CitizenSex.Woman);
                    ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);

                    return;
                }
                
                if (HasComponent<UnitBase>(e))
                {
                    var component = GetComponent<UnitBase>(e);
                    var unitType = component.value.Value.type;

                    string eventPath = "";
                    string folder = "event:/SFX/Unit_sfx/Attack/";

                    // Maps each unit type to a one-shot attack event under the attack folder.
                    // Several types share an event, for example DarkKnight and Lord both use
                    // swordman_attack, and any type not listed yields an empty path.
                    eventPath = unitType switch
                    {
                        UnitType.Archer           => folder + "archer_attack"       ,
                        UnitType.Ballista         => folder + "ballista_attack"     ,
                        UnitType.Catapult         => folder + "catapult_attack"     ,
                        UnitType.Hammerman        => folder + "hammerman_attack"    ,
                        UnitType.Crossbowman      => folder + "crossbower_attack"   ,
                        UnitType.Doctor           
                        or UnitType.NativesPlayerHealer => folder + "healer_attack",
                        UnitType.Horseman         => folder + "horseman_attack"     ,
                        UnitType.Spearman         => folder + "spearman_attack"     ,
                        UnitType.Swordsman        => folder + "swordman_attack"     ,
                        UnitType.Trebuchet        => folder + "trebuchet_attack"    ,
                        UnitType.BannerPeasant    => folder + "ban_bomj_attack"     ,
                        UnitType.ShieldPeasant    => folder + "club_bomj_attack"    ,
                        UnitType.BigPeasant       => folder + "big_bomj_attack"     ,
                        UnitType.ForkPeasant      => folder + "fork_bomj_attack"    ,
                        UnitType.ScythePeasant    => folder + "scythe_bomj_attack"  ,
                        UnitType.Cadaver          => folder + "zombie_attack"       ,
                        UnitType.DarkKnight       => folder + "swordman_attack"     ,
                        UnitType.Scott            => folder + "horseman_attack"     ,
                        UnitType.AxeWarrior       => folder + "axe_warrior_attack"  ,
                        UnitType.Knight           => folder + "knight_attack"       ,
                        UnitType.Cavalier         => folder + "cavalier_attack"     ,
                        UnitType.MountedArcher    => folder + "mounted_archer_attack",
                        UnitType.PeasantCatapult  => folder + "bomj_catapult_attack",
                        UnitType.CadaverHorse     => folder + "cadaver_horse_attack",
                        UnitType.UndeadCatapult   => folder + "undead_catapult_attack",
                        UnitType.UndeadArmored    => folder + "armored_cadaver_attack",
                        UnitType.UndeadGhost      => folder + "ghost_attack",
                        UnitType.UndeadRabid      => folder + "rabid_attack",
                        UnitType.UndeadZerg       => folder + "zerg_attack",
                        UnitType.UndeadChest      => folder + "undead_chest_attack",
                        UnitType.LichNecro        => folder + "lich_necromancer_attack",
                        UnitType.LichSummon      => folder + "lich_summoner_attack",
                        UnitType.DemonBoss       => folder + "demon_boss_attack",
                        
                        UnitType.NativesHealer    => folder + "natives_monk_attack",
                        UnitType.NativesArcher    => folder + "natives_archer_attack",
                        UnitType.NativesCrusher   => folder + "natives_crusher_attack",
                        UnitType.NativesKnight    => folder + "natives_knight_attack",
                        UnitType.NativesRogue     => folder + "natives_rogue_attack",
                        UnitType.NativesScorpion  => folder + "natives_scorpion_attack",
                        UnitType.NativesBomber    => folder + "natives_bomber_attack",
                        
                        UnitType.SummonedRange    => folder + "summon_range_attack",
                        UnitType.SummonedMelee    => folder + "summon_melee_attack",

                        UnitType.RoyalSwordsman         => folder + "royal_swordsman_attack",
                        UnitType.RoyalSpearHorseman   => folder + "royal_horseman_spear_attack",
                        UnitType.RoyalSwordHorseman   => folder + "royal_horseman_sword_attack",
                        UnitType.RoyalBigSwordsMan    => folder + "royal_tough_guy_attack",
                        UnitType.RoyalCatapult        => folder + "royal_catapult_attack",
                        UnitType.RoyalRam             => folder + "royal_ram_attack",
                        UnitType.RoyalBanner          => folder + "royal_ban_attack",
                        UnitType.RoyalSpearman        => folder + "royal_spearman_attack",
                        UnitType.RoyalBallista        => folder + "royal_ballista_attack", 
                        UnitType.RoyalTrebuchet       => folder + "royal_treb_heavy_attack",
                        UnitType.RoyalTrebuchetLight  => folder + "royal_treb_light_attack",
                        UnitType.RoyalDestructionMachine => folder + "royal_destruction_machine_attack",
                        UnitType.RoyalCrossbowman     => folder + "royal_crossbower_attack",
                        UnitType.RoyalShortswordsman  => folder + "royal_shortsword_attack",
                        UnitType.RoyalArcher          => folder + "royal_archer_attack",
                        UnitType.RoyalHulk            => folder + "royal_hulk_attack",
                        
                        UnitType.WaterCreature        => folder + "water_creature_attack",
                        UnitType.WaterCreatureRegular => folder + "water_creature_regular_attack",
                        UnitType.WaterCreatureSmall   => folder + "water_creature_small_attack",
                        UnitType.WaterCreatureStrong  => folder + "water_creature_strong_attack",

                        UnitType.Giant                => folder + "giant_attack",
                        UnitType.GiantBig             => folder + "giant_big_attack",
                        
                        UnitType.HarpyAcid            => folder + "harpy_acid_attack",
                        UnitType.HarpyBig             => folder + "harpy_big_attack",
                        UnitType.HarpyBoss            => folder + "harpy_boss_attack",
                        UnitType.HarpyRegular         => folder + "harpy_regular_attack",
                        UnitType.HarpyTiny            => folder + "harpy_tiny_attack",
                        UnitType.HarpyFast            => folder + "harpy_fast_attack",
                        
                        UnitType.Lord                 => folder + "swordman_attack",
                        UnitType.Shanhar              => folder + "swordman_attack",
                        UnitType.ShanharOnGiant       => folder + "giant_big_attack",
                        UnitType.Snut                 => folder + "archer_attack",
                        UnitType.King                 => folder + "knight_attack",
                        UnitType.Dragon               => folder + "dragon_attack",
                        UnitType.Pinata               => folder + "pinata_attack",
                        UnitType.Wolf                 => folder + "wolf_attack",
                        UnitType.WolfAgile            => folder + "wolf_agile_attack",
                        UnitType.WolfWeak             => folder + "wolf_weak_attack",
                        UnitType.WolfMagic            => folder + "wolf_magic_attack",
                        UnitType.GiantFather          => folder + "giant_father_attack",
                        UnitType.Rabbit               => folder + "rabbit_attack",
                        UnitType.PlayerUndeadKamikaze => folder + "undead_kamikaze_attack",

                        _ => ""
                    };

                    // An empty path means no attack sound, so unlisted unit types stay silent;
                    // unlike the looping branches, no tag is added here.
                    if (!String.IsNullOrEmpty(eventPath))
                    {
                        AudioManager.Play3dOneShotEvent(translation.Value, eventPath, null, 0f);
                    }
                }
                
            }).WithoutBurst().Run();
        }
    }
}
