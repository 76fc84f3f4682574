/*
 * Fills one parameter row from ObjectInfoUIParameterData: the icon, the text, a UI-settings color
 * picked by whether the value is normal, increased or decreased, and the hint. It then activates
 * the row, and Hide deactivates it.
 */
using System;
using Systems.GameStateSystems;
using TMPro;
using UI;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;

public class ObjectInfoParameter : MonoBehaviour
{
    [SerializeField] private HintableElement _hint;
    [SerializeField] private Image _icon;
    [SerializeField] private TMP_Text _text;
    
    public void Show(ObjectInfoUIParameterData data)
    {
        _icon.sprite = data.icon;
        
        // Texts of 7 or more characters get a line break after each slash, so "120/200" wraps
        // after "120/". Shorter texts like "5/10" stay on one line.
        if (data.text.Length >= 7)
        {
            _text.text = data.text.Replace("/", "/\n");
        }
        else
        {
            _text.text = data.text;
        }
        switch (data.type)
        {
            case InfoParameterType.Normal:
                _text.color = GameState.Settings.globalSettings.data.uiSettings.textColor2;
                break;
            case InfoParameterType.Increased:
                _text.color = GameState.Settings.globalSettings.data.uiSettings.textColor3;
                break;
            case InfoParameterType.Decreased:
                _text.color = GameState.Settings.globalSettings.data.uiSettings.textColor4;
                break;
            // Any other InfoParameterType throws, so a new enum value needs its own case and color
            // here.
            default:
                throw new ArgumentOutOfRangeException();
        }   
        
        _hint.Init(data.hint);
        
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
