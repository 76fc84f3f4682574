/*
 * Holds a list of UI indicator buffer entries in a native container built with the caller's
 * allocator; Dispose frees it only if it was created.
 */
using System;
using Components;
using Unity.Collections;

namespace Systems.GameStateSystems
{
    [Serializable]
    public struct IndicatorsState : IDisposable
    {
        public NativeList<UiIndicatorsBufferSingleton> uiIndicators;

        public IndicatorsState(Allocator allocator)
        {
            uiIndicators = new NativeList<UiIndicatorsBufferSingleton>(allocator);
        }

        public void Dispose()
        {
            if (uiIndicators.IsCreated) uiIndicators.Dispose();
        }
    }
}
