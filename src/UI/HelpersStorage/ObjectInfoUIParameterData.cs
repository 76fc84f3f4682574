/*
 * Serializable entry for one info parameter: an icon, a hint, display text and a parameter type.
 */
using System;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct ObjectInfoUIParameterData
    {
        public Sprite icon;
        public HintData hint;
        public string text;
        public InfoParameterType type;

        /// <summary>
        /// Wraps the plain hint string into HintData.Tittle and leaves the other hint fields at
        /// their defaults; text is empty and the type is Normal.
        /// </summary>
        public ObjectInfoUIParameterData(Sprite icon, string hint)
        {
            this.icon = icon;
            this.hint = new HintData() { Tittle = hint };
            this.text = string.Empty;
            this.type = InfoParameterType.Normal;
        }

        public ObjectInfoUIParameterData(Sprite icon, string hint, string text)
        {
            this.icon = icon;
            this.hint = new HintData() { Tittle = hint };
            this.text = text;
            this.type = InfoParameterType.Normal;
        }
    }
}
