/*
 * Holds one wave in unmanaged form for runtime use: timing, prediction, repeat and endless-mode
 * scaling settings, plus a persistent list of WaveComponentNative. A mutable WaveDynamicData
 * tracks the spawns count, the count and health increases, the next spawn time and the active wave
 * entity. Building from an authored Wave, a SandboxWave or a saved snapshot allocates a new
 * component list; building from another WaveNative, as a plain copy, a time-shifted copy or a copy
 * with new repeat settings, shares the source's list. The query methods derive the wave's phase
 * from repeatMode, the increase settings and spawnsCount, and Save and the restoring constructor
 * translate the active wave entity to and from an integer id through mapping tables.
 */
using System;
using System.Diagnostics;
using Systems.GameStateSystems;
using UI.Sandbox;
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine;
using Utility;

namespace Systems
{
    /// <summary>
    /// Defines how prediction works for the wave. 
    /// </summary>

    [Serializable]
    public struct WaveNative : IDisposable
    {
        /// <summary>
        /// Mutable data for Wave (list belong to native array)
        /// </summary>
        public WaveDynamicData waveDynamicData;
        
        /// <summary>
        /// Wave id. 
        /// </summary>
        public readonly int waveId;
        
        /// <summary>
        /// Wave type. 
        /// </summary>
        public readonly WaveType waveType;
        
        /// <summary>
        /// Define when wave first start. Use it for clear representation in editor. 
        /// </summary>
        public readonly float spawnTime;
        
        /// <summary>
        /// Define how would work Prediction for this wave.
        /// Timer -> Time in sec / minutes / based on DayLength;
        /// Exact -> Exact time from spawn point; 
        /// </summary>
        public readonly PredictionMode predictionMode;
 
        /// <summary>
        /// Timer prediction value in comparison to DayLength. If == 0 -> no prediction. 
        /// </summary>
        public readonly float predictionTimerOffset;
        
        /// <summary>
        /// Show notification about incoming wave. 
        /// </summary>
        public WaveNotificationType notificationType;
        
        /// <summary>
        /// Define behaviour on completion
        /// Loop = Recreate wave again
        /// Extend = Just start with new spawn point
        /// </summary>
        public readonly RepeatType repeatMode;

        /// <summary>
        /// Define how much times wave will be repeated after spawn
        /// </summary>
        public readonly int repeatCount;
        
        /// <summary>
        /// Define how often wave repeats after spawn
        /// </summary>
        public readonly float repeatInterval;
        
        /// <summary>
        /// Nullify random offset for spawn point. 
        /// </summary>
        public readonly bool preserveSpawnPoint;
        
        #region Endless mode properties
        
        /// <summary>
        /// Increase count mode
        /// </summary>
        public readonly RepeatType increaseCountMode;
        
        /// <summary>
        /// How ofter will increase count of units
        /// </summary>
        public readonly int increaseCountInterval;
        
        /// <summary>
        /// Count increase start wave id
        /// </summary>
        public readonly int increaseCountWaveStart;
        
        /// <summary>
        /// Count increase end wave id
        /// </summary>
        public readonly int increaseCountWaveEnd;

        /// <summary>
        ///  Count increase multiplier
        /// </summary>
        public readonly float increaseCountMultiplier;
        
        /// <summary>
        /// Increase health mode
        /// </summary>
        public readonly HealthIncreaseMode increaseHealthMode;

        /// <summary>
        /// How ofter will increase health of units
        /// </summary>
        public readonly int increaseHealthInterval;

        /// <summary>
        /// Health increase start wave id
        /// </summary>
        public readonly int increaseHealthWaveStart;

        /// <summary>
        /// Health increase multiplier
        /// </summary>
        public readonly float increaseHealthPowerMultiplier;

        #endregion

        /// <summary>
        /// Total count of units with all repeat (if repeat used) for all Waves. 
        /// </summary>
        public readonly int unitsCountTotal;

        /// <summary>
        /// Define if wave last in current stage. Don't changed by itself only from StageSystem. 
        /// </summary>
        public readonly bool isFinalWave;
        
        /// <summary>
        /// Lowlevel mutable wave components data. 
        /// </summary>
        public UnsafeList<WaveComponentNative> waveComponents;

