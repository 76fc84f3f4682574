/*
 * Runs per-frame UI refresh callbacks and delayed actions from one MonoBehaviour, using static
 * collections that every caller shares. Registered handlers get OnUiUpdate in each LateUpdate, and
 * removals are deferred until that pass ends. Delayed tasks are queued first, moved into the live
 * set at the start of the next LateUpdate, and counted down by unscaled time and frames. A task
 * runs once when both its time has dropped below zero and its frame count has reached zero; then
 * it is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;

namespace UI.New
{
    public class UIUpdater : MonoBehaviour
    {
        /// <summary>
        /// Static, so state outlives any one instance and is shared by all UIUpdater components.
        /// </summary>
        private static HashSet<IUIUpdateHandler> _updateList = new();
        private static HashSet<IUIUpdateHandler> _toRemoveUpdateList = new();
        private static HashSet<DelayedTask> _toRemoveTaskList = new();
        private static HashSet<DelayedTask> _delayedTasks = new();
        private static Queue<DelayedTask> _delayedTaskPushQueue = new();
        
        private void LateUpdate()
        {
            foreach (var el in _updateList)
            {
                el.OnUiUpdate();
            }

            // Deferred removals are applied only after the handler loop, so handlers removed
            // mid-pass still get this frame's call.
            foreach (var task in _toRemoveUpdateList)
            {
                if(_updateList.Contains(task))
                    _updateList.Remove(task);
            }

            _toRemoveUpdateList.Clear();
            
            // Tasks created since the last pass join the live set here, so a new task is never
            // invoked in the pass that adopts it.
            if (_delayedTaskPushQueue.Count > 0)
            {
                while (_delayedTaskPushQueue.Count > 0)
                {
                    _delayedTasks.Add(_delayedTaskPushQueue.Dequeue());
                }
            }

            foreach (var task in _toRemoveTaskList)
            {
                if(_delayedTasks.Contains(task))
                    _delayedTasks.Remove(task);
            }
            
            _toRemoveTaskList.Clear();

            foreach (var task in _delayedTasks)
            {
                // A next-LateUpdate task starts at 0, which is not below zero, so with a positive
                // unscaledDeltaTime it fires on the second pass. With frames = 2 it fires on the
                // third pass.
                if (task.timeRemaning < 0 && task.frames <= 0)
                {
                    task.action.Invoke();
                }
            }
            
            if(_delayedTasks.Count > 0)
                _delayedTasks.RemoveWhere(x => x.timeRemaning < 0 && x.frames <= 0);
            
            foreach (var task in _delayedTasks)
            {
                // The countdown comes after invocation and removal, so every surviving task has
                // one decrement per pass.
                task.timeRemaning -= Time.unscaledDeltaTime;
                task.frames--;
            }
        }

        public static void AddElementToUpdate(IUIUpdateHandler element)
        {
            // Cancels a pending deferred removal, so a remove followed by an add in the same frame
            // keeps the element registered.
            _toRemoveUpdateList.Remove(element);
            if (!_updateList.Contains(element))
            {
                _updateList.Add(element);
            }
        }

        public static void RemoveElementFromUpdate(IUIUpdateHandler element)
        {
            _toRemoveUpdateList.Add(element);
        }
        
        public static void RemoveElementFromUpdateImmediate(IUIUpdateHandler element)
        {
            if (_updateList.Contains(element))
            {
                _updateList.Remove(element);
            }
        }

        private static void ClearUpdateList()
        {
            _updateList.Clear();
        }
        
        public static void RemoveDelayedTask(DelayedTask task)
        {
            if (task != null)
            {
                _toRemoveTaskList.Add(task);
                // Drops the task from the queue if it has not been adopted yet; the removal set
                // covers tasks already live.
                _delayedTaskPushQueue = new(_delayedTaskPushQueue.Where(t => t != task));
            }
        }

        public static DelayedTask CreateDelayedTask(Action action, float delay)
        {
            DelayedTask task = new()
            {
                action = action,
                timeRemaning = delay,
            };
            
            _delayedTaskPushQueue.Enqueue(task);

            return task;
        }

        public static DelayedTask CreateDelayedTaskForNextLateUpdate(Action action)
        {
            DelayedTask task = new()
            {
                action = action,
                timeRemaning = 0,
            };
            
            _delayedTaskPushQueue.Enqueue(task);

            return task;
        }
        
        public static DelayedTask CreateDelayedTaskForFrames(Action action, int frames)
        {
            DelayedTask task = new()
            {
                action = action,
                timeRemaning = 0,
                frames = frames
            };
            
            _delayedTaskPushQueue.Enqueue(task);

            return task;
        }
        
        /// <summary>
        /// The fields are static, so they are emptied here or they would keep their entries after
        /// this component is destroyed.
        /// </summary>
        public void OnDestroy()
        {
            _updateList.Clear();
            _toRemoveUpdateList.Clear();
            _toRemoveTaskList.Clear();
            _delayedTasks.Clear();
            _delayedTaskPushQueue.Clear();
        }
    }
}
