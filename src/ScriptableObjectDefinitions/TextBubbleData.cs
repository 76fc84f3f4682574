/*
 * Serializable settings for one text bubble: timing, locale key, position, orientation and size.
 * It provides value equality over all of its fields.
 */
using System;
using UI.HelpersStorage;
using UnityEngine;
using Utility;

namespace ScriptableObjectDefinitions
{
    [Serializable]
    public struct TextBubbleData : IEquatable<TextBubbleData>
    {
        public float startTime;
        public float time;
        public float fadeInTime;
        public float fadeOutTime;
    
        public string textLocaleKey;

        public Vector2 position;

        public bool isLeftOrientation;
        public bool isTaleUpOrientation;
        public bool twoTales;

        public bool useCustomSize;
        public Vector2 customSize;
        
        /// <summary>
        /// Compares all eleven fields, with floats and vectors compared exactly. customSize is
        /// compared even when useCustomSize is false, so two bubbles that differ only there are
        /// unequal.
        /// </summary>
        public bool Equals(TextBubbleData other)
        {
            return startTime.Equals(other.startTime) && time.Equals(other.time) && fadeInTime.Equals(other.fadeInTime) && fadeOutTime.Equals(other.fadeOutTime)
                && textLocaleKey == other.textLocaleKey && position.Equals(other.position) && isLeftOrientation == other.isLeftOrientation
                && twoTales == other.twoTales && useCustomSize == other.useCustomSize && customSize.Equals(other.customSize) && isTaleUpOrientation == other.isTaleUpOrientation;
        }
    }
}