        /// <summary>
        /// lastSubWaveId decides which part is flagged as last. When it is 0, the component at the
        /// last index gets isLastSpawned; otherwise no component is flagged, and each component
        /// instead flags its sub-wave whose id equals lastSubWaveId. For example, with three
        /// components and lastSubWaveId 0, only index 2 is flagged; with lastSubWaveId 7, no
        /// component is, and the sub-wave with id 7 is.
        /// </summary>
        public WaveNative(Wave wave, bool finalWave, int lastSubWaveId)
        {
	        waveId = wave.waveId;
	        waveType= wave.waveType;
	        spawnTime = wave.spawnTime;

	        predictionMode = wave.predictionMode;
	        predictionTimerOffset = wave.predictionTimerOffset;

	        notificationType = wave.notificationType;
	        
	        repeatMode = wave.repeatMode;
	        repeatCount = wave.repeatCount;
	        repeatInterval = wave.repeatInterval;

            preserveSpawnPoint = wave.preserveSpawnPoint;
            
            //increase count
            increaseCountMode = wave.increaseCountMode;
	        increaseCountInterval = wave.increaseCountInterval;
	        increaseCountWaveStart = wave.increaseCountWaveStart;
            increaseCountWaveEnd = wave.increaseCountWaveEnd;
            increaseCountMultiplier = wave.increaseCountMultiplier;

            // Increase HP
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            increaseHealthWaveStart = wave.increaseHealthWaveStart;
	        increaseHealthPowerMultiplier = wave.increaseHealthPowerMultiplier;
	        
            // Capacity equals the component count, so AddNoResize below never runs past it.
            waveComponents = new UnsafeList<WaveComponentNative>(wave.waveComponents.Length, Allocator.Persistent);

            isFinalWave = finalWave;
            unitsCountTotal = 0;

            // Fresh runtime state: no spawns or increases yet, the first spawn at the authored
            // spawnTime, and no active wave entity.
            waveDynamicData = new WaveDynamicData
            {
	            spawnsCount = 0,
	            countIncrease = 0f,
	            healthIncrease = 0,
	            nextSpawnTime = spawnTime,
	            activeWaveReference = Entity.Null
            };

            for (int i = 0; i < wave.waveComponents.Length; i++)
            {
	            WaveComponent waveComponent = wave.waveComponents[i];
	            // Each component starts at the wave's spawnTime and receives the wave id as its
	            // parent id.
	            WaveComponentNative waveComponentNative = new
		            WaveComponentNative(waveComponent, spawnTime, waveId, lastSubWaveId,
			            lastSubWaveId == 0 && i == wave.waveComponents.Length - 1);
	            waveComponents.AddNoResize(waveComponentNative);
	            // Sums every component total, each of which already includes its sub-waves.
	            unitsCountTotal += waveComponentNative.GetUnitsCountTotal();
            }
        }

        /// <summary>
        /// Keeps all settings and the dynamic data, so spawnsCount and the increases carry over. It
        /// moves the wave and its components to a new spawn time and sets isFinalWave anew.
        /// </summary>
        public WaveNative(WaveNative wave, bool finalWave, float spawnTime)
        {
	        waveId = wave.waveId;
	        waveType= wave.waveType;
	        this.spawnTime = spawnTime;

	        predictionMode = wave.predictionMode;
	        predictionTimerOffset = wave.predictionTimerOffset;

	        notificationType = wave.notificationType;
	        
	        repeatMode = wave.repeatMode;
	        repeatCount = wave.repeatCount;
	        repeatInterval = wave.repeatInterval;

            preserveSpawnPoint = wave.preserveSpawnPoint;
            
            //increase count
            increaseCountMode = wave.increaseCountMode;
	        increaseCountInterval = wave.increaseCountInterval;
	        increaseCountWaveStart = wave.increaseCountWaveStart;
            increaseCountWaveEnd = wave.increaseCountWaveEnd;
            increaseCountMultiplier = wave.increaseCountMultiplier;

            // Increase HP
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            increaseHealthWaveStart = wave.increaseHealthWaveStart;
	        increaseHealthPowerMultiplier = wave.increaseHealthPowerMultiplier;
	        
            unitsCountTotal = wave.unitsCountTotal;
            waveDynamicData = wave.waveDynamicData;
            waveComponents = wave.waveComponents; //keep lowlevel array

            //shift time
            for (int i = 0; i < wave.waveComponents.Length; i++)
            {
                // Writes go through the source handle, which points at the same memory as
                // waveComponents, so this instance sees the shifted components; each component
                // constructor in turn rewrites its sub-waves at the new time.
                wave.waveComponents[i] = new WaveComponentNative(wave.waveComponents[i], spawnTime);
            }
            
            isFinalWave = finalWave;
            // Set after the dynamic data was copied above, so it replaces the copied next spawn
            // time.
            waveDynamicData.nextSpawnTime = spawnTime;
        }

