/*
 * Collects player actions as a multi-map from action id to parameters, so one action can be added
 * several times with different or repeated parameters. Clear empties it for reuse, and Dispose
 * frees the native storage.
 */
using System;
using Unity.Collections;

namespace Systems.InputSystems.PlayerActionGroups
{
    [Serializable]
    public struct PlayerActionContainer : IDisposable
    {
        private NativeParallelMultiHashMap<PlayerActionId, int> _playerActions;

        /// <summary>
        /// Returns a copy of the map handle that shares the same native storage, so later additions
        /// are visible through it.
        /// </summary>
        public NativeParallelMultiHashMap<PlayerActionId, int> PlayerActions => _playerActions;

        public PlayerActionContainer(Allocator allocator)
        {
            _playerActions = new NativeParallelMultiHashMap<PlayerActionId, int>(1024, allocator);
        }

        public void Add(PlayerActionCallback actionCallback)
        {
            _playerActions.Add(actionCallback.ActionId, actionCallback.Parameter);
        }

        public void Add(PlayerActionId actionId, int parameter = -1)
        {
            _playerActions.Add(actionId, parameter);
        }

        public void Add(PlayerActionType actionType, int parameter = -1)
        {
            _playerActions.Add((PlayerActionId)actionType, parameter);
        }

        public void Clear()
        {
            _playerActions.Clear();
        }
        
        public void Dispose()
        {
            // A default-constructed container was never allocated, so Dispose skips it.
            if (_playerActions.IsCreated)
                _playerActions.Dispose();
        }
    }
}
