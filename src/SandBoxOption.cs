/*
 * A left/right option picker that cycles through a list of strings with wraparound, reports the
 * chosen index through onValueChanged, and shows each option as written or as a localization key.
 * Init fills the list, silently resets to the first option and rewires the arrows and callback.
 * Scrolling can also change the value; when a hover time is set, the scroll handler stays disabled
 * until the pointer has rested on the picker that long, timed by UIUpdater ticks.
 */
using System;
using System.Collections.Generic;
using Audio;
using UI;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Utility;

public class SandBoxOption : MonoBehaviour, IUIUpdateHandler, IPointerEnterHandler, IPointerExitHandler,
    ILocalizationUpdateHandler 
{
    /// <summary>
    /// Index of the selected option, clamped to 0 through options.Count - 1 whenever SetValue
    /// applies a change.
    /// </summary>
    [SerializeField]
    private int _value;

    [SerializeField]
    private Button _buttonLeft;
    
    [SerializeField]
    private Button _buttonRight;

    [SerializeField]
    private TMPro.TMP_Text _text;

    [SerializeField]
    private ScrollHandler _scrollHandler;

    /// <summary>
    /// Zero or less leaves the scroll handler as Awake found it; above zero, scrolling waits for
    /// this many unscaled seconds of hover.
    /// </summary>
    [SerializeField] 
    private float _hoverTimeForScroll;

    [SerializeField] 
    private Image _background;
    [SerializeField]
    private Color _interactableTextColor;
    [SerializeField]
    private Color _interactableBackColor;
    [SerializeField]
    private Color _notInteractableTextColor;
    [SerializeField]
    private Color _notInteractableBackColor;

    private float _focusTimer;
    
    [SerializeField] private bool _constLocalizeValue;

    public UnityEvent<int> onValueChanged;
    
    /// <summary>
    /// The options to choose from.
    /// </summary>
    /// <remarks>
    /// You can add or remove options at runtime.
    /// </remarks>
    public List<string> options;

    /// <summary>
    /// Turning it off hides both arrows, swaps to the non-interactable colors and makes OnScroll
    /// ignore input.
    /// </summary>
    public bool Interactable
    {
        get => _interactable;
        set
        {
            _interactable = value;
                
            _buttonLeft.gameObject.SetActive(_interactable);
            _buttonRight.gameObject.SetActive(_interactable);
            _text.color = _interactable ? _interactableTextColor : _notInteractableTextColor;
            _background.color = _interactable ? _interactableBackColor : _notInteractableBackColor;
        }
    }

    /// <summary>
    /// Needs at least one option; on an empty list the indexer throws.
    /// </summary>
    public string CurrentOption => options[_value];
    
    private bool _interactable = true;
    
    /// <summary>
    /// The index of the currently selected option. 0 is the first option, 1 is the second, and so on.
    /// </summary>
    /// <remarks>
    /// You can set the value at runtime to change which option is selected.
    /// </remarks>
    /// If a OnValueChanged callback was registered, it will get called.
    public int value
    {
        get { return _value; }
        set
        {
            SetValue(value);
        }
    }

    private void Awake()
    {
        if (_scrollHandler != null)
        {
            _scrollHandler.SetAction(OnScroll);
            if (_hoverTimeForScroll > 0)
            {
                _scrollHandler.SetEnabled(false);
            }
        }
    }

    public void Init(List<string> optionsTexts, Action<int> callback = null, bool constLocale = false)
    {
        options.Clear();
        foreach (var text in optionsTexts)
        {
            options.Add(text);
        }
        
        // In play mode this returns early when the index is already 0, so the text is refreshed
        // again at the end of Init, after the locale flag is set.
        SetValueWithoutNotify(0);
        onValueChanged.RemoveAllListeners();
        // Earlier listeners are removed, so only this wrapper runs; it plays a click and passes
        // the new index to the optional callback.
        onValueChanged.AddListener(
            (int x) =>
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
                callback?.Invoke(x);
            }
        );

        _buttonLeft.onClick.RemoveAllListeners();
        _buttonRight.onClick.RemoveAllListeners();
        
        _buttonLeft.onClick.AddListener(DecValue);
        _buttonRight.onClick.AddListener(IncValue);

        _constLocalizeValue = constLocale;

        RefreshShownValue();
    }

    private void IncValue()
    {
        // Wraps around: with 3 options, index 2 goes to 0, and DecValue takes 0 to 2.
        value = value == options.Count - 1 ? 0 : value + 1;
    }

    private void DecValue()
    {
        value = value == 0 ? options.Count - 1 : value - 1;
    }

    public void SetValueWithoutNotify(int input)
    {
        SetValue(input, false);
    }

    private void SetValue(int value, bool sendCallback = true)
    {
        // In play mode, choosing the current index or having no options does nothing and fires no
        // callback.
        if (Application.isPlaying && (value == _value || options.Count == 0))
        {
            return;
        }

        // Out-of-range input is clamped: 7 with 3 options becomes 2, and the callback gets the
        // clamped index.
        _value = Mathf.Clamp(value, 0, options.Count - 1);
        RefreshShownValue();
        
        if (sendCallback)
        {
            onValueChanged.Invoke(_value);
        }
    }

    public void RefreshShownValue()
    {
        string optionText = "";
        
        if (options.Count > 0 && _value >= 0)
            optionText = options[Mathf.Clamp(_value, 0, options.Count - 1)];
        
        // With the locale flag on, the option string is used as a key for
        // LocalizationStrings.GetUIString.
        _text.text = _constLocalizeValue ? LocalizationStrings.GetUIString(optionText) : optionText;
    }

    public void OnScroll(PointerEventData data)
    {
        if (!isActiveAndEnabled || !_interactable)
        {
            return;
        }
        
        var scrollDelta = data.scrollDelta;
        
        if (!data.IsScrolling())
        {
            return;
        }
        
        // Scrolling up selects the next option and scrolling down the previous one, wrapping like
        // the arrows.
        if (scrollDelta.y > 0)
        {
            IncValue();
        }
        else if (scrollDelta.y < 0)
        {
            DecValue();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_scrollHandler != null && _hoverTimeForScroll > 0)
        {
            UIUpdater.AddElementToUpdate(this);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_scrollHandler != null && _hoverTimeForScroll > 0)
        {
            // Leaving resets the timer and disables scrolling, so each new hover waits the full
            // delay again.
            UIUpdater.RemoveElementFromUpdate(this);
            _focusTimer = 0f;
            _scrollHandler.SetEnabled(false);
        }
    }

    public void OnUiUpdate()
    {
        if (_focusTimer < _hoverTimeForScroll)
        {
            // Unscaled time keeps the delay running while the time scale is zero; once the timer
            // reaches the hover time it stops growing and scrolling is enabled.
            _focusTimer += Time.unscaledDeltaTime;
            if (_hoverTimeForScroll > 0 && _focusTimer >= _hoverTimeForScroll)
            {
                _scrollHandler.SetEnabled(true);
            }
        }
    }

    public void OnLocalizationUpdate()
    {
        // Re-renders the text so options shown as localization keys follow a language change.
        RefreshShownValue();
    }
}
