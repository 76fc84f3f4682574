/*
 * Converts authored wave settings into a persistently allocated native form that jobs can read,
 * and converts that form to and from a managed save object. The authoring constructor copies the
 * mode and target. It turns each authored wave into a WaveNative, flagging the last non-repeating
 * Expedition wave and each wave's latest sub-wave id, and builds spawn point groups from the
 * global map. The load constructor rebuilds waves through an int-to-Entity mapping and replays the
 * saved points per side, while Save writes the same data back out. The struct owns native memory,
 * so Dispose must be called once it is no longer used.
 */
using System;
using Components;
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Utility;
using Utility.NativeContainers;
using Utility.EnumsStorage;
using RawComponents = Components.RawComponents;
using SingletonComponents = Components.SingletonComponents;

namespace Systems
{
    /// <summary>
    /// May be a problem with blobs, use NativeArray
    /// </summary>
    [Serializable]
    public struct WavesConfigNative : IDisposable
    {
        public WavesMode                waveCounterMode;
        public readonly float2          wavesTarget;
        /// <summary>
        /// Allocated with Allocator.Persistent by the constructors when they fill it; Dispose
        /// disposes each element individually before disposing the array itself.
        /// </summary>
        public NativeArray<WaveNative>  waves; //Array is logically better aligned, can put it right into cache (contrary to list)
        /// <summary>
        /// Edge points where waves may enter, grouped per map side. It stays a default, empty value
        /// when the authoring constructor returns early for a non-custom config with no waves.
        /// </summary>
        public WaveSpawnPointGroups waveSpawnPointGroups;
        /// <summary>
        /// Reflects only the wave array, so a config with no authored waves reports false even if
        /// spawn point groups were built.
        /// </summary>
        public bool IsCreated => waves.IsCreated;

        /// <summary>
        /// Builds the native config from authored data; the map and settings only decide when spawn
        /// edges are built, and whether they are built at all.
        /// </summary>
        public WavesConfigNative(WavesConfig wavesConfig, GlobalMap globalMap, SingletonComponents.CurrentSettingsSingleton settings)
        {
            waveCounterMode = wavesConfig.waveCounterMode;
            wavesTarget     = wavesConfig.wavesTarget;
            
            // Every field must be assigned before the constructor can return, including on the
            // early return below, so the array starts out default.
            waves = default;
            
            // Sandbox mode, or a valid Twitch configuration whose raids are Regular, counts as a
            // custom wave. Those configs get spawn edges built even when no waves are authored.
            bool isCustomWave = wavesConfig.waveCounterMode == WavesMode.Sandbox 
                                || (settings.missionDifficultyConfiguration.optionalTwitchConfig != null && 
                                    settings.missionDifficultyConfiguration.optionalTwitchConfig.Valid && settings.missionDifficultyConfiguration.optionalTwitchConfig.raids == TwitchEventSpawnType.Regular);
            // Non-custom configs get an empty placeholder here and receive their real edges only
            // after the waves are converted.
            waveSpawnPointGroups = isCustomWave ? WavesUtilityData.InitializeWavesSpawnEdges(globalMap) : new WaveSpawnPointGroups();

            // With no authored waves nothing is allocated and waves stays default, so IsCreated is
            // false; for non-custom configs the spawn edges are skipped as well.
            if (wavesConfig.waves == null || wavesConfig.waves.Length == 0)
            {
                return;
            }

            waves = new NativeArray<WaveNative>(wavesConfig.waves.Length, Allocator.Persistent);

            //Find and mark last normal wave before starting repeating waves
            float currentMaxWaveTime = -1f;
            // Stays -1 outside Expedition mode, so no wave gets marked as the last normal one.
            int maxWaveIndex = -1;
            if (wavesConfig.waveCounterMode == WavesMode.Expedition)
            {
                for (int waveIndex = 0; waveIndex < waves.Length; waveIndex++)
                {
                    // Repeating waves are skipped, and the <= test keeps the earliest index on
                    // ties. Example: spawn times 10, 30, 30 (repeating), 20 give maxWaveIndex 1.
                    if (wavesConfig.waves[waveIndex].repeatMode != RepeatType.None ||
                        wavesConfig.waves[waveIndex].spawnTime <= currentMaxWaveTime)
                    {
                        continue;
                    }

                    currentMaxWaveTime = wavesConfig.waves[waveIndex].spawnTime;
                    maxWaveIndex       = waveIndex;
                }    
            }
            
            //Find Max SubWave Index
            for (var waveIndex = 0; waveIndex < waves.Length; waveIndex++)
            {
                var wave = wavesConfig.waves[waveIndex];

                // A sub-wave time at or below -1 never wins, so a wave with no sub-wave above
                // that, or with no sub-waves at all, keeps max id 0.
                float currentSubWaveMaxTime = -1f;
                int currentSubWaveMaxId = 0;
                
                for (int componentIndex = 0; componentIndex < wave.waveComponents.Length; componentIndex++)
                {
                    var component = wave.waveComponents[componentIndex];

                    for (int subWaveIndex = 0; subWaveIndex < component.subWaves.Length; subWaveIndex++)
                    {
                        // Offsets are relative to the wave, so the comparison uses absolute times.
                        // Example: a wave at 50 with offsets 5 and 12 picks the sub-wave at 62; on
                        // a tie the first one encountered stays.
                        var subWaveSpawnTime = wave.spawnTime + component.subWaves[subWaveIndex].spawnOffset;
                       
                        if (subWaveSpawnTime <= currentSubWaveMaxTime)
                        {
                            continue;
                        }
                       
                        currentSubWaveMaxTime = subWaveSpawnTime;
                        currentSubWaveMaxId = component.subWaves[subWaveIndex].subWaveId;
                    }
                }
                
                // The second argument is true for the single wave picked above, if there is one.
                waves[waveIndex] = new WaveNative(wave, maxWaveIndex == waveIndex, currentSubWaveMaxId);
            }

            // Built after the waves loop; custom configs already built theirs before the early
            // return.
            if (!isCustomWave)
            {
                waveSpawnPointGroups = WavesUtilityData.InitializeWavesSpawnEdges(globalMap);
            }
        }

