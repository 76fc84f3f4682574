/*
 * Turns designer-edited disaster schedules into unmanaged data and back, and works out when each
 * disaster starts, ends and repeats. A DisastersConfig asset, or a DisastersConfigSaved loaded
 * from a save, is copied entry by entry into DisastersConfigNative, a persistently allocated
 * NativeArray of DisasterNative that the holder must Dispose. DisasterNative.Save and
 * DisastersConfigNative.Save copy the same five fields back into DisastersConfigSaved. The timing
 * methods treat a repeating disaster as cycles of length duration + repeatInterval that begin at
 * startTime. A frame passes its previous and current elapsed times so each start or end fires in
 * exactly one frame.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "DisastersConfigDefinition",
        menuName = "DNO/Settings/Disasters Config", order = 0)]
    public class DisastersConfig : ScriptableObject
    {
        /// <summary>
        /// Entries are copied in array order into DisastersConfigNative, so indices match between
        /// the asset and the native copy; a null array throws when that constructor reads its
        /// Length.
        /// </summary>
        public Disaster[] disasters;
    }

    /// <summary>
    /// With the defaults, duration 1 and repeatInterval 1, a repeating disaster runs in cycles of
    /// length 2.
    /// </summary>
    [Serializable]
    public class Disaster
    {
        /// <summary>
        /// When false, every timing method sets repeatInterval to 0 or, in GetNextSpawnTime,
        /// returns early, so only the occurrence at startTime counts.
        /// </summary>
        public bool repeat;
        public DisasterType type = DisasterType.DeadlyCold;
        public float startTime;
        public float duration = 1f;
        /// <summary>
        /// This is the gap after a disaster ends, not the period; the period is duration +
        /// repeatInterval.
        /// </summary>
        public float repeatInterval = 1f;
    }

    /// <summary>
    /// Owns a NativeArray allocated with Allocator.Persistent. Copies of this struct point at the
    /// same buffer, so Dispose exactly one of them.
    /// </summary>
    [Serializable]
    public struct DisastersConfigNative : IDisposable
    {
        public NativeArray<DisasterNative> disasters;


        public bool IsCreated => disasters.IsCreated;

        public DisastersConfigNative (DisastersConfig config)
        {
            // Persistent memory is not freed automatically; Dispose must be called when the config
            // is no longer needed.
            disasters = new NativeArray<DisasterNative>(config.disasters.Length, Allocator.Persistent);

            for (var i = 0; i < config.disasters.Length; i++)
            {
                disasters[i] = new DisasterNative(config.disasters[i]);
            }
        }

        public DisastersConfigNative (DisastersConfigSaved config)
        {
            disasters = new NativeArray<DisasterNative>(config.disasters.Length, Allocator.Persistent);

            for (var i = 0; i < config.disasters.Length; i++)
            {
                disasters[i] = new DisasterNative(config.disasters[i]);
            }
        }

        /// <summary>
        /// Builds a managed copy that can be serialized; floatAdditionalData on each saved entry
        /// stays at its default.
        /// </summary>
        public DisastersConfigSaved Save ()
        {
            var save = new DisastersConfigSaved()
            {
                disasters = new DisastersConfigSaved.DisasterSaved[disasters.Length]
            };

            for (var i = 0; i < disasters.Length; i++)
            {
                save.disasters[i] = disasters[i].Save();
            }

            return save;
        }

        public void Dispose ()
        {
            // The guard makes Dispose do nothing on a default instance or on the same variable
            // after it has already been disposed.
            if (disasters.IsCreated)
            {
                disasters.Dispose();
            }
        }
    }

    /// <summary>
    /// Has only value-type fields, so it can be stored in a NativeArray. Its static timing
    /// overloads take every field as a parameter, so they can run without an instance.
    /// </summary>
    [Serializable]
    public struct DisasterNative
    {
        public bool repeat;
        public DisasterType type;
        public float startTime;
        public float duration;
        public float repeatInterval;

        public DisasterNative (Disaster disaster)
        {
            repeat = disaster.repeat;
            type = disaster.type;
            startTime = disaster.startTime;
            duration = disaster.duration;
            repeatInterval = disaster.repeatInterval;
        }

        public DisasterNative (DisastersConfigSaved.DisasterSaved disaster)
        {
            repeat = disaster.repeat;
            type = disaster.type;
            startTime = disaster.startTime;
            duration = disaster.duration;
            repeatInterval = disaster.repeatInterval;
        }

        public DisastersConfigSaved.DisasterSaved Save ()
        {
            return new DisastersConfigSaved.DisasterSaved()
            {
                repeat = repeat,
                type = type,
                startTime = startTime,
                duration = duration,
                repeatInterval = repeatInterval
            };
        }

        public bool ShouldSpawn (float elapsedTime, float previousElapsedTime) =>
            ShouldSpawn(elapsedTime, previousElapsedTime, startTime, duration, repeatInterval, repeat);

        /// <summary>
        /// Finds the start time of the current cycle and reports whether it falls in
        /// (previousElapsedTime, elapsedTime]. Example: startTime 10, duration 5, repeatInterval
        /// 15, repeating: repeatTime 20; elapsed 31 gives sub 21, floor(21/20)=1, cycle start 30;
        /// with previous 29, 29 &lt; 30 &lt;= 31 returns true.
        /// </summary>
        public static bool ShouldSpawn (float elapsedTime, float previousElapsedTime, float startTime, float duration,
                                        float repeatInterval, bool repeat)
        {
            if (!repeat)
            {
                repeatInterval = 0f;
            }

            var lastSpawnTime = startTime;

            var repeatTime = duration + repeatInterval;
            // Clamping to 0 keeps the cycle start at startTime before the first cycle. A
            // non-repeating disaster uses sub 0, so it can only fire on the frame that crosses
            // startTime.
            var sub = repeat ? math.max(0f, elapsedTime - lastSpawnTime) : 0f;
            lastSpawnTime += math.floor(sub / repeatTime) * repeatTime;

            // The window is open at previous and closed at elapsed, so a start that falls exactly
            // on a frame time fires only once.
            return previousElapsedTime < lastSpawnTime && lastSpawnTime <= elapsedTime;
        }

        public bool ShouldEnd (float elapsedTime, float previousElapsedTime) =>
            ShouldEnd(elapsedTime, previousElapsedTime, startTime, duration, repeatInterval, repeat);

        /// <summary>
        /// Same as ShouldSpawn, but it measures from each cycle's end (startTime + duration).
        /// Example: startTime 10, duration 5, interval 15: first end 15; elapsed 36 gives sub 21,
        /// one cycle, end 35; with previous 34, 34 &lt;= 35 &lt; 36 returns true.
        /// </summary>
        public static bool ShouldEnd (float elapsedTime, float previousElapsedTime, float startTime, float duration,
                                      float repeatInterval, bool repeat)
        {
            if (!repeat)
            {
                repeatInterval = 0f;
            }

            var lastSpawnTime = startTime + duration;

            var repeatTime = duration + repeatInterval;
            var sub = repeat ? math.max(0f, elapsedTime - lastSpawnTime) : 0f;
            lastSpawnTime += math.floor(sub / repeatTime) * repeatTime;

            // Unlike ShouldSpawn, the window here is [previousElapsedTime, elapsedTime): an end
            // exactly at the previous time still fires, one exactly at the current time waits a
            // frame.
            return previousElapsedTime <= lastSpawnTime && lastSpawnTime < elapsedTime;
        }

        public float GetLastSpawnTime (float elapsedTime) =>
            GetLastSpawnTime(elapsedTime, startTime, duration, repeatInterval, repeat);

        /// <summary>
        /// Unlike ShouldSpawn, elapsedTime - startTime is not clamped, so a time before startTime
        /// gives an earlier value. Example: startTime 10, repeatTime 20, elapsed 5: floor(-0.25) =
        /// -1, result -10.
        /// </summary>
        public static float GetLastSpawnTime (float elapsedTime, float startTime, float duration,
                                              float repeatInterval, bool repeat)
        {
            if (!repeat)
            {
                repeatInterval = 0f;
            }

            var lastSpawnTime = startTime;

            var repeatTime = duration + repeatInterval;
            float sub = elapsedTime - startTime;
            lastSpawnTime += math.floor(sub / repeatTime) * repeatTime;

            return lastSpawnTime;
        }

        public float GetNextSpawnTime (float elapsedTime) =>
            GetNextSpawnTime(elapsedTime, startTime, duration, repeatInterval, repeat);

        /// <summary>
        /// Returns startTime before the first occurrence and -1 for a non-repeating disaster once
        /// it has started. Otherwise it returns the start of the following cycle. Example:
        /// startTime 10, duration 5, interval 15, elapsed 31: floor(21/20)+1 = 2, result 50.
        /// </summary>
        public static float GetNextSpawnTime (float elapsedTime, float startTime, float duration,
                                              float repeatInterval, bool repeat)
        {
            if (elapsedTime < startTime)
            {
                return startTime;
            }

            if (!repeat)
            {
                return -1f;
            }

            var lastSpawnTime = startTime;

            var repeatTime = duration + repeatInterval;
            var sub = math.max(0f, elapsedTime - startTime);
            lastSpawnTime += (math.floor(sub / repeatTime) + 1) * repeatTime;

            return lastSpawnTime;
        }

        /// <summary>
        /// Counts cycle starts up to elapsedTime, including the one at startTime. Example:
        /// startTime 10, repeatTime 20, elapsed 31 gives floor(1.05)+1 = 2; elapsed 5 gives
        /// floor(-0.25)+1 = 0, and math.max keeps earlier times at 0.
        /// </summary>
        private static int GetSpawnsCount (float elapsedTime, float startTime, float duration,
                                           float repeatInterval, bool repeat)
        {
            if (!repeat)
            {
                repeatInterval = 0f;
            }

            var repeatTime = duration + repeatInterval;
            float sub = elapsedTime - startTime;
            return math.max(0, (int)math.floor(sub / repeatTime) + 1);
        }

        /// <summary>
        /// Forwards to the private static int overload; the whole-number count comes back as a
        /// float.
        /// </summary>
        public float GetSpawnsCount (float elapsedTime) =>
            GetSpawnsCount(elapsedTime, startTime, duration, repeatInterval, repeat);
    }

    /// <summary>
    /// Managed, serializable mirror of DisastersConfigNative, used for save data and for rebuilding
    /// the native config.
    /// </summary>
    [Serializable]
    public class DisastersConfigSaved
    {
        public DisasterSaved[] disasters;

        [Serializable]
        public class DisasterSaved
        {
            public bool repeat;
            public DisasterType type;
            public float startTime;
            public float duration;
            public float repeatInterval;
            /// <summary>
            /// None of the conversions in this file read or write this field.
            /// </summary>
            public float4 floatAdditionalData;
        }
    }
}
