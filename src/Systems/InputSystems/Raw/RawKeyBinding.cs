/*
 * Identifies a physical button by input source and button number, with keyboard keys stored as
 * their KeyCode integer and mouse buttons by index. The operators, Equals and the hash all use
 * both fields.
 */
using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Systems.InputSystems.Raw
{
    [Serializable]
    public struct RawKeyBinding : IEquatable<RawKeyBinding>
    {
        [UsedImplicitly] public RawSourceType sourceType;
        [UsedImplicitly] public int buttonId;

        public static RawKeyBinding GetKeyboard(KeyCode keyCode)
        {
            // A keyboard key and a mouse button with the same number stay distinct because
            // sourceType differs.
            return new RawKeyBinding { sourceType = RawSourceType.Keyboard, buttonId = (int)keyCode };
        }

        public static RawKeyBinding GetMouse(int buttonId)
        {
            return new RawKeyBinding { sourceType = RawSourceType.Mouse, buttonId = buttonId };
        }

        public static bool operator ==(RawKeyBinding a, RawKeyBinding b)
        {
            return a.sourceType == b.sourceType && a.buttonId == b.buttonId;
        }

        public static bool operator !=(RawKeyBinding a, RawKeyBinding b)
        {
            return !(a == b);
        }

        public bool Equals(RawKeyBinding other)
        {
            return sourceType == other.sourceType && buttonId == other.buttonId;
        }

        public override bool Equals(object obj)
        {
            return obj is RawKeyBinding other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Both fields feed the hash, so bindings equal under == or Equals always hash alike.
            return ((int)sourceType * 397) ^ buttonId;
        }
    }
}