        /// <summary>
        /// Restores a config from a save, with the mapping turning saved integer ids back into live
        /// entities for each wave. Unlike the authoring constructor, it allocates the array even
        /// for zero saved waves and never reads the map.
        /// </summary>
        public WavesConfigNative(WavesConfigSaved wavesConfigSaved, NativeParallelHashMap<int, Entity> mapping)
        {
            waveCounterMode = wavesConfigSaved.waveCounterMode;
            wavesTarget     = wavesConfigSaved.wavesTarget;
            
            waves = new NativeArray<WaveNative>(wavesConfigSaved.waves.Length, Allocator.Persistent);
            for (int waveIndex = 0; waveIndex < wavesConfigSaved.waves.Length; waveIndex++)
            {
                waves[waveIndex] = new WaveNative(wavesConfigSaved.waves[waveIndex], mapping);
            }
            
            // Starts empty and is refilled point by point. A null saved groups object, or a side
            // whose saved array is null, adds nothing.
            waveSpawnPointGroups = new WaveSpawnPointGroups();
            
            if (wavesConfigSaved.waveSpawnPointGroups?.topGroups != null)
            {
                for (int pointsGroupIndex = 0; pointsGroupIndex < wavesConfigSaved.waveSpawnPointGroups.topGroups.Length; pointsGroupIndex++)
                {
                    // pointIndex == 0 flags the first point of each saved group, so points are
                    // regrouped the way Save wrote them.
                    for (var pointIndex = 0; pointIndex < wavesConfigSaved.waveSpawnPointGroups.topGroups[pointsGroupIndex].points.Length; pointIndex++)
                        waveSpawnPointGroups.Push(OrientationType.Top, wavesConfigSaved.waveSpawnPointGroups.topGroups[pointsGroupIndex].points[pointIndex], pointIndex == 0);
                }    
            }
            
            if (wavesConfigSaved.waveSpawnPointGroups?.rightGroups != null)
            {
                for (int pointsGroupIndex = 0; pointsGroupIndex < wavesConfigSaved.waveSpawnPointGroups.rightGroups.Length; pointsGroupIndex++)
                {
                    for (var pointIndex = 0; pointIndex < wavesConfigSaved.waveSpawnPointGroups.rightGroups[pointsGroupIndex].points.Length; pointIndex++)
                        waveSpawnPointGroups.Push(OrientationType.Right, wavesConfigSaved.waveSpawnPointGroups.rightGroups[pointsGroupIndex].points[pointIndex], pointIndex == 0);
                } 
            }
            
            if (wavesConfigSaved.waveSpawnPointGroups?.bottomGroups != null)
            {
                for (int pointsGroupIndex = 0; pointsGroupIndex < wavesConfigSaved.waveSpawnPointGroups.bottomGroups.Length; pointsGroupIndex++)
                {
                    for (var pointIndex = 0; pointIndex < wavesConfigSaved.waveSpawnPointGroups.bottomGroups[pointsGroupIndex].points.Length; pointIndex++)
                        waveSpawnPointGroups.Push(OrientationType.Bottom, wavesConfigSaved.waveSpawnPointGroups.bottomGroups[pointsGroupIndex].points[pointIndex], pointIndex == 0);
                } 
            }
            
            if (wavesConfigSaved.waveSpawnPointGroups?.leftGroups != null)
            {
                for (int pointsGroupIndex = 0; pointsGroupIndex < wavesConfigSaved.waveSpawnPointGroups.leftGroups.Length; pointsGroupIndex++)
                {
                    for (var pointIndex = 0; pointIndex < wavesConfigSaved.waveSpawnPointGroups.leftGroups[pointsGroupIndex].points.Length; pointIndex++)
                        waveSpawnPointGroups.Push(OrientationType.Left, wavesConfigSaved.waveSpawnPointGroups.leftGroups[pointsGroupIndex].points[pointIndex], pointIndex == 0);
                } 
            }
        }

