/*
 * Buffer element that describes one kind of UI indicator and the events it shows. Its inner
 * capacity of zero keeps every element outside the chunk. An indicator is referenced when it holds
 * an allocated list of entities. Otherwise its positions list is what counts its events.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Mathematics;

namespace Components
{
    using Entity = Entity;

    [InternalBufferCapacity(0)]
    public struct UiIndicatorsBufferSingleton : IBufferElementData
    {
        public UI.HelpersStorage.UIIndicatorType uiIndicatorType;
        public bool visible;
        public int lastClickedIndex;
        
        public UnsafeList<Entity> references;
        public UnsafeList<float> cooldowns;
        public UnsafeList<float2> positions;
        
        public int globalAdditionalData;

        /// <summary>
        /// Referenced means the references list has been allocated, even if that list is empty.
        /// </summary>
        public bool IsReferencedIndicator => references.IsCreated;

        /// <summary>
        /// Counts positions for unreferenced indicators and references otherwise, and returns 0
        /// when positions was never created.
        /// </summary>
        public int InnerEventsCount()
        {
            if (!IsReferencedIndicator)
            {
                if (!positions.IsCreated)
                    return 0;
                    
                return positions.Length;
            }

            if (!references.IsCreated)
                return 0;
                    
            return references.Length;
        }

        public int GetIndicatorKey()
        {
            // Mixes the type and globalAdditionalData into one key: for example, type 2 with data
            // 5 gives 794 ^ 5 = 799.
            return ((short)uiIndicatorType * 397) ^ globalAdditionalData;
        }

        public bool HasReference(Entity e)
        {
            if(!references.IsCreated || references.Length == 0)
                return false;
            
            for(int i = 0; i < references.Length; i++)
                if (references[i] == e)
                    return true;

            return false;
        }

        public void RemoveReference(Entity e)
        {
            // Removes only the first matching entity and then stops, so duplicates of the same
            // entity remain in the list.
            for(int i = 0; i < references.Length; i++)
                if (references[i] == e)
                {
                    references.RemoveAt(i);
                    return;
                }
        }
    }
}
