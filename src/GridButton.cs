/*
 * Displays one cell of a button grid from a GridButtonData value and turns clicks and held presses
 * into queued player actions. Init applies the data to the icon, frames, cooldown, text and hint,
 * and wires the click listeners. Hide clears all of that and resets the stored data. Pointer down
 * starts a hold timer driven through UIUpdater, so OnUiUpdate runs each UI tick and queues the
 * action once the delay passes. Pointer up, a full exit or Hide stops it, and every action goes
 * through GetAction, which only adds the callback to UIInputHandler.PlayerActionContainer.
 */
using System;
using Audio;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.HelpersStorage;
using UI.New;
using UI.Utility;
using Utility;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using EnumsStorage = Utility.EnumsStorage;

/// <summary>
/// Скрипт управления кнопками последовательности
/// </summary>
public class GridButton : MonoBehaviour, IPointerDownHandler, UI.InterfacesStorage.IUIUpdateHandler, IPointerUpHandler, IPointerExitHandler
{
    [SerializeField]
    private ExtendedButton _button;
    [SerializeField]
    private Image _icon;
    [SerializeField]
    private Image _frame;
    [SerializeField]
    private HintableElement _hintable;
    [SerializeField]
    private TMPro.TMP_Text _text;
    [SerializeField]
    private Image _textBack;
    [SerializeField]
    private CooldownProcessor _cooldown;
    [SerializeField]
    private Image _skillFrame;
    [SerializeField]
    private GameObject _animatedFrame;
    [SerializeField]
    private float _prePinchTime = 0.2f;

    /// <summary>
    /// Index follows sibling order, so reordering the transform changes it.
    /// </summary>
    public int Index => transform.GetSiblingIndex();

    /// <summary>
    /// Last applied data: Init compares against it to skip redundant rebuilds, and the hold
    /// handlers read it.
    /// </summary>
    private GridButtonData _buttonData;
    /// <summary>
    /// Seconds left before a hold fires, counted down with unscaled time.
    /// </summary>
    private float _holdTimer;
    private PointerEventData.InputButton _currentButton;

    public void Init(GridButtonData data)
    {
        // Unchanged data returns early and keeps the current listeners and visuals; Hide resets
        // this field to default, so the next Init after Hide always reapplies.
        if (_buttonData.Equals(data))
        {
            return;
        }
        
        _buttonData = data;
        // Listeners are cleared before being re-added, so repeated Init calls with new data do not
        // stack handlers.
        _button.ClearListeners();

        _skillFrame.enabled = data.ShowSkillFrame;
        _animatedFrame.SetActive(data.ShowAnimatedFrame);

        if (_cooldown != null)
        {
            // When y is above zero, a cooldown is applied: x and y are passed through and z above
            // zero becomes the flag argument. Otherwise the cooldown is cleared.
            if (data.CooldownValue.y > 0f)
            {
                _cooldown.SetCooldown(data.CooldownValue.x, data.CooldownValue.y, data.CooldownValue.z > 0f);
            }
            else
            {
                _cooldown.SetCooldown(0f, 0f, false);
            }
            
        }
        // Interactable is set to true only when an action exists; the Empty and Aura states below
        // switch it off again regardless.
        if (data.OnClickAction.HasValue)
        {
            _button.onClick.AddListener(GetAction(data.OnClickAction));
            _button.interactable = true;
        }
        if (data.OnRightClickAction.HasValue)
        {
            _button.onRightClick.AddListener(GetAction(data.OnRightClickAction));
            _button.interactable = true;
        }
        
        _icon.sprite = data.Icon;

        switch (data.State)
        {
            case EnumsStorage.GridButtonState.Empty:
                _icon.color = Color.clear;
                _icon.material = null;
                _button.interactable = false;
                break;
            case EnumsStorage.GridButtonState.Active:
            case EnumsStorage.GridButtonState.ActivatedAura:
                // Sound listeners are added after the action listener, so the action is queued
                // before the click sound plays.
                _button.onClick.AddListener(() => AudioManager.PlayUISound(UIAudioEvent.Click));
                _icon.color = Color.white;
                _icon.material = null;
                break;
            case EnumsStorage.GridButtonState.Inactive:
                _button.onClick.AddListener(() => AudioManager.PlayUISound(UIAudioEvent.DisabledClick));
                _icon.color = Color.gray;
                _icon.material = null;
                break;
            case EnumsStorage.GridButtonState.Pressed:
                if (data.PressedIcon != null)
                {
                    _icon.sprite = data.PressedIcon;
                }

                _icon.color = _button.colors.pressedColor;
                _icon.material = null;
                break;
            case EnumsStorage.GridButtonState.Aura:
                _button.interactable = false;
                _icon.color = Color.white;
                _icon.material = null;
                break;
            case EnumsStorage.GridButtonState.AbsoluteInactive:
                _button.onClick.AddListener(() => AudioManager.PlayUISound(UIAudioEvent.DiscardClick));
                _icon.color = Color.white;
                // AbsoluteInactive keeps a white tint and greys the icon out through the shared
                // grayscale material instead.
                _icon.material = GameState.Settings.globalSettings.data.uiSettings.uiGrayscaleMaterial;
                break;

        }

        _hintable.Init(data.HintData);
        
        _icon.enabled = true;
        // The plain frame is hidden for both aura states and whenever the animated frame replaces
        // it.
        _frame.enabled = data.State != EnumsStorage.GridButtonState.Aura && !data.ShowAnimatedFrame && data.State != EnumsStorage.GridButtonState.ActivatedAura;
        var wantTextEnabled = !string.IsNullOrEmpty(data.Text);
        _textBack.enabled = wantTextEnabled;
        _text.enabled = wantTextEnabled;
        // The text and layout are rebuilt only when the text actually changes, which avoids a
        // layout pass on every Init.
        if (wantTextEnabled && _text.text != data.Text && _text.text != null && !_text.text.Equals(data.Text))
        {
            _text.text = data.Text;
            ContentRebuilder.RebuildContent(GetComponent<RectTransform>());
        }

        // A hint that is already on screen is refreshed with the new hint data so it does not show
        // stale content.
        if (_hintable.IsShowing)
        {
            UIViewManager.ShowHintStatic(data.HintData, true);
        }

    }

