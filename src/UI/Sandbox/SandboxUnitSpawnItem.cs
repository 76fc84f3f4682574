/*
 * Drives one editable unit cell for spawning, with an icon, a numeric count field, a hover
 * highlight and a hint. Every count change goes to the callback given to Init as (id, count). A
 * shift-click adds 5, a right-click resets to 0 and finishing an edit commits the typed value.
 * While the field is being edited, the item registers with UIUpdater so OnUiUpdate can watch for
 * clicks elsewhere. GameState.UIState.sandboxSideEditing is raised during editing and cleared by
 * StopEdit or onEndEdit.
 */
using System.Collections.Generic;
using System.Linq;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using Systems.InputSystems;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace UI.Sandbox
{
    public class SandboxUnitSpawnItem : MonoBehaviour, IPointerExitHandler, IPointerEnterHandler, IUIUpdateHandler, ILocalizationUpdateHandler
    {
        [SerializeField] private Image _icon;
        [SerializeField] private TMP_InputField _countField;
        [SerializeField] private HintableElement _hintable;
        [SerializeField] private GameObject _selection;
        [SerializeField] private GameObject _hover;
        [SerializeField] private ExtendedButton _button;

        private GraphicRaycaster _raycaster;

        private int _id;

        private UnityAction<int, int> _valueChangeAction;
        
        /// <summary>
        /// Reads by parsing the field through SandboxPanel.ParseInputFieldString, passing 1. Writes
        /// are clamped to 0..100, so a count of 98 plus 5 is stored as 100.
        /// </summary>
        public int Count
        {
            get => SandboxPanel.ParseInputFieldString(_countField.text, 1);
            set => _countField.text = Mathf.Clamp(value, 0, 100).ToString();
        }

        public void Init(int objectId, UnityAction<int, int> valueChangeAction, GraphicRaycaster raycaster)
        {
            _id = objectId;
            // The id must exist in ObjectsUIDataMap. OnLocalizationUpdate looks it up again later
            // through _id.
            var data = GameState.ObjectsUIDataMap[objectId];
            _icon.sprite = data.Icon;
            _valueChangeAction = valueChangeAction;
            _raycaster = raycaster;
            
            _button.onClick.AddListener(() =>
            {
                if (PlayerInputSystem.PlayerInputState.isShiftPress)
                {
                    Count += 5;
                    _valueChangeAction.Invoke(_id, Count);
                }
                else
                {
                    // A plain click only focuses the field. The value is reported later by
                    // onEndEdit.
                    _countField.ActivateInputField();
                }
            });

            _button.onRightClick.AddListener(() =>
            {
                Count = 0;
                _valueChangeAction.Invoke(_id, Count);
            });
            
            _countField.onSelect.AddListener(s =>
            {
                // Registering here makes OnUiUpdate run each UI update until a click outside this
                // item removes it.
                UIUpdater.AddElementToUpdate(this);
                GameState.UIState.sandboxSideEditing = true;
            });
            
            _countField.onEndEdit.AddListener(s =>
            {
                // This round-trips the text through the parse and the clamp, so a typed "250" is
                // written back as "100" before it is reported.
                Count = Count;
                _valueChangeAction.Invoke(_id, Count);
                GameState.UIState.sandboxSideEditing = false;
            });

            _countField.onValueChanged.AddListener(s =>
            {
                // Strips a single leading minus as it is typed, so "-5" becomes "5". This keeps
                // the field non-negative.
                if (s.Length > 0 && s[0] == '-')
                {
                    _countField.text = s.Remove(0, 1);
                }
            });
            
            
            OnLocalizationUpdate();

            _countField.characterLimit = 5;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hover.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hover.SetActive(true);
        }

        public void SetSelectState(bool value)
        {
            _selection.SetActive(value);
        }

        public void StopEdit()
        {
            // The field is deactivated only when it has focus, but the editing flag is always
            // cleared.
            if (_countField.isFocused)
            {
                _countField.DeactivateInputField();
                _countField.ReleaseSelection();
            }
            GameState.UIState.sandboxSideEditing = false;
        }
        
        public void OnUiUpdate()
        {
            // An empty raycast result also satisfies All, so a left click over no UI element ends
            // editing too. Clicks on this item or its own field keep it open.
            if (Input.GetMouseButtonDown(0))
            {
                var pointer = new PointerEventData(EventSystem.current) {position = Input.mousePosition};
                var raycastResults = new List<RaycastResult>();
                _raycaster.Raycast(pointer, raycastResults);
                _raycaster.Raycast(pointer, raycastResults);
                if (raycastResults.All(
                    r => r.gameObject != gameObject && r.gameObject != _countField.gameObject))
                {
                    StopEdit();
                    UIUpdater.RemoveElementFromUpdate(this);
                }
            }

            // Re-raises the shared flag while the field is still focused, in case other code
            // cleared it.
            if (_countField.isFocused && !GameState.UIState.sandboxSideEditing)
            {
                GameState.UIState.sandboxSideEditing = true;
            }
        }
        
        public void OnLocalizationUpdate()
        {
            // Rebuilds the hint from localized name and description keys. Init calls this once
            // after _id is set.
            _hintable.data = new HintData
            {
                Tittle = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[_id].Name),
                Description = LocalizationStrings.GetUnitsString(GameState.ObjectsUIDataMap[_id].Description)
            };
        }
    }
}
