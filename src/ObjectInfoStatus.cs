/*
 * Shows one status icon with its hint, alert marker and optional click action. Show rebinds the
 * button on every call and Hide clears it.
 */
using UI;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;

public class ObjectInfoStatus : MonoBehaviour
{
    [SerializeField] private HintableElement _hint;
    [SerializeField] private Image _icon;
    [SerializeField] private Image _alertIcon;
    [SerializeField] private Button _button;
    
    public void Show(ObjectInfoUIStatusData statusData)
    {
        // The alert icon is switched only when its state differs from the wanted one.
        if (statusData.doAlertFlashing != _alertIcon.gameObject.activeSelf)
        {
            _alertIcon.gameObject.SetActive(statusData.doAlertFlashing);
        }

        _icon.sprite = statusData.icon;
        _hint.Init(statusData.hint);
        
        gameObject.SetActive(true);
        
        // The button is interactable only when a clickAction exists. Old listeners are removed
        // first so a reused row doesn't stack earlier actions.
        _button.interactable = (statusData.clickAction != null);
        _button.onClick.RemoveAllListeners();
        _button.onClick.AddListener(() =>
        {
            statusData.clickAction();
        });
    }

    public void Hide()
    {
        gameObject.SetActive(false);
        // Hiding drops the listener and disables the button, so the hidden row keeps no click
        // action.
        _button.onClick.RemoveAllListeners();
        _button.interactable = false;
    }
}
