/*
 * Provides two sandbox editor widgets. SandboxAttackTimeItem shows an attack time as a one-based
 * day number plus a day or night toggle. It converts between seconds and that pair using the
 * day-cycle length and the offset at which night begins, and reports edits to its owner by index.
 * SandboxComponentUnitGrid builds one SandboxComponentUnitGridItem per unit of a group, tracks a
 * multi-selection and shows info for the hovered unit, falling back to the most recently selected
 * one. The items forward clicks and hover changes to the grid by prefab id, and each owner
 * callback setter replaces the previous callback.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using ScriptableObjectDefinitions.ConfigOverrides;
using Utility;
using ScriptableObjectDefinitions;
using Components.SingletonComponents;

namespace UI.Sandbox
{
    public class SandboxAttackTimeItem : MonoBehaviour
    {
        [SerializeField] private TMPro.TMP_Text _indexText;
        [SerializeField] private TMPro.TMP_InputField _dayField;
        [SerializeField] private Image _dayNightIcon;
        [SerializeField] private HintableElement _dayNightHintable;

        [SerializeField] private Sprite _daySprite;
        [SerializeField] private Sprite _nightSprite;

        [SerializeField] private HintData _dayHint;
        [SerializeField] private HintData _nightHint;

        [SerializeField] private HintableElement _countHintable;

        private int _index;
        private bool _isDay;
        private UnityAction<int> _onTimeChange;
        public int Day { get; private set; }

        /// <summary>
        /// Splits time into whole days and a fraction of a day, and compares the fraction with
        /// cycleLengthOffset to decide day or night. Example: cycle 600, offset 0.5 and time 1500
        /// give 2.5, so Day is 2 and it is night. The field shows 3 because the display is
        /// one-based.
        /// </summary>
        public void Init(int index, float time, UnityAction<int> onTimeChange)
        {
            _index = index;
            
            float val = time / GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            Day = (int)val;
            _isDay = Unity.Mathematics.math.frac(val) <  GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
            _indexText.text = (index + 1).ToString();
            _dayField.SetTextWithoutNotify((Day + 1).ToString());
            _onTimeChange = onTimeChange;

            UpdateDaySprite();
            UpdateHints();
        }

        public void OnChange()
        {
            // While typing, only parseable text is clamped to 0..9998; the stored Day changes only
            // in OnEndEdit.
            if(int.TryParse(_dayField.text, out int res))
            {
                res = Unity.Mathematics.math.clamp(res, 0, 9998);
                _dayField.SetTextWithoutNotify(res.ToString());
            }
        }

        public void OnEndEdit()
        {
            // Text that does not parse leaves res at 0, which the clamp raises to day 1.
            int.TryParse(_dayField.text, out int res);
            // The shown value is one-based, so it is clamped from 1 and Day stores it minus one.
            res = Unity.Mathematics.math.clamp(res, 1, 9998);
            _dayField.SetTextWithoutNotify(res.ToString());

            Day = res - 1;

            _onTimeChange?.Invoke(_index);
            UpdateHints();
        }

        private void UpdateHints()
        {
            // No hint is shown while the field is being edited; otherwise the hint includes the
            // current day, one-based.
            _countHintable.data = _dayField.isFocused ? default : new HintData()
            {
                Tittle = LocalizationStrings.GetHintsString("menu_sandbox_wavewindow_wavetime_hint"),
                Description = LocalizationStrings.GetHintsString("menu_sandbox_wavewindow_wavetime_hint_description",
                    (GameState.CommonState.dayCount + 1).ToString())
            };
        }

        /// <summary>
        /// Limits the zero-based Day without invoking the change callback or changing day or night.
        /// </summary>
        public void ClampTime(int min, int max)
        {
            Day = Unity.Mathematics.math.clamp(Day, min, max);
            _dayField.SetTextWithoutNotify((Day + 1).ToString());
        }

        private void UpdateDaySprite()
        {
            _dayNightIcon.sprite = _isDay ? _daySprite : _nightSprite;
            _dayNightHintable.data =  _isDay ? _dayHint : _nightHint;
        }

        public void ToggleDayNight()
        {
            _isDay = !_isDay;
            Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.Click);
            UpdateDaySprite();
            // Calls OnEndEdit so the owner is notified even though the day number did not change.
            OnEndEdit();
        }

        /// <summary>
        /// Inverse of Init: the start of Day, plus cycleLengthOffset of a cycle when it is night.
        /// With the Init example, Day 2 at night gives 1200 + 300 = 1500.
        /// </summary>
        public float GetWaveTime()
        {
            float res = 0;
            
            float dayTime = Day * GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            float nightTime = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset *
                GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            
            if(_isDay)
            {
                res = dayTime;
            }
            else
            {
                res = dayTime + nightTime;
            }

            return res;
        }

        public void Unfocus() => UtilityMethods.Unfocus(_dayField);
    }

    

    public class SandboxComponentUnitGrid : MonoBehaviour
    {
        [SerializeField] private SandboxComponentUnitGridItem _itemPrefab;
        [SerializeField] private Transform _itemsContainer;
        [SerializeField] private SandboxComponentUnitInfo _info;

        private Dictionary<int, SandboxComponentUnitGridItem> _itemByID = new();
        private HashSet<int> _selectedIds = new();

        private int _lastSelectionId;
        private bool _allowShowInfo;

        private UnityAction _onUnitSelect;
        private UnityAction _onSelectionChanged;
        private UnityAction _onUnitHover;
        private UnityAction _onUnitUnhover;
        /// <summary>
        /// Destroys the previous items and clears the selection, then builds new items in uiIndex
        /// order. Units whose ids are in usedUnitIds get non-interactable buttons.
        /// </summary>
        public void Init(SandboxUnitsGroupDefinition groupDefinition, int[] usedUnitIds)
        {
            foreach (var item in _itemByID)
            {
                // Unity's Destroy takes effect at the end of the frame, so old items can still
                // exist until then.
                Destroy(item.Value.gameObject);
            }
            _itemByID.Clear();
            _selectedIds.Clear();

            var units = groupDefinition.units.ToList();
            units.Sort((x, y) => x.uiIndex.CompareTo(y.uiIndex));

            foreach (var unit in units)
            {
                var item = Instantiate(_itemPrefab, _itemsContainer);

                item.Init(unit.prefabId, OnUnitClick, OnUnitHover, OnUnitUnhover,
                    !usedUnitIds.Contains(unit.prefabId));
                _itemByID[unit.prefabId] = item;
                item.SetSelectState(false);
            }

            _lastSelectionId = -1;
            _info.Hide();
        }

        public int[] GetSelectedUnits()
        {
            // Order follows the hash set, not selection or display order.
            return _selectedIds.ToArray();
        }

        public void HideInfo()
        {
            _info.Hide();
        }

        /// <summary>
        /// Toggles the unit. Any deselection clears the last-selected id, even if it was another
        /// unit's, so info hides until the next selection. The select callback fires only on
        /// selection, the change callback on both.
        /// </summary>
        private void OnUnitClick(int id)
        {
            if (_selectedIds.Contains(id))
            {
                _selectedIds.Remove(id);
                _lastSelectionId = -1;
                _itemByID[id].SetSelectState(false);
            }
            else
            {
                _lastSelectionId = id;
                _selectedIds.Add(id);
                _itemByID[id].SetSelectState(true);
                _onUnitSelect?.Invoke();
            }

            _onSelectionChanged?.Invoke();
        }

        private void OnUnitHover(int id)
        {
            _info.Show(id);
            _onUnitHover?.Invoke();
        }

        private void OnUnitUnhover(int id)
        {
            // Hover info is temporary: leaving a unit returns to the last selected unit's info or
            // hides the panel.
            ShowLastSelectedInfo();
            _onUnitUnhover?.Invoke();
        }

        public void ShowLastSelectedInfo()
        {
            if (_lastSelectionId != -1)
            {
                _info.Show(_lastSelectionId);
            }
            else
            {
                _info.Hide();
            }
        }

        public void SetSelectUnitCallback(UnityAction action)
        {
            _onUnitSelect = action;
        }

        public void SetSelectionChangeCallback(UnityAction action)
        {
            _onSelectionChanged = action;
        }
        public void SetUnitHoverCallback(UnityAction action)
        {
            _onUnitHover = action;
        }
        public void SetUnitUnhoverCallback(UnityAction action)
        {
            _onUnitUnhover = action;
        }

        /// <summary>
        /// Resets selection and visuals without raising callbacks or hiding the info panel.
        /// </summary>
        public void Clear()
        {
            _selectedIds.Clear();
            _lastSelectionId = -1;
            foreach (var item in _itemByID)
            {
                item.Value.SetSelectState(false);
            }
        }
    }
    
    public class SandboxComponentUnitGridItem : MonoBehaviour, IPointerExitHandler, IPointerEnterHandler
    {
        [SerializeField] private Image _icon;
        [SerializeField] private Button _button;
        [SerializeField] private GameObject _selection;
        [SerializeField] private GameObject _hover;

        private int _id;
        private UnityAction<int> _clickAction;
        private UnityAction<int> _hoverAction;
        private UnityAction<int> _unhoverAction;

        private bool _selected;

        public void Init(int id, UnityAction<int> clickAction, UnityAction<int> hoverAction, UnityAction<int> unhoverAction, bool interactable)
        {
            _id = id;
            var unitData = GameState.ObjectsUIDataMap[id];
            _icon.sprite = unitData.Icon;

            _clickAction = clickAction;
            _hoverAction = hoverAction;
            _unhoverAction = unhoverAction;
            // The listener reads _id at click time and passes it to the grid's handler.
            _button.onClick.AddListener(() =>
            {
                _clickAction?.Invoke(_id);
                Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.DisabledClick);
            });
            _button.interactable = interactable;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _unhoverAction?.Invoke(_id);
            _hover.SetActive(false);
        }

        /// <summary>
        /// Hover handlers run through the pointer interfaces, not the button, so units with
        /// non-interactable buttons still report hover and show info.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            _hoverAction?.Invoke(_id);
            _hover.SetActive(true);
        }

        public void SetSelectState(bool value)
        {
            _selected = value;
            _selection.SetActive(value);
        }
    }
}
