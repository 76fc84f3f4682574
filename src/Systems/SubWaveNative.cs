/*
 * Holds one sub-wave of a wave as unmanaged data: fixed identity fields, a mutable spawn time
 * inside subWaveDynamicData, and a persistent UnsafeList of unit entries. An instance is built
 * from a ScriptableObject definition, from a saved record, or by re-timing an existing instance
 * against a new parent spawn time. Save turns it back into a saved record that holds a managed
 * array copy of the units. The native list is owned by this struct and must be released with
 * Dispose.
 */
using System;
using System.Diagnostics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Systems
{
    [Serializable]
    public struct SubWaveNative : IDisposable
    {
        /// <summary>
        /// Mutable part of the sub-wave; the shown code only sets nextSpawnTime in it, and the copy
        /// constructor, Save and the saved-record constructor all carry it over whole.
        /// </summary>
        public SubWaveDynamicData subWaveDynamicData;

        public readonly int subWaveId;
        public readonly int parentComponentId;
        public readonly int parentWaveId;

        public readonly float spawnOffset;

        public readonly int unitsCountTotal;
        public readonly bool isLastSpawned;
        /// <summary>
        /// Persistent native list; struct copies share its buffer, so only one holder may Dispose
        /// it.
        /// </summary>
        public UnsafeList<WaveUnitsData> unitsInWave;

        public SubWaveNative(ScriptableObjectDefinitions.SubWave subWave, float parentSpawnTime, int parentComponentId, int parentWaveId, bool isLastSpawned)
        {
            this.parentComponentId = parentComponentId;
            this.parentWaveId = parentWaveId;
            this.isLastSpawned = isLastSpawned;

            subWaveId = subWave.subWaveId;
            spawnOffset = subWave.spawnOffset;

            // A struct constructor must assign every field before a member of a field can be set,
            // so defaults come first and the real values are filled in below.
            unitsCountTotal = 0;
            unitsInWave = default;
            subWaveDynamicData = default;
            // The spawn time is absolute: a parent spawning at 30 with a spawnOffset of 5 gives a
            // nextSpawnTime of 35.
            subWaveDynamicData.nextSpawnTime = parentSpawnTime + spawnOffset;

            // Capacity equals the definition's entry count, so AddNoResize never overflows;
            // unitsCountTotal sums each entry's count, e.g. entries of 3 and 4 units give 7.
            unitsInWave = new UnsafeList<WaveUnitsData>(subWave.unitsInWave.Length, Allocator.Persistent);
            for (var i = 0; i < subWave.unitsInWave.Length; i++)
            {
                var unitData = subWave.unitsInWave[i];
                unitsInWave.AddNoResize(unitData);
                unitsCountTotal += unitData.count;
            }
        }

        /// <summary>
        /// Re-times an existing sub-wave for a new parent spawn time and keeps every other value;
        /// unitsInWave is the same list, not a new allocation, so the result and the source share
        /// one buffer.
        /// </summary>
        public SubWaveNative(SubWaveNative subWave, float parentSpawnTime)
        {
            parentComponentId = subWave.parentComponentId;
            parentWaveId = subWave.parentWaveId;
            isLastSpawned = subWave.isLastSpawned;

            subWaveId = subWave.subWaveId;
            spawnOffset = subWave.spawnOffset;

            unitsCountTotal = subWave.unitsCountTotal;
            unitsInWave = subWave.unitsInWave;
            subWaveDynamicData = subWave.subWaveDynamicData;
            subWaveDynamicData.nextSpawnTime = parentSpawnTime + spawnOffset;
        }

        public int GetUnitsCountTotal()
        {
            return unitsCountTotal;
        }

        public float GetNextSpawnTime()
        {
            return subWaveDynamicData.nextSpawnTime;
        }

        public SubWaveNative(Utility.WavesConfigSaved.SubWaveSaved subWaveSaved)
        {
            subWaveDynamicData = subWaveSaved.subWaveDynamicData;
            subWaveId = subWaveSaved.subWaveId;
            parentComponentId = subWaveSaved.parentComponentId;
            parentWaveId = subWaveSaved.parentWaveId;
            spawnOffset = subWaveSaved.spawnOffset;

            unitsCountTotal = subWaveSaved.unitsCountTotal;
            isLastSpawned = subWaveSaved.isLastSpawned;

            // Rebuilds the native list from the saved array with exact capacity; unitsCountTotal
            // is taken from the record, not recomputed from the entries.
            unitsInWave = new UnsafeList<WaveUnitsData>(subWaveSaved.unitsInWave.Length, Allocator.Persistent);
            for(var i = 0; i < subWaveSaved.unitsInWave.Length; i++)
            {
                unitsInWave.AddNoResize(subWaveSaved.unitsInWave[i]);
            }
        }

        public Utility.WavesConfigSaved.SubWaveSaved Save()
        {
            // The saved record gets its own managed array, so it stays readable after this struct
            // is disposed.
            var subWaveSaved = new Utility.WavesConfigSaved.SubWaveSaved
            {
                subWaveDynamicData = subWaveDynamicData,
                subWaveId = subWaveId,
                parentComponentId = parentComponentId,
                parentWaveId = parentWaveId,
                spawnOffset = spawnOffset,
                unitsCountTotal = unitsCountTotal,
                isLastSpawned = isLastSpawned,
                unitsInWave = new WaveUnitsData[unitsInWave.Length]
            };

            for(var i = 0; i < unitsInWave.Length; i++)
            {
                subWaveSaved.unitsInWave[i] = unitsInWave[i];
            }

            return subWaveSaved;
        }

        public void Dispose()
        {
            // The IsCreated check lets Dispose run on a default instance that never allocated a
            // list.
            if (unitsInWave.IsCreated)
            {
                unitsInWave.Dispose();
            }
        }

        /// <summary>
        /// With Conditional, calls to this method exist only in builds that define UNITY_EDITOR; it
        /// rejects a definition with a zero spawnOffset or with no unit entries.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void Validator(ScriptableObjectDefinitions.SubWave subWave)
        {
            if(subWave.spawnOffset == 0)
            {
                throw new ArgumentException($"Sub Wave offset is 0! Use wave component for spawn units at wave spawn time! Sub Wave Id ({subWaveId}) -> Wave Component Id ({parentComponentId}) -> Wave Id ({parentWaveId})");
            }

            if(subWave.unitsInWave.Length == 0)
            {
                throw new ArgumentException($"Incorrect Sub Wave! Sub Wave without units! Sub Wave Id ({subWaveId}) -> Wave Component Id ({parentComponentId}) -> Wave Id ({parentWaveId})");
            }
        }

        /// <summary>
        /// Also limited to UNITY_EDITOR builds; it throws when the unit list was never allocated or
        /// has been disposed.
        /// </summary>
        [Conditional("UNITY_EDITOR")]
        private void SafetyCheck()
        {
            if(!unitsInWave.IsCreated)
            {
                throw new NullReferenceException($"Sub Wave not initialized properly! Or already been disposed! Sub Wave Id ({subWaveId}) -> Wave Component Id ({parentComponentId}) -> Wave Id ({parentWaveId})");
            }
        }
    }
}
