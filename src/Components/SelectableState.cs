/*
 * Per-entity float for the _Selected_State material property; Selected sets it to 1 and Deselected
 * to 0.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;

namespace Components
{
    [Serializable]
    [MaterialProperty("_Selected_State", MaterialPropertyFormat.Float)]
    public struct SelectableState : IComponentData
    {
        public float State;

        public static SelectableState Selected => new SelectableState {State = 1f};
        public static SelectableState Deselected => new SelectableState {State = 0f};
    }
}