        /// <summary>
        /// Plain copy: every field is taken from the source, and the component list is shared
        /// rather than duplicated, so disposing either copy releases the components of both.
        /// </summary>
        public WaveNative(WaveNative wave)
        {
	        waveId = wave.waveId;
	        waveType= wave.waveType;
	        spawnTime = wave.spawnTime;

	        predictionMode = wave.predictionMode;
	        predictionTimerOffset = wave.predictionTimerOffset;

	        notificationType = wave.notificationType;
	        
	        repeatMode = wave.repeatMode;
	        repeatCount = wave.repeatCount;
	        repeatInterval = wave.repeatInterval;

            preserveSpawnPoint = wave.preserveSpawnPoint;
            
            //increase count
            increaseCountMode = wave.increaseCountMode;
	        increaseCountInterval = wave.increaseCountInterval;
	        increaseCountWaveStart = wave.increaseCountWaveStart;
            increaseCountWaveEnd = wave.increaseCountWaveEnd;
            increaseCountMultiplier = wave.increaseCountMultiplier;

            // Increase HP
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            increaseHealthWaveStart = wave.increaseHealthWaveStart;
	        increaseHealthPowerMultiplier = wave.increaseHealthPowerMultiplier;
	        
            unitsCountTotal = wave.unitsCountTotal;
            waveDynamicData = wave.waveDynamicData;
            waveComponents = wave.waveComponents;
            isFinalWave = wave.isFinalWave;
        }

        // For virtual Final wave (repeat endless)
        public WaveNative(WaveNative wave, RepeatType repeatMode, float repeatInterval)
        {
	        // Only repeatMode and repeatInterval come from the arguments; every other field,
	        // including isFinalWave and the shared component list, is taken from the source.
	        waveId = wave.waveId;
	        waveType= wave.waveType;
	        spawnTime = wave.spawnTime;

	        predictionMode = wave.predictionMode;
	        predictionTimerOffset = wave.predictionTimerOffset;

	        notificationType = wave.notificationType;
	        
	        this.repeatMode = repeatMode;
	        repeatCount = wave.repeatCount;
	        this.repeatInterval = repeatInterval;

            preserveSpawnPoint = wave.preserveSpawnPoint;
            
            //increase count
            increaseCountMode = wave.increaseCountMode;
	        increaseCountInterval = wave.increaseCountInterval;
	        increaseCountWaveStart = wave.increaseCountWaveStart;
            increaseCountWaveEnd = wave.increaseCountWaveEnd;
            increaseCountMultiplier = wave.increaseCountMultiplier;

            // Increase HP
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            increaseHealthWaveStart = wave.increaseHealthWaveStart;
	        increaseHealthPowerMultiplier = wave.increaseHealthPowerMultiplier;
	        
            unitsCountTotal = wave.unitsCountTotal;
            waveDynamicData = wave.waveDynamicData;
            waveComponents = wave.waveComponents;
            isFinalWave = wave.isFinalWave;
        }

        /// <summary>
        /// Clears only the active wave entity, so WaveSpawned becomes false while spawnsCount, the
        /// increases and the next spawn time stay as they are.
        /// </summary>
        public void ResetWaveActiveState()
        {
            waveDynamicData.activeWaveReference = Entity.Null;
        }

        public Entity ActiveWaveReference()
        {
	        return waveDynamicData.activeWaveReference;
        }

