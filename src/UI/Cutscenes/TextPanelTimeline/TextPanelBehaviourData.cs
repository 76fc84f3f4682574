/*
 * Serializable settings for a cutscene text panel: its localized text, fade-in and fade-out times,
 * background color, and offsets for text position and size.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

namespace UI.Cutscenes.TextPanelTimeline
{
    [Serializable]
    public struct TextPanelBehaviourData
    {
        public LocalizedString localizeString;
        public float fadeInTime;
        public float fadeOutTime;
        public Color backgroundColor;
        public Vector2 textOffset;
        public float textSizeOffset;
    }
}
