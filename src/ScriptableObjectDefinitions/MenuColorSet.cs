/*
 * Serializable menu colours: a default and highlighted pair for two styles, plus pressed and
 * non-interactable colours, each stored as Color32 with byte channels from 0 to 255.
 */
using System;
using UnityEngine;

namespace ScriptableObjectDefinitions {
    [Serializable]
    public struct MenuColorSet {
        public Color32 defaultColor1;
        public Color32 highlightedColor1;
        public Color32 defaultColor2;
        public Color32 highlightedColor2;
        public Color32 pressedColor;
        public Color32 notInteractableColor;
    }
}
