/*
 * Two per-frame routines of the audio system. RegulateVolume gathers figures about units with
 * PotentialAudioSource that lie within a search radius of the camera root: summed x and z
 * positions, a distance-weighted unit count, and the same weight for units that are in a fight.
 * ChangeParameters runs the cocoon ray sound: an entity that gains CocoonSkillTargets starts a 3D
 * emitter and is marked as playing. While it plays, targets_count follows the target buffer
 * length. A one-second budget kept in _counters then removes the emitter once targets are gone.
 */
using System.Collections.Generic;
using Components;
using DG.Tweening;
using FMODUnity;
using Tools;
using Unity.Burst;
using Unity.Collections;
using Components.RawComponents;
using Components.Skills;
using Unity.Mathematics;
using Unity.Transforms;
using Systems;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.NativeContainers;
using Vector3 = UnityEngine.Vector3;

namespace Systems {
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class AudioBridge : SystemBaseSimulation {
        private void RegulateVolume() {
            var position = _cameraRootTransform.position;
            var cameraRootPosition = new float3(position.x, position.y, position.z);
            // When no regulator function is set, the radius falls back to maxRadius plus
            // transitionRadius.
            var searchRadius = _regulatorFunction?.Invoke() ??
                               AudioController.maxRadius + AudioController.transitionRadius;

            // The parallel writers let the ScheduleParallel job below add to the shared counters
            // from many threads.
            var agressionCounter = _overallAgressionCounter.AsParallelWriter();
            var counter = _overallCounter.AsParallelWriter();
            var centerOfMassXPar = _overallCenterOfMassCounterX.AsParallelWriter();
            var centerOfMassYPar = _overallCenterOfMassCounterY.AsParallelWriter();

            Entities.WithAll<PotentialAudioSource>().WithNone<UnitActionAudioTask>().WithoutBurst()
                .ForEach((Entity e, in Translation translation) => { }).Run();


            Entities.WithoutBurst()
                .ForEach((Entity e, in PotentialAudioSource source, in UnitActionAudioTask audioTask,
                    in Translation translation) => { }).Schedule();

            Entities.WithAll<PotentialAudioSource>()
                .ForEach((Entity e, int entityInQueryIndex, in UnitBase unitBase, in Translation translation) => {
                    // This holds the plain distance, not its square, and is compared directly with
                    // the radius.
                    var squaredDistance = math.distance(translation.Value, cameraRootPosition);
                    if (squaredDistance > searchRadius)
                        return;

                    // The z coordinate feeds the Y counter, so the sums describe the horizontal
                    // plane.
                    centerOfMassXPar.Increment(translation.Value.x);
                    centerOfMassYPar.Increment(translation.Value.z);

                    var clampedDistance = math.clamp(squaredDistance, 0, searchRadius);
                    // Closer units weigh more: with a radius of 30, a unit at distance 10 adds 3,
                    // and a unit at distance 30 adds 1.
                    int mult = (int)math.round(searchRadius / clampedDistance);
                    counter.Increment(mult);

                    // The in-fight total uses the same weight, so it can be read against the
                    // overall count.
                    if (HasComponent<InFight>(e))
                        agressionCounter.Increment(mult);
                }).ScheduleParallel();
        }

        private void ChangeParameters() {
            Entities.WithoutBurst()
                .ForEach((Entity e, in Translation translation) => {
                    var isPlayingAudioSource = EntityManager.HasComponent<PlayingAudioSource>(e);
                    var isCocoonSkillTarget = EntityManager.HasComponent<CocoonSkillTargets>(e);

                    if (isPlayingAudioSource && isCocoonSkillTarget == false) {
                        // The countdown only drops on frames when the entity is playing but has no
                        // cocoon targets.
                        _counters[e] -= Time.DeltaTime;

                        if (_counters[e] <= 0) {
                            _manager.RemoveMapEventEmitter(e);
                            ChangeCommandBuffer.RemoveComponent<PlayingAudioSource>(e);
                            _counters.Remove(e);
                        }
                    }

                    if (isPlayingAudioSource) {
                        if (isCocoonSkillTarget) {
                            _manager.Set3dEventEmitterParameter(e, "targets_count",
                                EntityManager.GetBuffer<CocoonSkillTargets>(e).Length);
                        }
                        else {
                            _manager.Set3dEventEmitterParameter(e, "targets_count", 0);
                        }
                    }
                    else if (isCocoonSkillTarget) {
                        // A newly targeted entity starts with a one-second budget, and its
                        // components are added through the command buffer after the loop.
                        _counters[e] = 1f;
                        _manager.Set3dEventEmitter(translation.Value,
                            e,
                            "event:/SFX/Unit_sfx/Skills/3d/skill_boss_cocoon_ray", true);
                        ChangeCommandBuffer.AddComponent<MovingAudioSource>(e);
                        ChangeCommandBuffer.AddComponent<PlayingAudioSource>(e);
                    }
                }).Run();
        }
    }
}
