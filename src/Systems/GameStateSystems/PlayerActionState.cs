/*
 * Tracks which player actions are allowed, restricted or bound to grid slots, all kept in native
 * containers. Actions are keyed by a PlayerActionCallback that pairs an action type with an int
 * parameter, and the parameterless overloads always use -1. Availability is a set of such keys,
 * while restrictions map keys to flags that build up through bitwise OR. Four maps bind grid
 * indices to callbacks for plain, hold, alternative and press input, and hold bindings also store
 * a step time per index. Build the struct with the allocator constructor and call Dispose when
 * done.
 */
using System;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Collections;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Systems.GameStateSystems
{
    [Serializable]
    public struct PlayerActionState : IDisposable
    {
        /// <summary>
        /// Private, so entries go in only through AddAvailable, which skips keys that are already
        /// present.
        /// </summary>
        private NativeParallelHashSet<PlayerActionCallback> _availableCallbacks;
        /// <summary>
        /// A key missing from this map is unrestricted, and GetRestriction reports it as Non.
        /// </summary>
        public NativeParallelHashMap<PlayerActionCallback, ActionRestrictionType> ActionRestrictions;
        public NativeParallelHashMap<int, PlayerActionCallback> GridMap;
        public NativeParallelHashMap<int, PlayerActionCallback> GridHoldMap;
        /// <summary>
        /// Indexed directly by grid slot rather than hashed, so hold indices must fall in 0 to 15;
        /// ClearGridActions leaves these times in place until a slot is written again.
        /// </summary>
        public NativeArray<float> GridHoldTimerMap;
        public NativeParallelHashMap<int, PlayerActionCallback> GridAlternativeMap;
        public NativeParallelHashMap<int, PlayerActionCallback> GridPressMap;

        public PlayerActionState(Allocator allocator)
        {
            // Counts the declared values of PlayerActionType so the set and restriction map start
            // with room for 16 keys per action type; for example, 10 action types give an initial
            // capacity of 160.
            var enumLength = Enum.GetValues(typeof(PlayerActionType)).Length;
            _availableCallbacks = new NativeParallelHashSet<PlayerActionCallback>(enumLength * 16, allocator);
            ActionRestrictions = new NativeParallelHashMap<PlayerActionCallback, ActionRestrictionType>(enumLength * 16, allocator);
            // The grid maps start with 16 slots, matching the length of the hold timer array.
            GridMap = new NativeParallelHashMap<int, PlayerActionCallback>(16, allocator);
            GridHoldMap = new NativeParallelHashMap<int, PlayerActionCallback>(16, allocator);
            GridAlternativeMap = new NativeParallelHashMap<int, PlayerActionCallback>(16, allocator);
            GridPressMap = new NativeParallelHashMap<int, PlayerActionCallback>(16, allocator);
            // ClearMemory makes every hold time start at 0.
            GridHoldTimerMap = new NativeArray<float>(16, allocator, NativeArrayOptions.ClearMemory);
        }

        public void Dispose()
        {
            // The IsCreated checks let Dispose run on a default struct whose containers were never
            // allocated.
            if (_availableCallbacks.IsCreated) _availableCallbacks.Dispose();
            if (ActionRestrictions.IsCreated) ActionRestrictions.Dispose();
            if (GridMap.IsCreated) GridMap.Dispose();
            if (GridHoldMap.IsCreated) GridHoldMap.Dispose();
            if (GridAlternativeMap.IsCreated) GridAlternativeMap.Dispose();
            if (GridPressMap.IsCreated) GridPressMap.Dispose();
            if (GridHoldTimerMap.IsCreated) GridHoldTimerMap.Dispose();
        }

        public void ClearAvailableRestriction() => _availableCallbacks.Clear();
        public void ClearRestriction() => ActionRestrictions.Clear();

        /// <summary>
        /// Empties all four binding maps so the grid bindings can be rebuilt from scratch.
        /// </summary>
        public void ClearGridActions()
        {
            GridMap.Clear();
            GridHoldMap.Clear();
            GridAlternativeMap.Clear();
            GridPressMap.Clear();
        }
        
        /// <summary>
        /// Assigning through the indexer replaces any callback already bound to the index instead
        /// of failing on a duplicate key.
        /// </summary>
        public void AddGridAction(int index, PlayerActionCallback callback) => GridMap[index] = callback;
        public void AddHoldGridAction(int index, PlayerActionCallback callback, float holdStepTime)
        {
            GridHoldMap[index] = callback;
            GridHoldTimerMap[index] = holdStepTime;
        }
        public void AddAlternativeGridAction(int index, PlayerActionCallback callback) => GridAlternativeMap[index] = callback;
        public void AddPressGridAction(int index, PlayerActionCallback callback) => GridPressMap[index] = callback;
        
        public bool HasGridAction(int index) => GridMap.ContainsKey(index);
        public bool HasHoldAction(int index) => GridHoldMap.ContainsKey(index);
        public bool HasAlternativeGridAction(int index) => GridAlternativeMap.ContainsKey(index);
        public bool HasPressGridAction(int index) => GridPressMap.ContainsKey(index);
        
        /// <summary>
        /// The getters read by key, so callers check the matching Has method first; reading a
        /// missing key through the indexer throws.
        /// </summary>
        public PlayerActionCallback GetGridAction(int index) => GridMap[index];
        public PlayerActionCallback GetGridHoldAction(int index) => GridHoldMap[index];
        public float GetGridHoldTime(int index) => GridHoldTimerMap[index];
        public PlayerActionCallback GetGridAlternativeAction(int index) => GridAlternativeMap[index];
        public PlayerActionCallback GetGridPressAction(int index) => GridPressMap[index];

        /// <summary>
        /// Records the restriction under parameter -1, so it matches only lookups made with -1 and
        /// not the same action with a real parameter.
        /// </summary>
        public void AddRestriction(PlayerActionType actionType, ActionRestrictionType restrictionType) => AddRestriction(actionType, -1, restrictionType);

        public void AddRestriction(PlayerActionType actionType, int parameter, ActionRestrictionType restrictionType)=> AddRestriction(new PlayerActionCallback(actionType, parameter), restrictionType);
        
        /// <summary>
        /// A new key stores the flags as given, while an existing key ORs the new flags into the
        /// stored ones, so separate calls add up and never clear earlier flags.
        /// </summary>
        public void AddRestriction(PlayerActionCallback callback, ActionRestrictionType restrictionType)
        {
            if (!ActionRestrictions.ContainsKey(callback))
            {
                ActionRestrictions.Add(callback, restrictionType);
            }
            else
            {
                ActionRestrictions[callback] = ActionRestrictions[callback] | restrictionType;
            }
        }
        
        public void AddAvailable(PlayerActionCallback callback)
        {
            if(!_availableCallbacks.Contains(callback))
            {
                _availableCallbacks.Add(callback);
            }
        }

        public void AddAvailable(PlayerActionType actionType) => AddAvailable(new PlayerActionCallback(actionType, -1));

        public void AddAvailable(PlayerActionType actionType, int parameter) => AddAvailable(new PlayerActionCallback(actionType, parameter));

        /// <summary>
        /// Unboxing the enum straight to int needs an enum whose underlying type is int; any other
        /// underlying type throws InvalidCastException at run time.
        /// </summary>
        public void AddAvailable<T>(PlayerActionType actionType, T parameter) where T : struct, Enum, IConvertible => AddAvailable(new PlayerActionCallback(actionType, (int)(object)parameter));

        /// <summary>
        /// Checks only whether a key is present, not which flags it carries.
        /// </summary>
        public bool IsRestricted(PlayerActionCallback actionCallback) => ActionRestrictions.ContainsKey(actionCallback);

        public bool IsRestricted(PlayerActionType actionType, int parameter) => IsRestricted(new PlayerActionCallback(actionType, parameter));

        public bool IsRestricted(PlayerActionType actionType) => IsRestricted(new PlayerActionCallback(actionType, -1));

        public ActionRestrictionType GetRestriction(PlayerActionCallback actionCallback)
        {
            if (ActionRestrictions.ContainsKey(actionCallback)) return ActionRestrictions[actionCallback];
            else return ActionRestrictionType.Non;
        }

        /// <summary>
        /// Matches only the -1 entry, so an action made available solely with specific parameters
        /// returns false here.
        /// </summary>
        public bool IsAvailable(PlayerActionType actionType) => _availableCallbacks.Contains(new PlayerActionCallback(actionType, -1));

        public bool IsAvailable(PlayerActionId actionId, int parameter) => IsAvailable(actionId.ActionType, parameter);
        public bool IsAvailable(PlayerActionType actionType, int parameter) => _availableCallbacks.Contains(new PlayerActionCallback(actionType, parameter));

        /// <summary>
        /// Passes the callback's action type and parameter on to the lookup by type and parameter.
        /// </summary>
        public bool IsAvailable(PlayerActionCallback callback) => IsAvailable(callback.ActionId, callback.Parameter);

        public bool IsAvailable<T>(PlayerActionType actionType, T parameter) where T : struct, Enum, IConvertible => _availableCallbacks.Contains(new PlayerActionCallback(actionType, (int)(object)parameter));
    }
}
