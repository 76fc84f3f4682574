/*
 * Shows a checklist entry with localized text, an optional counter, a check mark that pops in when
 * done, and strike-through lines over each text line. Awake hides the entry, InitialSet fills and
 * shows it, and SetValues then animates only changes between done and undone. AlignTextLines
 * derives the line count from the text height and shows or hides the matching cross lines for the
 * current state.
 */
using DG.Tweening;
using TMPro;
using UI;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;

public class ToggleCheck : MonoBehaviour, ILocalizationUpdateHandler
{
    [SerializeField] private Image _checkBack;
    [SerializeField] private RectTransform _checkOnMark;
    [SerializeField] private TMP_Text _text;
    [SerializeField] private TMP_Text _counterText;
    [SerializeField] private RectTransform[] _crossLines;
    [SerializeField] private Color _doneTextColor;
    [SerializeField] private Color _undoneTextColor;
    [SerializeField] private Sprite _doneCheckBackSprite;
    [SerializeField] private Sprite _undoneCheckBackSprite;
    [SerializeField] private float _animationTime;
    [SerializeField] private float _maxTextWidth;

    private string _textKey;
    private string _localeTableKey;
    private float _crossLineWidth;
    
    private bool _isDone;
    
    private const float ONE_LINE_HEIGHT = 39f;
    
    public bool IsActive => gameObject.activeSelf;
    
    private void Awake()
    {
        // Full strike width is taken from the first cross line, so at least one must be assigned;
        // the done animation grows the lines to this width.
        _crossLineWidth = _crossLines[0].sizeDelta.x;
        Hide();
    }
    
    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void InitialSet(string localeTableKey, string textKey, bool doneValue, string counterText = null)
    {
        _localeTableKey = localeTableKey;
        _textKey = textKey;

        var isUseCounter = !string.IsNullOrEmpty(counterText);
        // The counter's parent is shown only when a non-empty counter text is given.
        _counterText.transform.parent.gameObject.SetActive(isUseCounter);

        // Resetting to undone first hides the check mark, so a done value passed to SetValues then
        // plays the pop animation.
        SetUndone();
        SetValues(doneValue, counterText);

        if (isUseCounter)
        {
            _counterText.text = counterText;
        }

        UpdateText();
        
        gameObject.SetActive(true);
    }

    public void SetValues(bool doneValue, string counterText = null)
    {
        // An empty counter leaves the previous counter text in place.
        if (!string.IsNullOrEmpty(counterText))
        {
            _counterText.text = counterText;
        }

        if (doneValue && !_checkOnMark.gameObject.activeSelf)
        {
            AnimateDone();
        }
        
        if (!doneValue && _checkOnMark.gameObject.activeSelf)
        {
            SetUndone();
        }
    }

    private void AnimateDone()
    {
        _checkBack.sprite = _doneCheckBackSprite;
        _text.color = _doneTextColor;
        _checkOnMark.gameObject.SetActive(true);
        var sequence = DOTween.Sequence();
        // The mark starts at zero scale from SetUndone, overshoots to double size in 30% of
        // _animationTime and settles at normal size in the remaining 70%; with 1 second that is
        // 0.3 and 0.7 seconds.
        sequence.Append(_checkOnMark.transform.DOScale(Vector3.one * 2f, _animationTime * 0.3f));
        sequence.Append(_checkOnMark.transform.DOScale(Vector3.one, _animationTime * 0.7f));
        
        _isDone = true;
        AlignTextLines();
    }
    
    private void SetUndone()
    {
        _checkBack.sprite = _undoneCheckBackSprite;
        _text.color = _undoneTextColor;

        _isDone = false;
        AlignTextLines();
        _checkOnMark.gameObject.SetActive(false);
        _checkOnMark.transform.localScale = Vector3.zero;
    }

    private void UpdateText()
    {
        if (string.IsNullOrEmpty(_textKey)) return;
        _text.text = LocalizationStrings.GetStringAtTable(_localeTableKey, _textKey);
        
        // The line count depends on the text's rect height, which new text can change, so the
        // alignment is queued through UIUpdater rather than run at once.
        UIUpdater.CreateDelayedTaskForFrames(AlignTextLines, 2);
    }

    private void AlignTextLines()
    {
        int lines = (int) (_text.rectTransform.sizeDelta.y / ONE_LINE_HEIGHT);
        
        for (int i = 0; i < _crossLines.Length; i++)
        {
            if (i < lines)
            {
                _crossLines[i].gameObject.SetActive(_isDone);
                _crossLines[i].DOSizeDelta(new Vector2((_isDone ? _crossLineWidth : 0f), _crossLines[i].sizeDelta.y),
                    _animationTime * 0.7f);
            }
            else
            {
                _crossLines[i].gameObject.SetActive(false);
            }
        }
    }

    public void OnLocalizationUpdate()
    {
        UpdateText();
    }
}
