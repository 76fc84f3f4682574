/*
 * Three serializable enums describe input interactions: InteractionType is a set of gesture flags,
 * InteractionEventType numbers the events raised, and InteractionModificationType flags the Ctrl
 * and Shift modifiers.
 */
using System;

namespace Systems.InputSystems.Interactions
{
    #region Data

    [Serializable]
    [Flags]
    public enum InteractionType
    {
        /// <summary>
        /// Each value is a distinct power of two, so several gestures combine into one mask; Non
        /// (0) means no gesture.
        /// </summary>
        Non = 0,
        Tap = 1,
        DoubleTap = 2,
        Press = 4,
        Hold = 8,
        Drag = 16,
        DragBorder = 32,
        Scroll = 64,
        MouseAxis = 128,
    }

    [Serializable]
    public enum InteractionEventType : byte
    {
        Non = 0,
        Tap,
        DoubleTap,
        Press,
        Drag,
        BorderDrag,
        BorderDragComplete,
        MouseAxis,
        Scroll,
        Hold
    }

    [Serializable]
    [Flags]
    public enum InteractionModificationType : byte
    {
        Non = 0,
        Ctrl = 1,
        Shift = 2,
        /// <summary>
        /// CtrlShift is 3, the bitwise OR of Ctrl (1) and Shift (2), so it equals both modifiers
        /// held together.
        /// </summary>
        CtrlShift = 3,
    }

    #endregion
}
