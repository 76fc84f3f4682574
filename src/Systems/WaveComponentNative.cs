/*
 * Keeps one wave component in unmanaged form for runtime use. It holds the spawn-side and
 * front-length settings, the spawn-point inheritance ids, a persistent list of unit entries and an
 * optional persistent list of SubWaveNative. A mutable WaveComponentDynamicData carries the next
 * spawn time and the spawn-point cursor. It is built from an authored WaveComponent, a
 * SandboxWaveComponent, a saved snapshot, or an existing instance moved to a new spawn time, and
 * Save turns it back into a managed snapshot. unitsCountTotal adds the direct unit entries to the
 * totals of all sub-waves, and Dispose releases each sub-wave before the lists themselves.
 */
using System;
using System.Diagnostics;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.Sandbox;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using Utility;

namespace Systems
{
    /// <summary>
    /// Because this is a struct, copying it copies the UnsafeList handles and not the list
    /// contents, so a copy and the original point at the same native memory.
    /// </summary>
    [Serializable]
    public struct WaveComponentNative : IDisposable
    {
        /// <summary>
        /// Mutable data for Wave Component (list belong to native array)
        /// </summary>
        public WaveComponentDynamicData waveComponentDynamicData;
        
        /// <summary>
        /// Wave component id. 
        /// </summary>
        public readonly int waveComponentId;
        
        /// <summary>
        /// Parent wave id to whom this component belongs. 
        /// </summary>
        public readonly int parentWaveId;
        
        /// <summary>
        /// Which side would spawn point set on wave start. 
        /// </summary>
        public readonly WaveSide spawnSide;
        
        /// <summary>
        /// Maximum front length for spawn point. -1 => auto calculate.  
        /// </summary>
        public readonly int maximumFrontLength;

        /// <summary>
        /// Flag to inherit spawn point from another component. 
        /// </summary>
        public bool usePointsFromAnotherWaveComponent;

        /// <summary>
        /// Wave id that contains component from which we inherit spawn point. Or zero. 
        /// </summary>
        public int inheritPointsFromWave;

        /// <summary>
        /// Component id from which we will inherit spawn point. Or zero.
        /// </summary>
        public int inheritPointsFromWaveComponent;
        
        /// <summary>
        /// Total count of units with all repeat (if repeat used). 
        /// </summary>
        public readonly int unitsCountTotal;

        /// <summary>
        /// Define if spawned last in current wave. 
        /// </summary>
        public readonly bool isLastSpawned;
        
        /// <summary>
        /// For wave animation, stage generation, other visual representation system. 
        /// </summary>
        public UnsafeList<WaveUnitsData> unitsInWave;

        /// <summary>
        /// Lowlevel mutable wave components data. 
        /// </summary>
        public UnsafeList<SubWaveNative> subWaves;

        /// <summary>
        /// lastSubWaveId picks which sub-wave is flagged as last: a sub-wave gets the flag only
        /// when this component is not flagged as last and its subWaveId equals lastSubWaveId. For
        /// example, with isLastSpawned false and lastSubWaveId 4, only the sub-wave with id 4 is
        /// flagged, while with isLastSpawned true none is.
        /// </summary>
        public WaveComponentNative(WaveComponent waveComponent, float parentSpawnTime, int parentWaveId, int lastSubWaveId, bool isLastSpawned)
        {
	        this.parentWaveId = parentWaveId;
	        this.isLastSpawned = isLastSpawned;
            waveComponentId = waveComponent.waveComponentId;
            spawnSide = waveComponent.spawnSide;
            maximumFrontLength = waveComponent.maximumFrontLength;
            
            usePointsFromAnotherWaveComponent = waveComponent.usePointsFromAnotherWaveComponent;
            inheritPointsFromWave = waveComponent.inheritPointsFromWave;
            inheritPointsFromWaveComponent = waveComponent.inheritPointsFromWaveComponent;

            // Every field must be definitely assigned before the instance method
            // ResetWaveComponentSpawnPoints is called, so the lists start as default here and are
            // allocated afterwards.
            unitsInWave = default;
            subWaves = default;
            
            unitsCountTotal = 0;

            // The component starts at its parent's spawn time, and each sub-wave below is built
            // from this same value.
            waveComponentDynamicData = new WaveComponentDynamicData
            {
            	nextSpawnTime = parentSpawnTime
            };
            ResetWaveComponentSpawnPoints();
            
            // Capacity equals the source length, so AddNoResize in the loop never runs past
            // capacity.
            unitsInWave = new UnsafeList<WaveUnitsData>(waveComponent.unitsInWave.Length, Allocator.Persistent);
            
            for (int i = 0; i < waveComponent.unitsInWave.Length; i++)
            {
	            unitsInWave.AddNoResize(waveComponent.unitsInWave[i]);
	            // Each entry adds its count; for example, entries of 5 and 3 units give 8 before
	            // any sub-waves are added.
	            unitsCountTotal += waveComponent.unitsInWave[i].count;
            }
            
            // With no sub-waves the list is left at default and never created; Save and Dispose
            // check IsCreated for this case.
            if (waveComponent.subWaves.Length == 0) return;

            subWaves = new UnsafeList<SubWaveNative>(waveComponent.subWaves.Length, Allocator.Persistent);
            
            for (int i = 0; i < waveComponent.subWaves.Length; i++)
            {
                SubWave subWave = waveComponent.subWaves[i];
                SubWaveNative 
                    subWaveNative = new SubWaveNative(subWave, waveComponentDynamicData.nextSpawnTime, waveComponentId, parentWaveId, !isLastSpawned && lastSubWaveId == subWave.subWaveId);

                subWaves.AddNoResize(subWaveNative);
                // Each sub-wave contributes its own total, so the component total covers all its
                // nested units.
                unitsCountTotal += subWaveNative.GetUnitsCountTotal();
            }
        }
        
