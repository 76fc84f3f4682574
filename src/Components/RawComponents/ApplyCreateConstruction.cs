/*
 * Component for a construction create step, with one option to use a section cache.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct ApplyCreateConstruction : IComponentData
    {
        public bool useSectionCache;
    }
}