        /// <summary>
        /// True only when the wave repeats, a health increase mode is set, and spawnsCount has
        /// reached increaseHealthWaveStart. For example, with a start of 3, spawnsCount 2 gives
        /// false and 3 gives true, and a start of 0 gives true from the first check.
        /// </summary>
        public bool HealthIncreaseStarted()
        {
	        return repeatMode != RepeatType.None && increaseHealthMode != HealthIncreaseMode.None &&
	               waveDynamicData.spawnsCount >= increaseHealthWaveStart;
        }

        /// <summary>
        /// Works the same way for unit count growth: repeat enabled, a count mode other than None,
        /// and spawnsCount at least increaseCountWaveStart.
        /// </summary>
        public bool CountIncreaseStarted()
        {
	        return repeatMode != RepeatType.None && increaseCountMode != RepeatType.None &&
	               waveDynamicData.spawnsCount >= increaseCountWaveStart;
        }

        /// <summary>
        /// Uses a strict comparison, so with increaseCountWaveEnd 5, spawnsCount 5 still counts as
        /// increasing and 6 reports done. A count mode other than Finite never reports done here.
        /// </summary>
        public bool FiniteCountIncreaseDone()
        {
	        return repeatMode != RepeatType.None && increaseCountMode == RepeatType.Finite &&
	               waveDynamicData.spawnsCount > increaseCountWaveEnd;
        }

        /// <summary>
        /// True only for Finite repeat once spawnsCount exceeds repeatCount; for example,
        /// repeatCount 2 gives false at 2 and true at 3. Any other repeat mode never reports done
        /// here.
        /// </summary>
        public bool FiniteRepeatDone()
        {
	        return repeatMode == RepeatType.Finite &&
	               waveDynamicData.spawnsCount > repeatCount;
        }

        /// <summary>
        /// True once at least one spawn has been counted on a repeating wave, so the first spawn of
        /// a repeating wave is not treated as a repeat.
        /// </summary>
        public bool IsRepeat()
        {
	        return repeatMode != RepeatType.None && waveDynamicData.spawnsCount > 0;
        }

        /// <summary>
        /// A stored non-null active wave entity means spawned; ResetWaveActiveState clears it back
        /// to Entity.Null.
        /// </summary>
        public bool WaveSpawned()
        {
            return waveDynamicData.activeWaveReference != Entity.Null;
        }
        
        /// <summary>
        /// Default mode always has a prediction; any other mode has one only with a positive timer
        /// offset, so an offset of 0 turns it off.
        /// </summary>
        public bool HasPrediction()
        {
	        return predictionMode == PredictionMode.Default || predictionTimerOffset > 0f;
        }

        /// <summary>
        /// Default mode warns one day length ahead and other modes by the timer offset. For
        /// example, nextSpawnTime 300 with dayLength 120 gives 180 in Default mode, and an offset
        /// of 30 gives 270 in any other mode.
        /// </summary>
        public float GetNextSpawnPredictionTime(float dayLength)
        {
	        return predictionMode != PredictionMode.Default
		        ? waveDynamicData.nextSpawnTime - predictionTimerOffset
		        : waveDynamicData.nextSpawnTime - dayLength;
        }

        public int GetUnitsCountTotal()
        {
            return unitsCountTotal;
        }

        public float GetNextSpawnTime()
        {
            return waveDynamicData.nextSpawnTime;
        }

