/*
 * A row in the saved games list. Init stores the save's name, date and mission text, the
 * SavedGames owner and the color set, and toggles the version warning; SetAsLoad or SetAsSave must
 * follow it to fill the texts and wire the buttons for loading or saving. Hover highlighting
 * recolors the name and date and shows a back line.
 */
using Audio;
using ScriptableObjectDefinitions;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;
using Vector2 = UnityEngine.Vector2;

public class SavedGameItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private Button _loadButton;
    [SerializeField]
    private TMPro.TextMeshProUGUI _nameText;
    [SerializeField]
    private TMPro.TextMeshProUGUI _dateText;
    [SerializeField]
    private TMPro.TextMeshProUGUI _missionText;
    [SerializeField]
    private Button _removeButton;
    [SerializeField]
    private GameObject _backLine;
    [SerializeField]
    private GameObject _saveVersionWarning;

    private MenuColorSet _colorSet;
    private string _saveName;
    private string _dateString;
    private string _missionData;
    
    private SavedGames _savedGames;
    
    public void Init(string saveName, string dateString, string missionText, SavedGames savedGames, MenuColorSet menuColorSet, bool versionWarning = false)
    {
        _colorSet = menuColorSet;
        _saveName = saveName;
        _dateString = dateString;
        _missionData = missionText;
        _savedGames = savedGames;
        _saveVersionWarning.SetActive(versionWarning);
    }

    public void SetAsLoad(bool onlyProfile = false)
    {
        _removeButton.gameObject.SetActive(true);
        
        _nameText.text = _saveName + " . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . .";

        _loadButton.onClick.AddListener(() =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // With onlyProfile the save opens directly: the current profile is validated, map data
            // is refreshed for this save, and the campaign map is found, including inactive
            // objects, and opened; otherwise SavedGames asks for confirmation.
            if (onlyProfile)
            {
                Profiles.ValidateCurrentProfile();
                Profiles.RefreshMapDataForLoadingSave(_saveName);
                FindObjectOfType<CampaignMap>(true)!.Open(true);
            }
            else
            {
                _savedGames.ShowLoadConfirm(_saveName);
            }
        });
        
        _dateText.text = _dateString;
        _missionText.text = _missionData;
        
        _removeButton.onClick.AddListener(() =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _savedGames.RemoveGameButtonClick(_saveName);
        });

        UnHighlight();
    }
    
    /// <summary>
    /// A new-save row has no remove button and its click asks SavedGames for a name; an existing
    /// save asks to confirm overwriting it. onlyProfile is not read here.
    /// </summary>
    public void SetAsSave(bool newSave = false, bool onlyProfile = false)
    {
        _removeButton.gameObject.SetActive(!newSave);
        
        _nameText.text = _saveName + " . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . .";
        _missionText.text = _missionData;

        _loadButton.onClick.AddListener(() =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            if (newSave)
            {
                _savedGames.ShowEnterNameWindow();
            }
            else
            {
                _savedGames.ShowSaveRewriteConfirm(_saveName);
            }
        });
        
        _dateText.text = _dateString;
        
        // Unlike the load row, removal here plays no click sound.
        _removeButton.onClick.AddListener(() =>
        {
            _savedGames.RemoveGameButtonClick(_saveName);
        });

        UnHighlight();
    }
    
    /// <summary>
    /// Removes the listeners added by SetAsLoad or SetAsSave.
    /// </summary>
    private void OnDestroy()
    {
        _loadButton.onClick.RemoveAllListeners();
        _removeButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// The mission text keeps its color; only the name and date are highlighted.
    /// </summary>
    public void Highlight()
    {
        _nameText.color = (Color) _colorSet.highlightedColor2;
        _dateText.color = (Color) _colorSet.highlightedColor2;
        _backLine.SetActive(true);
        AudioManager.PlayUISound(UIAudioEvent.Highlight);
    }
    
    public void UnHighlight()
    {
        _nameText.color = (Color) _colorSet.defaultColor2;
        _dateText.color = (Color) _colorSet.defaultColor2;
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
