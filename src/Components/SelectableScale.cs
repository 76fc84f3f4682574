/*
 * Per-entity value for the _Selected_Scale material property. The constructor places the 2D scale
 * in x and y and zeroes z and w.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;

namespace Components
{
    [Serializable]
    [MaterialProperty("_Selected_Scale", MaterialPropertyFormat.Float4)]
    public struct SelectableScale : IComponentData
    {
        public readonly float4 Scale;

        public SelectableScale(float2 scale)
        {
            Scale.x = scale.x;
            Scale.y = scale.y;
            Scale.z = 0;
            Scale.w = 0;
        }
    }
}