    public void ClearCooldownAndFrames()
    {
        if (_skillFrame.enabled)
        {
            _skillFrame.enabled = false;
        }

        // The cooldown is reset only if the stored data had one applied.
        if (_buttonData.CooldownValue.y > 0f)
        {
            _cooldown.SetCooldown(0,0,false);
        }
        
        if (_animatedFrame.activeSelf)
        {
            _animatedFrame.SetActive(false);
        }

    }

    public void Hide()
    {
        _button.ClearListeners();
        _icon.enabled = false;
        _text.enabled = false;
        _frame.enabled = false;
        _textBack.enabled = false;

        ClearCooldownAndFrames();

        _buttonData = default;
        
        if (_hintable.IsShowing)
        {
            UIViewManager.HideHintStatic();
        }
        
        UIUpdater.RemoveElementFromUpdate(this);

    }

    #region MouseEvents

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the presence of HoldTime matters here; the delay itself comes from _prePinchTime. A
        // hold starts only for a left or right press whose matching action exists, and the middle
        // button is ignored.
        if (!_buttonData.HoldTime.HasValue)
        {
            return;
        }

        if (!_buttonData.OnClickAction.HasValue && !_buttonData.OnRightClickAction.HasValue)
        {
            return;
        }

        _currentButton = eventData.button;

        if (_currentButton == PointerEventData.InputButton.Left && !_buttonData.OnClickAction.HasValue)
        {
            return;
        }

        if (_currentButton == PointerEventData.InputButton.Right && !_buttonData.OnRightClickAction.HasValue)
        {
            return;
        }

        if (_currentButton == PointerEventData.InputButton.Middle)
        {
            return;
        }

        _holdTimer = _prePinchTime;
        // Registering with UIUpdater makes OnUiUpdate run each UI tick until pointer up, a full
        // exit or Hide removes it.
        UIUpdater.AddElementToUpdate(this);
    }
    public void OnUiUpdate()
    {
        if (!_buttonData.HoldTime.HasValue)
        {
            return;
        }

        // Unscaled time keeps the hold working while game time is paused or slowed.
        _holdTimer -= Time.unscaledDeltaTime;

        if (_holdTimer > 0f)
        {
            return;
        }

        // The timer is not reset after firing. With the default 0.2 seconds, once that delay
        // passes the action is queued on every following tick until release.
        if (_currentButton == PointerEventData.InputButton.Left)
        {
            GetAction(_buttonData.OnClickAction)?.Invoke();

            return;
        }

        if (_currentButton == PointerEventData.InputButton.Right)
        {
            GetAction(_buttonData.OnRightClickAction)?.Invoke();
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        _holdTimer = _prePinchTime;
        UIUpdater.RemoveElementFromUpdate(this);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Exits into child elements are ignored, so the hold continues while the pointer is over
        // the button's own children.
        if (!eventData.fullyExited)
        {
            return;
        }

        _holdTimer = _prePinchTime;
        UIUpdater.RemoveElementFromUpdate(this);
    }

    /// <summary>
    /// Создание действия на основании действия игрока из группы
    /// </summary>
    /// <param name="actionCallback">Действие игрока</param>
    /// <returns>Экземпляр действия</returns>
    private UnityAction GetAction(PlayerActionCallback? actionCallback)
    {
        // A null callback gives a null action, which is why OnUiUpdate uses ?.Invoke. Otherwise a
        // click only queues the callback for the input handler rather than running it immediately.
        return actionCallback == null ? null : () =>
        {
            UIInputHandler.PlayerActionContainer.Add(actionCallback.Value);
        };
    }

    #endregion
}
