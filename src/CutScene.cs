using System.Linq;
using Audio;
using DG.Tweening;
using Systems.GameStateSystems;
using UI;
using UI.Cutscenes;
using UI.New;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using UnityEngine.UI;
using UnityEngine.Video;
using Object = UnityEngine.Object;
using TextBubbleTimeline = UI.Cutscenes.TextBubbleTimeline;
using TextPanelTimeline = UI.Cutscenes.TextPanelTimeline;

/// <summary>
/// Скрипт управления показом катсцен
/// </summary>
public class CutScene : MonoBehaviour, UI.InterfacesStorage.IUIUpdateHandler
{
    [SerializeField]
    private CanvasGroup _group;
    [SerializeField]
    private Button _skipButton;
    [SerializeField]
    private ChangeMissionBranchPanel _changeMissionBranchPanel;
    [SerializeField]
    private Credits _credits;
    [SerializeField]
    private PlayableDirector _playableDirector;
    [SerializeField]
    private VideoPlayer _player;
    [SerializeField]
    private Image _skipImage;
    [SerializeField]
    private TMPro.TMP_Text _pauseText;
    [SerializeField]
    private float _skipHoldTime;
    [SerializeField]
    private float _afkTime;
    [SerializeField]
    private GameObject _textPanel;

    /// <summary>
    /// Reads the data of the last show task, so it is only meaningful after CreateShowTask has set
    /// _data.
    /// </summary>
    private static bool SkipBlocked => _data.skipBlocked;
    /// <summary>
    /// True only while the scene instance exists and its object is active; false before Awake and
    /// after OnDestroy.
    /// </summary>
    public static bool InPlay => _instance != null && _instance.gameObject.activeSelf;

    private Sequence _sequenceFade;

    private static CutScene _instance;
    private static ScriptableObjectDefinitions.CutSceneData _data;
    /// <summary>
    /// When set, every later CreateShowTask plays this data instead of the one passed in, until
    /// Clear resets it.
    /// </summary>
    private static ScriptableObjectDefinitions.CutSceneData? _substitutionData;                                         //подменная катсцена

    private static System.Action _hideHandle;                                                                           //колбэк на скрытие самой катсцены
    /// <summary>
    /// Show tasks may be created before the scene object wakes; Awake replays them from these
    /// static flags.
    /// </summary>
    private static bool _showTaskExist;                                                                                 //если true - то открыть катсцену при её запуске
    private static bool _disableTaskExist;                                                                              //если true - принудительно закрывает катсцену (используется только при выводе окна подключения/переподключения при потере связи с сервером)
    private static bool _showCreditsOnEnd;

    private Sequence _holdSequence;
    private float _holdTimer;
    private float _afkTimer;


    /// <summary>
    /// Applies pending tasks in order: a show first, then a disable, so a pending disable wins over
    /// a pending show.
    /// </summary>
    private void Awake()
    {
        _instance = this;
        if (_showTaskExist)
        {
            Show();
        }

        if (_disableTaskExist)
        {
            Disable();
        }
    }

    /// <summary>
    /// Static state outlives the instance, so it is reset here to keep a stale callback or
    /// substitution from reaching the next scene.
    /// </summary>
    private void OnDestroy()
    {
        _instance = null;
        Clear();
        _sequenceFade?.Kill();
    }

    private void Clear()
    {
        _showTaskExist = false;
        _hideHandle = null;
        _disableTaskExist = false;
        _substitutionData = null;
        _showCreditsOnEnd = false;
    }

