/*
 * Changes a unit's fight state only through a begin, edit, end and finalize sequence. A system
 * builds an Accessor from its SystemBase, and BeginStateSwitch returns a copy whose pending mask
 * is seeded from the current one. AddState and RemoveState edit that copy, and EndStateSwitch
 * stores it and raises the flag. The Resolver later reads the flag, and FinalizeStateSwitch
 * returns the value with the pending mask promoted.
 */
using Systems;
using System;
using Utility;
using UnityEngine;
using Unity.Collections;
using Unity.Entities;
using Systems.FightSystems;
using Utility.EnumsStorage;

namespace Components.RawComponents.FightComponents
{
    /// <summary>
    /// Bit-mask fight state updated in two phases. _newStateMask collects the pending change, and
    /// _switchInProgress marks it as written. The resolver later moves it into the current mask.
    /// </summary>
    [Serializable]
    public struct UnitFightState : IComponentData
    {
        [SerializeField] private UnitFightStates _currentStateMask;
        [SerializeField] private UnitFightStates _newStateMask;
        private bool _switchInProgress;

        public UnitFightState(UnitFightStates currentStateMask)
        {
            _currentStateMask = currentStateMask;
            _newStateMask = UnitFightStates.None;
            _switchInProgress = false;
        }
        
        /// <summary>
        /// Bits in the current mask that are missing from the pending one; e.g. current 0b0110 and
        /// pending 0b0011 give removed 0b0100, and AddedStates gives 0b0001. Both only mean
        /// something before finalization resets the pending mask to None.
        /// </summary>
        public UnitFightStates RemovedStates => _currentStateMask & ~_newStateMask;
        public UnitFightStates AddedStates => _newStateMask & ~_currentStateMask;

        /// <summary>
        /// Edits touch only the pending mask, which is None after construction or finalization;
        /// without BeginStateSwitch first, an AddState would end up replacing every current bit.
        /// </summary>
        public void AddState(UnitFightStates stateMask) => SetNewState(_newStateMask | stateMask);

        public void RemoveState(UnitFightStates stateMask) => SetNewState(_newStateMask & ~stateMask);
        public bool HasInCurrentState (UnitFightStates stateMask) => _currentStateMask.Has(stateMask);
        public bool HasInNewState (UnitFightStates stateMask) => _newStateMask.Has(stateMask);
        public bool Equals(UnitFightStates stateMask) => _currentStateMask == stateMask;

        private void SetNewState(UnitFightStates newStateMask) => _newStateMask = newStateMask;

        public UnitFightStates GetCurrentState(GameWorldLoaderSystem gameWorldLoaderSystem) => _currentStateMask;
        

        #region Accessor/Resolver

        public struct Accessor
        {
            /// <summary>
            /// Lets parallel jobs write entries for entities other than the one being processed, so
            /// each entity must be written by only one job thread at a time.
            /// </summary>
            [NativeDisableParallelForRestriction]
            private ComponentDataFromEntity<UnitFightState> _unitFightStateData;

            /// <summary>
            /// readAccess is passed as the read-only flag, so the default false gives a writable
            /// lookup, which the store in EndStateSwitch needs.
            /// </summary>
            public static Accessor InitializeAccessor(SystemBase system, bool readAccess = false) =>
                new Accessor
                {
                    _unitFightStateData = system.GetComponentDataFromEntity<UnitFightState>(readAccess)
                };

            public bool StateSwitchInProgress(Entity e) =>
                _unitFightStateData[e]._switchInProgress;

            /// <summary>
            /// Returns a copy, so nothing is stored until EndStateSwitch; if a switch is already in
            /// progress, its unresolved pending mask is overwritten with the current one, so check
            /// StateSwitchInProgress first.
            /// </summary>
            public UnitFightState BeginStateSwitch(Entity e)
            {
                var state = _unitFightStateData[e];
                state._newStateMask =  _unitFightStateData[e]._currentStateMask;
                return state;
            }

            /// <summary>
            /// Skips the write when nothing changed, so no switch is marked as in progress. A
            /// written switch is in progress even when the edits leave the mask empty.
            /// </summary>
            public void EndStateSwitch(Entity e, ref UnitFightState state, bool ignoreSameMaskCheck = false)
            {
                if (ignoreSameMaskCheck || state._currentStateMask != state._newStateMask)
                {
                    state._switchInProgress = true;
                    _unitFightStateData[e] = state;
                }
            }
        }
        
        public struct Resolver
        {
            public static Resolver InitializeResolver(UnitsFightStateSwitchSystem stateSwitchSystem) =>
                new Resolver
                {
                    
                };
            
            public bool StateSwitchInProgress(UnitFightState state) =>
                state._switchInProgress;

            /// <summary>
            /// Works on and returns a copy that the caller must store, or the entity keeps the flag
            /// set; e.g. current 0b0110 with pending 0b0011 becomes current 0b0011, pending None
            /// and flag false.
            /// </summary>
            public UnitFightState FinalizeStateSwitch(UnitFightState state)
            {
                state._currentStateMask = state._newStateMask;
                state._newStateMask = UnitFightStates.None;
                state._switchInProgress = false;
                return state;
            }
        }
        #endregion
    }


}