        /// <summary>
        /// The sandbox variant never inherits spawn points and never creates subWaves, and it
        /// derives maximumFrontLength from the unit count instead of reading it.
        /// </summary>
        public WaveComponentNative(SandboxWaveComponent waveComponent, float parentSpawnTime, int parentWaveId, bool isLastSpawned)
        {
	        this.parentWaveId = parentWaveId;
	        this.isLastSpawned = isLastSpawned;
            waveComponentId = waveComponent.waveComponentId;
            spawnSide = waveComponent.spawnSide;
            
            usePointsFromAnotherWaveComponent = false;
            inheritPointsFromWave = 0;
            inheritPointsFromWaveComponent = 0;

            unitsInWave = default;
            subWaves = default;
            
            unitsCountTotal = 0;

            waveComponentDynamicData = new WaveComponentDynamicData
            {
                nextSpawnTime = parentSpawnTime
            };
            
            unitsInWave = new UnsafeList<WaveUnitsData>(waveComponent.unitsInWave.Length, Allocator.Persistent);

            for (int i = 0; i < waveComponent.unitsInWave.Length; i++)
            {
                unitsInWave.AddNoResize(waveComponent.unitsInWave[i]);
                unitsCountTotal += waveComponent.unitsInWave[i].count;
            }
            
            // This is computed after the unit loop because it needs the final total:
            // floor(sqrt(total) / 2), clamped to [0, maxFrontLength]. For example, 50 units gives
            // sqrt 7.07, halved to 3.54, floored to 3, and 0 units gives 0.
            maximumFrontLength =
                math.clamp
                (
                    (int)math.floor(math.sqrt(unitsCountTotal) / 2f),
                    0,
                    GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig.maxFrontLength
                );

            // Called last, once every field including the readonly front length has been assigned.
            ResetWaveComponentSpawnPoints();
        }

        /// <summary>
        /// The new value shares unitsInWave and subWaves with the source and copies its dynamic
        /// data, spawn-point cursor included, replacing only nextSpawnTime. Each sub-wave is
        /// rebuilt at the new time and written back through the source's list handle, which is the
        /// same memory, so this instance sees the shifted sub-waves. An uncreated subWaves list has
        /// length 0, so the loop is skipped.
        /// </summary>
        public WaveComponentNative(WaveComponentNative waveComponent, float parentSpawnTime)
        {
	        parentWaveId = waveComponent.parentWaveId;
	        isLastSpawned = waveComponent.isLastSpawned;
            waveComponentId = waveComponent.waveComponentId;
            spawnSide = waveComponent.spawnSide;
            maximumFrontLength = waveComponent.maximumFrontLength;
            
            usePointsFromAnotherWaveComponent = waveComponent.usePointsFromAnotherWaveComponent;
            inheritPointsFromWave = waveComponent.inheritPointsFromWave;
            inheritPointsFromWaveComponent = waveComponent.inheritPointsFromWaveComponent;
            
            unitsInWave = waveComponent.unitsInWave;
            subWaves = waveComponent.subWaves;
            
            unitsCountTotal = waveComponent.unitsCountTotal;
            waveComponentDynamicData = waveComponent.waveComponentDynamicData;

            waveComponentDynamicData.nextSpawnTime = parentSpawnTime;

            for (int i = 0; i < waveComponent.subWaves.Length; i++)
            {
                waveComponent.subWaves[i] = new SubWaveNative(waveComponent.subWaves[i], waveComponentDynamicData.nextSpawnTime);
            }
        }

        /// <summary>
        /// Clears only the spawn-point cursor; next spawn time, units and sub-waves stay as they
        /// are.
        /// </summary>
        public void ResetWaveComponentActiveState()
        {
            ResetWaveComponentSpawnPoints();
        }

        void ResetWaveComponentSpawnPoints()
        {
            // A value of -1 marks the cursor as not yet computed, and West is the side used until
            // points are computed.
            waveComponentDynamicData.pointIndex = -1;
            waveComponentDynamicData.pointsCount = -1;
            waveComponentDynamicData.pointGroupIndex = -1;
            waveComponentDynamicData.pointGroupSide = WaveSide.West;
        }

        /// <summary>
        /// Only pointGroupIndex is checked; it leaves -1 once a non-negative group index has been
        /// stored.
        /// </summary>
        public bool SpawnPointsCalculated()
        {
            return waveComponentDynamicData.pointGroupIndex >= 0;
        }