    /// <summary>
    /// Показать катсцену
    /// </summary>
    private void Show()
    {
        // Bubbles start hidden; the timeline tracks bound below switch them on as the cutscene
        // runs.
        foreach (CutsceneBubble bubble in GetComponentsInChildren<CutsceneBubble>())
        {
            bubble.gameObject.SetActive(false);
        }

        _pauseText.text = LocalizationStrings.GetCutScenesString("cutscene_space_button_pause");

        AudioManager.SetPreCutsceneSoundState();
        GameState.UIState.cutsceneIsPlaying = true;

        HideUI();
        _skipImage.fillAmount = 0f;
        // Drops the last frame left in the shared render texture so it does not flash before
        // playback starts.
        _player.targetTexture.Release();

        _skipButton.interactable = !SkipBlocked;
        _skipButton.GetComponent<TMPro.TMP_Text>().text = LocalizationStrings.GetCutScenesString(SkipBlocked ? "cut_scene_unskipable" : "cut_scene_button");
        gameObject.SetActive(true);

        TimelineAsset asset = _data.timelineAssetReference.OperationHandle.Result as TimelineAsset;

        _playableDirector.playableAsset = asset;
        _playableDirector.Play(asset);

        int indexer = 0;
        // Bubble tracks are bound in output order to bubbles taken in reverse scene order; the
        // timeline must not hold more bubble tracks than there are bubbles, or indexing fails.
        CutsceneBubble[] bubbles = FindObjectsOfType<CutsceneBubble>(true).Reverse().ToArray();
        foreach (PlayableBinding binding in _playableDirector.playableAsset.outputs)
        {
            if (binding.sourceObject is UI.Cutscenes.TextBubbleTimeline.TextBubbleTrack)
            {
                _playableDirector.SetGenericBinding(binding.sourceObject, bubbles[indexer].gameObject);
                indexer++;
            }
            if (binding.sourceObject is UI.Cutscenes.TextPanelTimeline.TextPanelTrack)
            {
                _playableDirector.SetGenericBinding(binding.sourceObject, _textPanel);
            }
            // An animation track animates the bubble bound by the bubble track just before it, so
            // track order in the timeline matters.
            if (binding.sourceObject is UnityEngine.Timeline.AnimationTrack && indexer > 0)
            {
                _playableDirector.SetGenericBinding(binding.sourceObject, bubbles[indexer - 1].gameObject);
            }
        }

        // Fades in only when the group is not already fully visible, so a repeated show does not
        // restart the fade.
        if (_group.alpha < 1f)
        {
            _group.DOFade(1f, 1f);
        }

        _playableDirector.time = 0;
        UIUpdater.AddElementToUpdate(this);
        _afkTimer = 0f;
    }

    /// <summary>
    /// Скрыть катсцену
    /// </summary>
    public void Hide()
    {
        // Updates stop at once, while deactivation, the hide callback and the clearing of static
        // state wait for the half-second fade to finish.
        _sequenceFade = DOTween.Sequence();
        
        UIUpdater.RemoveElementFromUpdate(this);
        _sequenceFade.Append(_group.DOFade(0f, .5f).OnComplete(() =>
        {
            gameObject.SetActive(false);
            _hideHandle?.Invoke();
            Clear();

            AudioManager.SetMusicStateStatic(MusicState.Idle);
        }));
    }
    /// <summary>
    /// Скрыть катсцену мгновенно (используется при отключении от сервера)
    /// </summary>
    public static void HideImmediate()
    {
        // The callback is dropped first so that hiding on disconnect does not trigger what
        // normally follows the cutscene.
        _hideHandle = null;
        _instance.Hide();
    }

    /// <summary>
    /// Создать задачу на показ катсцены при её запуске
    /// </summary>
    /// <param name="data">Данные</param>
    /// <param name="hideHandle"></param>
    public static void CreateShowTask(ScriptableObjectDefinitions.CutSceneData data, System.Action hideHandle = null)
    {
        // A substitution set earlier takes priority over the data passed in.
        _data = _substitutionData ?? data;
        _hideHandle = hideHandle;
        _showTaskExist = true;

        if (_instance != null)
        {
            _instance.Show();
        }
    }
    /// <summary>
    /// Создать задачу на показ катсцены при её запуске с последующим открытием смены выбора миссии (используется только в конце сюжета)
    /// </summary>
    /// <param name="data">Данные</param>
    /// <param name="hideHandle"></param>
    public static void CreateShowTask(ScriptableObjectDefinitions.CutSceneData data, ChangeMissionBranchPanel.ChangeMissionPanelData changeBranchData, System.Action hideHandle = null)
    {
        _data = _substitutionData ?? data;
        _showTaskExist = true;

        // With no instance yet, only the data and flag are stored; the branch panel data and
        // callback are lost in that case.
        if (_instance == null)
        {
            return;
        }

        _instance._changeMissionBranchPanel.Init(changeBranchData);
        // The branch choice panel opens before the caller's own hide callback runs.
        _hideHandle = () =>
        {
            _instance._changeMissionBranchPanel.Show();
            hideHandle?.Invoke();
        };
        _instance.Show();
    }

    /// <summary>
    /// Подмена катсцены
    /// </summary>
    /// <param name="data"></param>
    public static void DataSubstitute(ScriptableObjectDefinitions.CutSceneData data)
    {
        _substitutionData = data;
    }

    /// <summary>
    /// Создать задачу на отключение показа катсцены (используется при выводе экрана отключения/переподключения при потере связи с сервером)
    /// </summary>
    public static void CreateDisableTask()
    {
        _disableTaskExist = true;
        if (_instance != null)
        {
            _instance.Disable();
        }
    }
    /// <summary>
    /// Отключить показ катсцены (используется при выводе экрана отключения/переподключения при потере связи с сервером)
    /// </summary>
    private void Disable()
    {
        if (_instance != null)
        {
            _instance.gameObject.SetActive(false);
        }
        _disableTaskExist = false;
    }

