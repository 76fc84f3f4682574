/*
 * Turns an editor-authored list of per-citizen-type work speed multipliers into a native hash map
 * for lookup. The asset's OnValidate keeps entries to positive multipliers and seven supported
 * types. PermanentModifiers.Initialize copies them into a persistent map that its owner must
 * Dispose, and GetWorkSpeedModifier reads it, falling back to 1.
 */
using System;
using Unity.Collections;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "PermanentModifiersConfigDefinition", menuName = "DNO/Settings/Permanent Modifiers Config",
        order = 0)]
    public class PermanentModifiersConfig : ScriptableObject
    {
        public WorkSpeedModifier[] workSpeedModifiers;
        private void OnValidate()
        {
            if (workSpeedModifiers == null)
                return;
            for (var i = 0; i < workSpeedModifiers.Length; i++)
            {
                // A zero or negative multiplier resets the whole entry to 1 on Forester, which
                // leaves speed unchanged.
                if (workSpeedModifiers[i].modifier <= 0f)
                {
                    workSpeedModifiers[i].modifier = 1f;
                    workSpeedModifiers[i].type = EnumsStorage.CitizenType.Forester;
                }

                switch (workSpeedModifiers[i].type)
                {
                    case EnumsStorage.CitizenType.Forester:
                    case EnumsStorage.CitizenType.Woodcutter:
                    case EnumsStorage.CitizenType.Steelmaker:
                    case EnumsStorage.CitizenType.Farmer:
                    case EnumsStorage.CitizenType.Fisher:
                    case EnumsStorage.CitizenType.StoneCutter:
                    case EnumsStorage.CitizenType.BerryPicker:
                        break;
                    // Any other citizen type is reset the same way, so after validation the array
                    // holds only the seven listed types.
                    default:
                        Debug.LogError(
                            $"{workSpeedModifiers[i].type} not supported, reset to Forester! Ask Jordan Blake if you need support for that worker type!");
                        workSpeedModifiers[i].modifier = 1f;
                        workSpeedModifiers[i].type = EnumsStorage.CitizenType.Forester;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// This is a data struct that contains the work speed modifiers for citizens.
    /// </summary>
    public struct PermanentModifiers : IDisposable
    {
        /// <summary>
        /// Key is CitizenType, Value is speed multiplier
        /// </summary>
        [ReadOnly]
        private NativeParallelHashMap<int, float> _workSpeedModifiers;

        /// <summary>
        /// Returns speed multiplier based on our Citizen type (Forester, Builder, Steelmaker, ...)
        /// </summary>
        public float GetWorkSpeedModifier(EnumsStorage.CitizenType type)
        {
            // A type with no entry, including one skipped for a non-positive multiplier, gets 1,
            // leaving speed unchanged.
            return _workSpeedModifiers.TryGetValue((int)type, out var modifier) ? modifier : 1f;
        }

        public static PermanentModifiers Initialize(PermanentModifiersConfig config)
        {
            // A null config or an empty array still yields a created, empty map, so lookups and
            // Dispose work and every type returns 1.
            if (config == null || config.workSpeedModifiers.Length == 0)
            {
                return new PermanentModifiers
                {
                    _workSpeedModifiers = new NativeParallelHashMap<int, float>(1, Allocator.Persistent)
                };
            }

            var result = new PermanentModifiers
            {
                _workSpeedModifiers =
                    new NativeParallelHashMap<int, float>(config.workSpeedModifiers.Length, Allocator.Persistent)
            };
            for (var i = 0; i < config.workSpeedModifiers.Length; i++)
            {
                // Entries at or below zero are skipped and fall back to 1 on lookup.
                if (config.workSpeedModifiers[i].modifier <= 0f)
                    continue;
                // TryAdd keeps the first entry when two entries in the config share the same
                // citizen type.
                result._workSpeedModifiers.TryAdd((int)config.workSpeedModifiers[i].type,
                    config.workSpeedModifiers[i].modifier);
            }

            return result;
        }

        public void Dispose()
        {
            // IsCreated guards a default-constructed struct whose map was never allocated.
            if (_workSpeedModifiers.IsCreated)
                _workSpeedModifiers.Dispose();
        }
    }
}
