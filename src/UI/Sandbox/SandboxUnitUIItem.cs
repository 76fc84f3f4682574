/*
 * Displays a unit entry already added to a list, with its icon, an editable count, a remove button
 * and a hint. Init wires interactive behaviour. The count is clamped to between 1 and a per-prefab
 * maximum from getMaxCount, both while typing and on end of edit, and only the end of edit
 * notifies onCountChangeAction. Removal by button or right-click passes prefabId to the remove
 * action. InitNotInteractable shows the same data read-only, and right-click removal stays off as
 * long as no remove action has been stored.
 */
using System;
using Audio;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;

namespace UI.Sandbox
{
    public class SandboxUnitUIItem : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private Image _image;
        [SerializeField] private TMP_InputField _countField;
        [SerializeField] private Button _removeButton;
        [SerializeField] private HintableElement _hintable;
        
        public int Count => SandboxPanel.ParseInputFieldString(_countField.text, 1);
        /// <summary>
        /// Callbacks read this when they fire rather than capturing the id at Init, so a later
        /// SetData call retargets removal and the max-count lookup.
        /// </summary>
        public int prefabId { get; private set; }
        /// <summary>
        /// Read by OnPointerClick. It stays null unless Init has run, which disables right-click
        /// removal.
        /// </summary>
        private UnityAction<int> _removeAction;
        
        public void Init(int objectId, int count, UnityAction<int> removeAction, Func<int, int> getMaxCount, 
            UnityAction onCountChangeAction)
        {
            SetData(objectId, count);

            _removeAction = removeAction;
            
            _removeButton.onClick.AddListener(() =>
            {
                AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
                removeAction.Invoke(prefabId);
            });

            _countField.onEndEdit.AddListener(s =>
            {
                // Clamps to [1, max]. With a maximum of 20, an entered "35" becomes "20" before
                // the change is reported.
                _countField.text = Mathf.Clamp(Count, 1, getMaxCount.Invoke(prefabId)).ToString();
                onCountChangeAction.Invoke();
            });

            _countField.onValueChanged.AddListener(s =>
            {
                // The same clamp runs on every keystroke, so the field never shows an out-of-range
                // value even before the edit ends. No notification is sent here.
                _countField.text = Mathf.Clamp(Count, 1, getMaxCount.Invoke(prefabId)).ToString();
            });

            _hintable.data = new HintData
            {
                Tittle = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[objectId].Name),
                Description = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[objectId].Description)
            };
            
            _countField.characterLimit = 5;
        }

        public void InitNotInteractable(int objectId, int count)
        {
            SetData(objectId, count);
            
            _hintable.data = new HintData
            {
                Tittle = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[objectId].Name),
                Description = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[objectId].Description)
            };
            
            // No listeners are added on this path, so the count is display only.
            _countField.interactable = false;
        }

        public void Clear()
        {
            _hintable.HintCleanup();
        }

        public void SetData(int objectId, int count)
        {
            prefabId = objectId;
            _image.sprite = GameState.ObjectsUIDataMap[objectId].Icon;
            _countField.text = count.ToString();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Right && _removeAction != null)
            {
                _removeAction.Invoke(prefabId);
                AudioManager.PlayUISound(UIAudioEvent.DiscardClick);
            }
        }
        
        public void StopEdit()
        {
            _countField.Unfocus();
        }
        
        public void SetColor(Color color)
        {
            _countField.textComponent.color = color;
        }
    }
}
