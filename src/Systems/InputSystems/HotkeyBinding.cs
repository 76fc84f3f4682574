/*
 * Holds an immutable pairing of a raw key binding and an interaction modification type, and
 * produces rebound copies that differ only in button.
 */
using System;
using Systems.InputSystems.Interactions;
using Systems.InputSystems.Raw;
using UnityEngine;

namespace Systems.InputSystems
{
    [Serializable]
    public struct HotkeyBinding
    {
        public readonly RawKeyBinding                   binding;
        public readonly InteractionModificationType     modificationType;

        public HotkeyBinding(RawKeyBinding rawKeyBinding, InteractionModificationType interactionModificationType)
        {
            binding             = rawKeyBinding;
            modificationType    = interactionModificationType;
        }

        /// <summary>
        /// Builds a new raw binding from the given buttonId and this binding's sourceType, and
        /// keeps modificationType, because readonly fields cannot be edited in place.
        /// </summary>
        public HotkeyBinding Rebinding(int buttonId)
        {
            return new HotkeyBinding(new RawKeyBinding
            {
                buttonId    = buttonId,
                sourceType  = binding.sourceType,
            }, modificationType);
        }
    }
}