        /// <summary>
        /// Restores a snapshot made by Save. The saved active wave id is looked up in mapping, and
        /// an id absent from it, such as the -1 that Save writes for an unmapped entity, gives
        /// Entity.Null.
        /// </summary>
        public WaveNative(WavesConfigSaved.WaveSaved wavesSaved, NativeParallelHashMap<int, Entity> mapping)
        {
	        waveId = wavesSaved.waveId;
	        waveType = wavesSaved.waveType;
	        spawnTime = wavesSaved.spawnTime;

	        predictionMode = wavesSaved.predictionMode;
	        predictionTimerOffset = wavesSaved.predictionTimerOffset;

	        notificationType = wavesSaved.notificationType;
	        
	        repeatMode = wavesSaved.repeatMode;
	        repeatCount = wavesSaved.repeatCount;
	        repeatInterval = wavesSaved.repeatInterval;

	        preserveSpawnPoint = wavesSaved.preserveSpawnPoint;
	        
	        //increase count
	        increaseCountMode = wavesSaved.increaseCountMode;
	        increaseCountInterval = wavesSaved.increaseCountInterval;
	        increaseCountWaveStart = wavesSaved.increaseCountWaveStart;
	        increaseCountWaveEnd = wavesSaved.increaseCountWaveEnd;
	        increaseCountMultiplier = wavesSaved.increaseCountMultiplier;

	        // Increase HP
	        increaseHealthMode = wavesSaved.increaseHealthMode;
	        increaseHealthInterval = wavesSaved.increaseHealthInterval;
	        increaseHealthWaveStart = wavesSaved.increaseHealthWaveStart;
	        increaseHealthPowerMultiplier = wavesSaved.increaseHealthPowerMultiplier;
	        
	        unitsCountTotal = wavesSaved.unitsCountTotal;
	        isFinalWave = wavesSaved.isFinalWave;
	        
	        waveDynamicData = new WaveDynamicData
	        {
		        nextSpawnTime = wavesSaved.waveDynamicData.nextSpawnTime,
		        countIncrease = wavesSaved.waveDynamicData.countIncrease,
		        healthIncrease = wavesSaved.waveDynamicData.healthIncrease,
		        spawnsCount = wavesSaved.waveDynamicData.spawnsCount,
		        activeWaveReference = mapping.ContainsKey(wavesSaved.waveDynamicData.activeWaveReferenceId)
			        ? mapping[wavesSaved.waveDynamicData.activeWaveReferenceId]
			        : Entity.Null
	        };

	        // Components are rebuilt from their own snapshots; unitsCountTotal was already taken
	        // from the snapshot above rather than summed again.
	        waveComponents = new UnsafeList<WaveComponentNative>(wavesSaved.waveComponents.Length, Allocator.Persistent);

            for (int i = 0; i < wavesSaved.waveComponents.Length; i++)
            {
	            WaveComponentNative waveComponentNative = new
		            WaveComponentNative(wavesSaved.waveComponents[i]);
	            waveComponents.AddNoResize(waveComponentNative);
            }
        }

        //Mapping -> EntityReference | in (Runtime wave active state)-> entity as is
        public WavesConfigSaved.WaveSaved Save(NativeParallelHashMap<Entity, Components.RawComponents.EntityMappingRef> mapping)
        {
	        // The active wave entity is stored as its referenceId from mapping, or as -1 when the
	        // entity has no entry, which includes Entity.Null unless the map holds it.
	        WavesConfigSaved.WaveSaved wavesSaved = new WavesConfigSaved.WaveSaved()
	        {
		        waveDynamicData = new WavesConfigSaved.WaveDynamicDataSaved()
		        {
			        countIncrease = waveDynamicData.countIncrease,
			        healthIncrease = waveDynamicData.healthIncrease,
			        spawnsCount = waveDynamicData.spawnsCount,
			        nextSpawnTime = waveDynamicData.nextSpawnTime,
			        activeWaveReferenceId = mapping.ContainsKey(waveDynamicData.activeWaveReference) ? mapping[waveDynamicData.activeWaveReference].referenceId : -1
		        },

		        waveId = waveId,
		        waveType = waveType,
		        spawnTime = spawnTime,

		        predictionMode = predictionMode,
		        predictionTimerOffset = predictionTimerOffset,
		        notificationType = notificationType,
		        
		        repeatMode = repeatMode,
		        repeatCount = repeatCount,
		        repeatInterval = repeatInterval,

		        preserveSpawnPoint = preserveSpawnPoint,
	        
		        //increase count
		        increaseCountMode = increaseCountMode,
		        increaseCountInterval = increaseCountInterval,
		        increaseCountWaveStart = increaseCountWaveStart,
		        increaseCountWaveEnd = increaseCountWaveEnd,
		        increaseCountMultiplier = increaseCountMultiplier,

		        // Increase HP
		        increaseHealthMode = increaseHealthMode,
		        increaseHealthInterval = increaseHealthInterval,
		        increaseHealthWaveStart = increaseHealthWaveStart,
		        increaseHealthPowerMultiplier = increaseHealthPowerMultiplier,
	        
		        unitsCountTotal = unitsCountTotal,
		        isFinalWave = isFinalWave,
	        
		        waveComponents = new WavesConfigSaved.WaveComponentSaved[waveComponents.Length]
	        };

	        // Each component saves its own unit entries and sub-waves, in list order.
	        for (int i = 0; i < waveComponents.Length; i++)
	        {
		        wavesSaved.waveComponents[i] = waveComponents[i].Save();
	        }

	        return wavesSaved;
        }

