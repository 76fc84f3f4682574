/*
 * Carries one mouse input event as read-only data: the button, the mouse position, whether the
 * pointer is over the GUI, and a control button state.
 */
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using Utility.EnumsStorage;

namespace Utility
{
    public sealed class ObserverEventArgs
    {
        public MouseInputButtonType MouseInputButtonType { get; }
        public Vector2 MousePosition { get; }
        public bool IsOverGui { get; }
        public ControlButtonState ControlButtonState { get; }

        /// <summary>
        /// Private, so Create is the only way to build an instance; each get-only property is set
        /// once here and cannot change afterwards.
        /// </summary>
        private ObserverEventArgs(MouseInputButtonType mouseInputButtonType, Vector2 mousePosition, bool isOverGui,
            ControlButtonState controlButtonState)
        {
            MouseInputButtonType = mouseInputButtonType;
            MousePosition = mousePosition;
            IsOverGui = isOverGui;
            ControlButtonState = controlButtonState;
        }

        /// <summary>
        /// Passes its arguments straight to the constructor in the same order.
        /// </summary>
        [ExcludeFromDocs]
        public static ObserverEventArgs Create(MouseInputButtonType mouseInputButtonType, Vector2 mousePosition, bool isOverGui, ControlButtonState controlButtonState)
        {
            return new ObserverEventArgs(mouseInputButtonType, mousePosition, isOverGui, controlButtonState);
        }
    }
}
