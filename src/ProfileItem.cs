/*
 * A profile row in a list: Init must run first, wiring selection and removal to the profile
 * manager and storing the color set that Highlight and UnHighlight use to recolor the name and
 * toggle a back line on hover.
 */
using Audio;
using ScriptableObjectDefinitions;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Vector2 = UnityEngine.Vector2;

public class ProfileItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private Button _profileButton;
    [SerializeField]
    private TMPro.TextMeshProUGUI _nameText;
    [SerializeField]
    private Button _removeButton;
    [SerializeField]
    private GameObject _backLine;

    private MenuColorSet _colorSet;
    
    public void Init(string name, ProfileManager profileManager, MenuColorSet menuColorSet)
    {
        _colorSet = menuColorSet;
        
        _removeButton.gameObject.SetActive(true);
        
        _nameText.text = name + " . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . .";

        _profileButton.onClick.AddListener(() => profileManager.SelectProfile(name));
        // Removing plays a click sound before calling the manager; selecting plays none here.
        _removeButton.onClick.AddListener(() =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            profileManager.RemoveProfile(name);
        });

        UnHighlight();
    }

    /// <summary>
    /// Drops the listeners added in Init.
    /// </summary>
    private void OnDestroy()
    {
        _profileButton.onClick.RemoveAllListeners();
        _removeButton.onClick.RemoveAllListeners();
    }

    public void Highlight()
    {
        _nameText.color = (Color) _colorSet.highlightedColor2;
        _backLine.SetActive(true);
        AudioManager.PlayUISound(UIAudioEvent.Highlight);
    }
    
    public void UnHighlight()
    {
        _nameText.color = (Color) _colorSet.defaultColor2;
        _backLine.SetActive(false);
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        Highlight();
    }
    
    public void OnPointerExit(PointerEventData eventData)
    {
        // Exits into child elements are ignored, so the highlight holds until the pointer leaves
        // the row entirely.
        if (!eventData.fullyExited)
        {
            return;
        }
        
        UnHighlight();
    }
}