        public int GetUnitsCountTotal()
        {
            return unitsCountTotal;
        }

        public float GetNextSpawnTime()
        {
            return waveComponentDynamicData.nextSpawnTime;
        }

        /// <summary>
        /// Restores a snapshot made by Save: the dynamic data and unitsCountTotal are taken as
        /// saved rather than recomputed, and a null subWaves array leaves the list uncreated.
        /// </summary>
        public WaveComponentNative(WavesConfigSaved.WaveComponentSaved waveComponentSaved)
        {
            waveComponentDynamicData = waveComponentSaved.waveComponentDynamicData;

            waveComponentId = waveComponentSaved.waveComponentId;
	        parentWaveId = waveComponentSaved.parentWaveId;

	        spawnSide = waveComponentSaved.spawnSide;
	        maximumFrontLength = waveComponentSaved.maximumFrontLength;

	        usePointsFromAnotherWaveComponent = waveComponentSaved.usePointsFromAnotherWaveComponent;
	        inheritPointsFromWave = waveComponentSaved.inheritPointsFromWave;
	        inheritPointsFromWaveComponent = waveComponentSaved.inheritPointsFromWaveComponent;

	        unitsCountTotal = waveComponentSaved.unitsCountTotal;
	        isLastSpawned = waveComponentSaved.isLastSpawned;
	        

	        unitsInWave = new UnsafeList<WaveUnitsData>(waveComponentSaved.unitsInWave.Length, Allocator.Persistent);
	        
	        for (int i = 0; i < waveComponentSaved.unitsInWave.Length; i++)
	        {
		        unitsInWave.AddNoResize(waveComponentSaved.unitsInWave[i]);
	        }
	        
	        subWaves = default;
	        if (waveComponentSaved.subWaves == null) return;

	        subWaves = new UnsafeList<SubWaveNative>(waveComponentSaved.subWaves.Length, Allocator.Persistent);
	        
	        for (int i = 0; i < waveComponentSaved.subWaves.Length; i++)
	        {
		        SubWaveNative subWaveNative = new
			        SubWaveNative(waveComponentSaved.subWaves[i]);

		        subWaves.AddNoResize(subWaveNative);
	        }
        }
        
        /// <summary>
        /// Copies both lists into managed arrays, and each sub-wave writes its own snapshot.
        /// subWaves is saved as null when the list was never created, and the restoring constructor
        /// maps that back to an uncreated list.
        /// </summary>
        public WavesConfigSaved.WaveComponentSaved Save()
        {
	        WavesConfigSaved.WaveComponentSaved waveComponentSaved = new WavesConfigSaved.WaveComponentSaved
	        {
		        waveComponentDynamicData = waveComponentDynamicData,
		        waveComponentId = waveComponentId,
		        parentWaveId = parentWaveId,
		        spawnSide = spawnSide,
		        maximumFrontLength = maximumFrontLength,
		        usePointsFromAnotherWaveComponent = usePointsFromAnotherWaveComponent,
		        inheritPointsFromWave = inheritPointsFromWave,
		        inheritPointsFromWaveComponent = inheritPointsFromWaveComponent,
		        unitsCountTotal = unitsCountTotal,
		        isLastSpawned = isLastSpawned,
		        unitsInWave = new WaveUnitsData[unitsInWave.Length],
		        subWaves = subWaves.IsCreated ? new WavesConfigSaved.SubWaveSaved[subWaves.Length] : null
	        };

	        for (int i = 0; i < unitsInWave.Length; i++)
	        {
		        waveComponentSaved.unitsInWave[i] = unitsInWave[i];
	        }
	        
	        if(subWaves.IsCreated)
	        {
		        for (int i = 0; i < subWaves.Length; i++)
		        {
			        waveComponentSaved.subWaves[i] = subWaves[i].Save();
		        }
	        }

	        return waveComponentSaved;
        }
        
        public void Dispose()
        {
            // Each sub-wave releases its own native memory before the list holding them is
            // released; lists never created are skipped, so disposing a component without
            // sub-waves is valid.
            if (subWaves.IsCreated)
            {
                for (int i = 0; i < subWaves.Length; i++)
                {
                    subWaves[i].Dispose();
                }
            
                subWaves.Dispose();
            }

            if(unitsInWave.IsCreated) unitsInWave.Dispose();
        }
        
        /// <summary>
        /// Editor-only through Conditional, so calls compile away in other builds; it rejects a
        /// component with no unit entries.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        void Validator(WaveComponent waveComponent)
        {
            if (waveComponent.unitsInWave.Length == 0)
	            throw new ArgumentException(
	            $"Incorrect Wave Component! Wave Component without units! Wave Component Id ({waveComponentId}) -> Wave Id ({parentWaveId})");
        }
        
        /// <summary>
        /// Editor-only check that throws when unitsInWave was never allocated or has been disposed
        /// on this instance.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        void SafetyCheck()
        {
            if (!unitsInWave.IsCreated)
                throw new NullReferenceException($"Wave Component not initialized properly! Or already been disposed! Wave Component Id ({waveComponentId}) -> Wave Id ({parentWaveId})");
        }
    }
}
