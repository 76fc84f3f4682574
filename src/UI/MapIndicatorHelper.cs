/*
 * Tracks which entities still have an indicator across repeated passes, using two dictionaries
 * that swap roles. During a pass, each entity seen is reported with BumpRefresh, which moves it
 * out of the active buffer and into the back buffer. GetDestroyed ends the pass by flipping the
 * buffers, and whatever is left in the old active buffer belongs to entities not reported this
 * pass. Initialize must create the helper before use.
 */
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace UI
{
    public class MapIndicatorHelper<T> where T : MonoBehaviour
    {
        private Dictionary<Entity, T> _swapBuffer1;
        private Dictionary<Entity, T> _swapBuffer2;

        private bool _swapped;
        
        private Dictionary<Entity, T> GetActiveBuffer()
        {
            return (_swapped) ? _swapBuffer1 : _swapBuffer2;
        }
        
        private Dictionary<Entity, T> GetBackBuffer()
        {
            return (_swapped) ? _swapBuffer2 : _swapBuffer1;
        }
        
        public static MapIndicatorHelper<T> Initialize()
        {
            var helper = new MapIndicatorHelper<T>
            {
                _swapped = false,
                _swapBuffer1 = new Dictionary<Entity, T>(),
                _swapBuffer2 = new Dictionary<Entity, T>()
            };

            return helper;
        }
        
        public bool IndicatorExist(Entity target, out T mapIndicator)
        {
            // Looks only in the active buffer, which holds last pass's entities not yet bumped;
            // once an entity is bumped this pass, this returns false for it until the swap.
            var buffer = GetActiveBuffer();
            mapIndicator = null;
            
            if (!buffer.ContainsKey(target))
            {
                return false;
            }
            
            mapIndicator = buffer[target];
            
            return true;
        }
        
        public void BumpRefresh(Entity target, T mapIndicator)
        {
            var active = GetActiveBuffer();
            var back = GetBackBuffer();

            // Dictionary.Add throws if the same entity is bumped twice in one pass, because it is
            // already in the back buffer.
            back.Add(target, mapIndicator);
            
            if (!active.ContainsKey(target))
            {
                return;
            }
            
            active.Remove(target);
        }
        
        /// <summary>
        /// Ends a pass by swapping buffers. The returned values are copied from the previous active
        /// dictionary, which is then cleared and becomes the back buffer filled next pass. Returns
        /// null when nothing was dropped.
        /// </summary>
        public Dictionary<Entity, T>.ValueCollection GetDestroyed()
        {
            var active = GetActiveBuffer();
            // After the flip, the back buffer filled this pass becomes active, and the old active
            // one becomes the next back buffer.
            _swapped = !_swapped;
            
            if (active.Count == 0)
            {
                return null;
            }

            var destroyed = new Dictionary<Entity, T>(active);
            active.Clear();

            return destroyed.Values;
        }
    }
}
