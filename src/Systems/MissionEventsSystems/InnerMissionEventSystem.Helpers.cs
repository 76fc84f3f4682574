/*
 * Helper steps for the inner mission event system. Camera focus and autosave requests are queued
 * as new command entities. Storage trigger objects are counted into a custom resource when the fog
 * of war reveals their surroundings. Pulled trigger values are recorded, and music switches
 * between idle and battle from the wave and battle queries. The area visibility test reads the
 * shared dynamic fog map, and the resource update calls it once per storage object.
 */
using Audio;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine.SceneManagement;
using static Utility.Extensions;
using Utility.NativeContainers;
using Utility.Uniform;
using Components;
using Components.Commands;
using Components.SharedContainerSingletons;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;
using UnityEngine;
using System;
using System.Text.RegularExpressions;
using UI;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using UI.New;
using Unity.Transforms;
using Utility;
using SC = Components.SingletonComponents;

namespace Systems.MissionEventsSystems
{
    using Components.RawComponents.FightComponents;
    using UnityEngine.SceneManagement;

    public partial class InnerMissionEventSystem : SystemBaseSimulation
    {
        private void CameraToPositionAlternative(float3 position, float endTime = 0f)
        {
            // Only the xz components of the position are used as the camera target; the remaining
            // values come from the win/lose settings, and endTime defaults to 0.
            var commandEntity = EntityManager.CreateEntity(typeof(CameraFocusCommandData));
            EntityManager.SetComponentData(commandEntity,
                new CameraFocusCommandData()
                {
                    targetPosition = position.xz,
                    toStartPositionTime = EventSettings.winloseToStartPositionTime,
                    rotatingSpeed = EventSettings.winloseRotatingSpeed,
                    zoom = EventSettings.winloseZoom,
                    slope = EventSettings.winloseSlope,
                    moveCurveBlittable = GameState.Settings.globalSettings.data.winLoseMoveCurveBlittable,
                    endTime = endTime
                });
        }

        private bool CustomResourceValueUpdate(int maxValue)
        {
            int newValue = 0;

            // The loop counts storage trigger objects whose 5x5 cell neighbourhood holds at least
            // one visible fog cell; for a cell at (10,7) it tests the bound (8,5) to (12,9).
            Entities.WithAll<StorageTriggerObject, MapObjectViewData>().ForEach((in Translation translation) =>
            {
                var cellId = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this).GetFullMapCellByPos(translation.Value);
                if (IsAreaVisible(new int4(new int2(cellId.x - 2, cellId.y - 2), new int2(cellId.x + 2, cellId.y + 2))))
                {
                    newValue++;
                }
            }).WithoutBurst().Run();

            var resource = GetSingleton<CustomResourceSingleton>();
            // If nothing is visible, the singleton is left unchanged and the UI is refreshed only
            // when the population update flag is set; the method returns false.
            if (newValue == 0)
            {
                if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Population))
                {
                    UIViewManager.SetCustomResourceValue(resource.value, maxValue);
                }

                return false;
            }

            // Each call adds the count of visible objects to the stored total, so repeated calls
            // keep accumulating, and only then returns true.
            resource.value += newValue;
            SetSingleton(resource);
            UIViewManager.SetCustomResourceValue(resource.value, maxValue);

            return true;
        }

        private void TriggerToBuffer(int value = 0)
        {
            // The value goes both to the singleton buffer of pulled triggers and to the local
            // _triggerredValues list.
            var buffer = GetBuffer<PulledInnerTriggersElement>(GetSingletonEntity<PulledInnerTriggersElement>());
            buffer.Add(new PulledInnerTriggersElement() { value = value });

            _triggerredValues.Add(value);
        }

        private void DefaultMusicUpdate()
        {
            var hasWave = !_activeWaveQuery.IsEmpty;

            // Automatic switching is skipped while music is in manual mode or when no
            // GameRunningSingleton exists.
            if (AudioManager.CurrentMusicState != MusicState.Manual &&
                HasSingleton<GameRunningSingleton>())
            {
                if (AudioManager.CurrentMusicState != MusicState.Battle && hasWave)
                {
                    _audioManager.SetMusicState(MusicState.Battle);
                    
                    // Battle music starts with its battle flag off; the check below turns it on
                    // only while at least one battle exists.
                    _audioManager.SetBattleMusicState(false);
                }
                else if (!hasWave && AudioManager.CurrentMusicState != MusicState.Idle)
                {
                    _audioManager.SetMusicState(MusicState.Idle);
                }
            }

            if (!_battlesQuery.IsEmpty && AudioManager.CurrentMusicState == MusicState.Battle)
            {
                _audioManager.SetBattleMusicState(true);
            }
        }

        private void Autosave(string savename)
        {
            var saveRequest = EntityManager.CreateEntity(typeof(SaveRequest));
            // Every character except word characters, whitespace, !, ', comma and hyphen is
            // removed, so "Map: A/B" becomes "Map AB".
            savename = Regex.Replace(savename, @"[^\w\s!',-]", "");
            EntityManager.SetComponentData(saveRequest, new SaveRequest()
                {IsAutoSave = true, SaveName = savename});
        }

        private bool IsAreaVisible(int4 boundWorldSpace)
        {
            var fogMap = FogOfWarCalculationSystem.FogMapDynamic;

            // With no fog map created yet, nothing counts as visible.
            if (!fogMap.IsCreated)
            {
                return false;
            }

            // The job writing the fog map must finish before its cells are read here.
            FogOfWarCalculationSystem.FogMapDynamicDependency.Complete();

            var map = SharedNativeContainersUtility.GetContainer<GlobalMap, GlobalMapEnemySingleton>(this);

            var cellIndex = map.GetPlayableMapRealCellIndex(boundWorldSpace.xy);

            var boundIterator = new UniformSpaceIterator(boundWorldSpace);

            while (boundIterator.Next(out var boundMapCell))
            {
                cellIndex = map.GetPlayableMapRealCellIndex(boundMapCell);
                // Cells that map to an index outside the fog map are skipped.
                if (cellIndex < 0 || cellIndex >= fogMap.Length)
                {
                    continue;
                }

                // A fog value of 1 counts as visible, and the first such cell ends the search with
                // true.
                if (fogMap[cellIndex] == 1)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
