using Audio;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.Events;

/// <summary>
/// Скрипт для панели которая появляеться после прохождения финальной миссии вида
/// "Открыть администратоскую почту? [Посмотреть то что внутри] [Пропустить]"
/// </summary>
public class EndCampaignChoiceWindow : MonoBehaviour
{

    [SerializeField]
    private TMPro.TMP_Text _leftButtonText;
    [SerializeField]
    private TMPro.TMP_Text _rightButtonText;
    [SerializeField]
    private RectTransform _rectTransform;
    [SerializeField]
    private Canvas _canvas;
    [SerializeField]
    private CanvasGroup _canvasGroup;
    [SerializeField]
    private CanvasGroup _canvasGroupChild;
    [SerializeField]
    private float _showTime;
    [SerializeField]
    private Button _leftButton;
    [SerializeField]
    private Button _rightButton;
    [SerializeField]
    private VideoPlayer _player;

    /// <summary>
    /// Метод запускающий появление окна с передачей локализации, действий и анимации для каждой кнопки
    /// </summary>
    public void ShowTwoButtons(string leftButtonLocale, string rightButtonLocale, UnityAction leftAction, UnityAction rightAction, VideoClip clip)
    {
        // The left text goes on the left button and the right text on the right; the actions below
        // keep their own sides.
        _leftButtonText.text = leftButtonLocale;
        _rightButtonText.text = rightButtonLocale;
        Sequence show = DOTween.Sequence();
        // Alpha is clamped to 1, so fading to 2 reaches full opacity after about half of
        // _showTime; the child fades only after the parent's tween.
        show.Append(_canvasGroup.DOFade(2f, _showTime));
        show.Append(_canvasGroupChild.DOFade(1f, _showTime));
        // Old listeners are removed so reopening the window does not stack earlier actions.
        _leftButton.onClick.RemoveAllListeners();
        _leftButton.onClick.AddListener(leftAction);
        _leftButton.onClick.AddListener(Hide);
        _leftButton.onClick.AddListener(() => AudioManager.PlayUISound(UIAudioEvent.Click));
        _rightButton.onClick.RemoveAllListeners();
        _rightButton.onClick.AddListener(rightAction);
        _rightButton.onClick.AddListener(Hide);
        _rightButton.onClick.AddListener(() => AudioManager.PlayUISound(UIAudioEvent.CloseClick));
        _canvas.enabled = true;
        _player.clip = clip;
        _player.Play();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);

    }
    /// <summary>
    /// Меотд для выключения окна после появления
    /// </summary>
    private void Hide()
    {
        // Only the child group fades out; the canvas is disabled when the fade completes.
        _canvasGroupChild.DOFade(0, _showTime).OnComplete(() =>
        {
            _canvas.enabled = false;
        });
    }
    /// <summary>
    /// Метод для запуска этих действий из инспектора, для использования событий имннно блокировки курсора
    /// </summary>
    /// <param name="eventData">Событие блокировки для получения детей, клиент броут кастит на одного парента</param> 
    public void OnRightButtonClick(BaseEventData eventData)
    {
        // onClick already includes Hide, so Hide runs twice on this path.
        _rightButton.onClick?.Invoke();
        Hide();
    }
    /// <summary>
    /// Метод для запуска этих действий из инспектора, для использования событий имннно блокировки курсора
    /// </summary>
    /// <param name="eventData">Событие блокировки для получения детей, клиент броут кастит на одного парента</param> 
    public void OnLeftButtonClick(BaseEventData eventData)
    {
        _leftButton.onClick?.Invoke();
        Hide();
    }
}
