/*
 * Pre-selection flag with two ready-made values, Selected and Deselected, each a new struct with
 * isSelected set to match.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct PreSelected : IComponentData
    {
        public bool isSelected;

        public static PreSelected Selected => new PreSelected() {isSelected = true};
        public static PreSelected Deselected => new PreSelected() {isSelected = false};
    }
}