        /// <summary>
        /// Produces the managed save form. Its mapping runs the reverse direction of the load
        /// constructor's, from a live entity to a saved reference.
        /// </summary>
        public WavesConfigSaved Save(NativeParallelHashMap<Entity, RawComponents.EntityMappingRef> mapping)
        {
            var wavesConfigSaved = new WavesConfigSaved()
            {
                waveCounterMode = waveCounterMode,
                wavesTarget     = wavesTarget,
                waves           = new WavesConfigSaved.WaveSaved[waves.Length]
            };

            for (int waveIndex = 0; waveIndex < waves.Length; waveIndex++)
            {
                wavesConfigSaved.waves[waveIndex] = waves[waveIndex].Save(mapping);
            }

            wavesConfigSaved.waveSpawnPointGroups = SavePointGroup();

            return wavesConfigSaved;
        }

        /// <summary>
        /// Copies each side's groups into plain float2 arrays. Returns null when the groups were
        /// never created, which the load constructor handles through its null-conditional checks. A
        /// side with no groups keeps a null array rather than an empty one. North, East, South and
        /// West go into the top, right, bottom and left fields, which the load constructor reads
        /// back as Top, Right, Bottom and Left.
        /// </summary>
        private WavesConfigSaved.WaveSpawnPointGroupsSaved SavePointGroup()
        {
            if (!waveSpawnPointGroups.IsCreated)
            {
                return null;
            }
            
            var saved = new WavesConfigSaved.WaveSpawnPointGroupsSaved();
            
            //north
            var topGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(WaveSide.North);
            if (topGroupsCount > 0)
            {
                saved.topGroups = new WavesConfigSaved.WaveSpawnPointsSaved[topGroupsCount];
                for (int pointsGroupIndex = 0; pointsGroupIndex < saved.topGroups.Length; pointsGroupIndex++)
                {
                    var topPointGroup = waveSpawnPointGroups.GetGroupForSide(WaveSide.North, pointsGroupIndex);
                    
                    saved.topGroups[pointsGroupIndex] = new WavesConfigSaved.WaveSpawnPointsSaved()
                    {
                        points = new float2[topPointGroup.PointsCount]
                    };

                    // Points are copied in their stored order, so the first point of each group
                    // stays first, which is the point the load constructor flags to start a new
                    // group.
                    for (int pointIndex = 0; pointIndex < saved.topGroups[pointsGroupIndex].points.Length; pointIndex++)
                    {
                        saved.topGroups[pointsGroupIndex].points[pointIndex] = topPointGroup[pointIndex];
                    }
                }    
            }

            //east
            {
                var rightGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(WaveSide.East);
                if (rightGroupsCount > 0)
                {
                    saved.rightGroups = new WavesConfigSaved.WaveSpawnPointsSaved[rightGroupsCount];
                    for (int pointsGroupIndex = 0; pointsGroupIndex < saved.rightGroups.Length; pointsGroupIndex++)
                    {
                        var rightPointGroup = waveSpawnPointGroups.GetGroupForSide(WaveSide.East, pointsGroupIndex);
                    
                        saved.rightGroups[pointsGroupIndex] = new WavesConfigSaved.WaveSpawnPointsSaved()
                        {
                            points = new float2[rightPointGroup.PointsCount]
                        };

                        for (int pointIndex = 0; pointIndex < saved.rightGroups[pointsGroupIndex].points.Length; pointIndex++)
                        {
                            saved.rightGroups[pointsGroupIndex].points[pointIndex] = rightPointGroup[pointIndex];
                        }
                    }    
                }    
            }

            //south
            {
                var bottomGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(WaveSide.South);
                if (bottomGroupsCount > 0)
                {
                    saved.bottomGroups = new WavesConfigSaved.WaveSpawnPointsSaved[bottomGroupsCount];
                    for (int pointsGroupIndex = 0; pointsGroupIndex < saved.bottomGroups.Length; pointsGroupIndex++)
                    {
                        var bottomPointGroup = waveSpawnPointGroups.GetGroupForSide(WaveSide.South, pointsGroupIndex);
                    
                        saved.bottomGroups[pointsGroupIndex] = new WavesConfigSaved.WaveSpawnPointsSaved()
                        {
                            points = new float2[bottomPointGroup.PointsCount]
                        };

                        for (int pointIndex = 0; pointIndex < saved.bottomGroups[pointsGroupIndex].points.Length; pointIndex++)
                        {
                            saved.bottomGroups[pointsGroupIndex].points[pointIndex] = bottomPointGroup[pointIndex];
                        }
                    }    
                }    
            }

            //west
            {
                var leftGroupsCount = waveSpawnPointGroups.GetGroupsCountForSide(WaveSide.West);
                if (leftGroupsCount > 0)
                {
                    saved.leftGroups = new WavesConfigSaved.WaveSpawnPointsSaved[leftGroupsCount];
                    for (int pointsGroupIndex = 0; pointsGroupIndex < saved.leftGroups.Length; pointsGroupIndex++)
                    {
                        var leftPointGroup = waveSpawnPointGroups.GetGroupForSide(WaveSide.West, pointsGroupIndex);
                    
                        saved.leftGroups[pointsGroupIndex] = new WavesConfigSaved.WaveSpawnPointsSaved()
                        {
                            points = new float2[leftPointGroup.PointsCount]
                        };

                        for (int pointIndex = 0; pointIndex < saved.leftGroups[pointsGroupIndex].points.Length; pointIndex++)
                        {
                            saved.leftGroups[pointsGroupIndex].points[pointIndex] = leftPointGroup[pointIndex];
                        }
                    }    
                }    
            }

            return saved;
        }
        
        /// <summary>
        /// Releases each wave's native data, then the array that holds the waves, then the point
        /// groups if they were created. The waves are disposed first because they are reached
        /// through the array.
        /// </summary>
        public void Dispose()
        {
            for (int waveIndex = 0; waveIndex < waves.Length; waveIndex++)
            {
                waves[waveIndex].Dispose();
            }
            
            waves.Dispose();
            
            if (waveSpawnPointGroups.IsCreated)
            {
                waveSpawnPointGroups.Dispose();
            }
        }
    }
}