    /// <summary>
    /// Пропуск катсцены
    /// </summary>
    public static void Skip()
    {
        if (SkipBlocked)
        {
            return;            
        }
        // For scenes that stay on end, playback jumps to 0.1 s before the clip end and freezes
        // there instead of closing.
        if (_data.stayOnEnd)
        {
            _instance._player.time = _instance._player.clip.length - .1f;
            _instance.PauseOnEnd();
        }
        else
        {
            _instance.Hide();
        }
    }

    public static void SetCreditsOnEnd()
    {
        _showCreditsOnEnd = true;
    }

    private void HoldShow()
    {
        // Kill(true) completes the running fade before starting the opposite one, so the image
        // never stops half-faded.
        _holdSequence?.Kill(true);
        _holdSequence = DOTween.Sequence();
        
        _holdSequence.Append(_skipImage.DOFade(1f, .5f));
    }

    private void HoldHide()
    {
        _holdSequence?.Kill(true);
        _holdSequence = DOTween.Sequence();
        
        _holdSequence.Append(_skipImage.DOFade(0f, .5f));
    }
    public void OnUiUpdate()
    {
        float value = (float)_playableDirector.time;
        // Within 0.1 s of the timeline end the scene counts as finished; with credits it hands
        // over to them and stops updating.
        if (_playableDirector.playableAsset.duration - value < .1f)
        {
            if (_showCreditsOnEnd)
            {
                _credits.GetComponent<Image>().color = new Color(0f,0f,0f);
                _credits.Show(Hide);
                AudioManager.PlayCredits();
                // Fades the music to silence over 3 s, starting 117 s after the credits begin.
                UIUpdater.CreateDelayedTask(() =>
                {
                    AudioManager.SetMusicVolume(0f, 3f);
                }, 117f);
                _playableDirector.Stop();
                UIUpdater.RemoveElementFromUpdate(this);
                return;
            }
            if (!_data.stayOnEnd)
            {
                Hide();
            }
            else
            {
                PauseOnEnd();
            }
        }

        if (Input.anyKeyDown)
        {
            _afkTimer = 0f;
            _holdTimer = 0f;
            // Controls reappear on a key press only after the first second of playback.
            if (!_skipButton.gameObject.activeSelf && _playableDirector.time > 1f)
            {
                ShowUI();
            }
        }

        if (Input.GetKeyUp(KeyCode.Escape))
        {
            HoldHide();
        }

        if (Input.GetKey(KeyCode.Escape) && !SkipBlocked)
        {
            // A zero timer marks the start of a hold, so the skip image fades in once per hold.
            if (_holdTimer == 0f)
            {
                HoldShow();
            }
            _holdTimer += Time.unscaledDeltaTime;
            if (_holdTimer > _skipHoldTime)
            {
                // Skip fires every frame while the hold timer stays past the threshold.
                Skip();
            }
            _skipImage.fillAmount = _holdTimer / _skipHoldTime;
            _afkTimer = 0f;
        }
        else
        {
            // Releasing lets the timer drain below zero; the fill is clamped to 0..1, and the next
            // key press resets the timer to zero.
            _holdTimer -= Time.unscaledDeltaTime;
            _skipImage.fillAmount = Mathf.Clamp(_holdTimer / _skipHoldTime, 0f, 1f);
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            TogglePause();
        }

        // The idle timer runs only while controls are visible and playback is running, so a paused
        // scene keeps its controls.
        if (_skipButton.gameObject.activeSelf && _playableDirector.state == PlayState.Playing)
        {
            _afkTimer += Time.unscaledDeltaTime;

            if (_afkTimer > _afkTime)
            {
                HideUI();
            }
        }
    }

    private void PauseOnEnd()
    {
        // The hide callback runs here although the scene stays on screen, so what follows can open
        // over the frozen last frame.
        _hideHandle?.Invoke();

        _playableDirector.Pause();
        UIUpdater.RemoveElementFromUpdate(this);
        HideUI();
    }

    public void TogglePause()
    {
        if (_playableDirector.state == PlayState.Playing)
        {
            _pauseText.text = LocalizationStrings.GetCutScenesString("cutscene_space_button_continue");
            _playableDirector.Pause();
        }
        else
        {
            _pauseText.text = LocalizationStrings.GetCutScenesString("cutscene_space_button_pause");
            _playableDirector.Resume();
        }
    }

    private void HideUI()
    {
        _skipButton.gameObject.SetActive(false);
        _pauseText.gameObject.SetActive(false);
    }

    private void ShowUI()
    {
        _skipButton.gameObject.SetActive(true);
        _pauseText.gameObject.SetActive(true);
    }
}