        /// <summary>
        /// Sandbox waves use fixed values for what the sandbox does not set: Major type, Default
        /// prediction with no offset (so HasPrediction is true), default notification, repeatCount
        /// 0, no count increase and no preserved spawn point. Health increase mode and interval are
        /// copied, but the multiplier and start are 0, so HealthIncreaseStarted is true from the
        /// first check when the wave repeats with a health mode set.
        /// </summary>
        public WaveNative(SandboxWave wave, bool finalWave)
        {
            waveId = wave.waveId;
            waveType = WaveType.Major;
            spawnTime = wave.spawnTime;

            predictionMode = PredictionMode.Default;
            predictionTimerOffset = 0.0f;

            notificationType = WaveNotificationType.Default;
            
            repeatMode = wave.repeatMode;
            repeatCount = 0;
            repeatInterval = wave.repeatInterval;

            preserveSpawnPoint = false;

            increaseCountMode = RepeatType.None;
            increaseCountInterval = 0;
            increaseCountWaveStart = 0;
            increaseCountWaveEnd = 0;
            increaseCountMultiplier = 0f;
			
            increaseHealthMode = wave.increaseHealthMode;
            increaseHealthInterval = wave.increaseHealthInterval;
            increaseHealthPowerMultiplier = 0f;
            increaseHealthWaveStart = 0;

            waveComponents = new UnsafeList<WaveComponentNative>(wave.waveComponents.Length, Allocator.Persistent);

            isFinalWave = finalWave;
            unitsCountTotal = 0;

            waveDynamicData = new WaveDynamicData
            {
                spawnsCount = 0,
                countIncrease = 0f,
                healthIncrease = 0,
                nextSpawnTime = spawnTime,
                activeWaveReference = Entity.Null
            };

            for (int i = 0; i < wave.waveComponents.Length; i++)
            {
                SandboxWaveComponent waveComponent = wave.waveComponents[i];
				// Only the component at the last index is flagged isLastSpawned; sandbox
				// components create no sub-waves that could carry the flag instead.
				WaveComponentNative
                    waveComponentNative = new WaveComponentNative(waveComponent, spawnTime, waveId, i == wave.waveComponents.Length - 1);

                waveComponents.AddNoResize(waveComponentNative);
                unitsCountTotal += waveComponentNative.GetUnitsCountTotal();
            }
        }
        
        public void Dispose()
        {
            // An uncreated list means nothing was allocated here, so there is nothing to release.
            if(!waveComponents.IsCreated) return;

            for (int i = 0; i < waveComponents.Length; i++)
            {
                // Each component releases its sub-waves and unit list before the list holding the
                // components is released.
                waveComponents[i].Dispose();
            }

            waveComponents.Dispose();
        }

        /// <summary>
        /// Editor-only rules: a repeating wave with a count increase mode set needs a non-zero
        /// count multiplier, and every wave needs at least one component.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        void Validator(Wave wave)
        {
            if (wave.repeatMode != RepeatType.None && wave.increaseCountMultiplier == 0f &&
                wave.increaseCountMode != RepeatType.None)
	            throw new ArgumentException(
		            $"Incorrect Wave! Increase count mode have been enabled but increase count multiplier is 0! Wave Id ({waveId})");

            if (wave.waveComponents.Length == 0)
	            throw new ArgumentException(
		            $"Incorrect Wave! Wave without components! Wave Id ({waveId})");
        }
        
        /// <summary>
        /// Editor-only check that throws when the component list was never allocated or has been
        /// disposed on this instance.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        void SafetyCheck()
        {
            if (!waveComponents.IsCreated)
                throw new NullReferenceException($"Wave not initialized properly! Or already been disposed! Wave Id ({waveId})");
        }
    }
}
