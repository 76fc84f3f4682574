/*
 * Audio task component carrying an ambient parameter as a byte id and its new float value.
 */
using System;
using Unity.Entities;
using Utility.EnumsStorage;

namespace Components.RawComponents
{
    [Serializable]
    public struct AmbientParameterChangeAudioTask : IComponentData
    {
        public byte parameter;
        public float value;
    }
}
