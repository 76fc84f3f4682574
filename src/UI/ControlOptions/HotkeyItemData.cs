/*
 * Serializable configuration for one hotkey row: flags that disable the row or its additional slot
 * or mark it a modifier, an icon, a localized name, main and additional hotkeys, and a list of
 * linked hotkeys for each slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using ScriptableObjectDefinitions.Input;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace UI.ControlOptions
{
    [Serializable]
    public class HotkeyItemData
    {
        public bool isDisable;
        public bool isAdditionalDisable;
        public bool isModifier;
        public Sprite staticIcon;
        public LocalizedString hotkeyName;
        public PlayerHotkey hotkeyMain;
        public PlayerHotkey hotkeyAdditional;
        public List<PlayerHotkey> hotkeyMainLinks;
        public List<PlayerHotkey> hotkeyAdditionalLinks;
    }
}
