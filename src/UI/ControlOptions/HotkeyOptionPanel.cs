/*
 * Holds two inspector-configured pieces of the hotkey options screen: a grid cell's set of hotkey
 * variants, of which GridHotkeyItem reads only the hotkey field, and a group header that shows a
 * localized title.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Input;
using TMPro;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UI.ControlOptions
{
    [Serializable]
    public class HotkeyGridItemData
    {
        public PlayerHotkey hotkey;
        public PlayerHotkey hotkeyHold;
        public PlayerHotkey hotkeyAlternative;
        public PlayerHotkey hotkeyPress;
    }

    [Serializable]
    public class HotkeyGroupHeader : MonoBehaviour
    {
        [SerializeField] private UnityEngine.Localization.Components.LocalizeStringEvent localizeStringEvent;

        public void Initialize(UnityEngine.Localization.LocalizedString localizedString)
        {
            // Assigning StringReference lets the localization component resolve the title text.
            localizeStringEvent.StringReference = localizedString;
        }
    }
}
