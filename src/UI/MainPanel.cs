/*
 * Drives the wave indicator on the main panel from game state. UpdateWaveState scans the wave
 * configuration for the earliest upcoming non-minor wave and its number. UpdateWaveCounter then
 * shows either a minutes:seconds countdown, once that wave's prediction time is reached, or the
 * day number with a day/night icon. UpdateWaveState also registers the panel with UIUpdater, so
 * OnUiUpdate reruns the counter each tick, and _waveCounterState keeps one-time sprite, hint and
 * layout changes from repeating. StartInit sets _hasPinata and, in sandbox missions, moves the
 * counters under a separate anchor; while _hasPinata is set, the same widgets count Saranga
 * rituals instead of waves.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DG.Tweening;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Input;
using Systems;
using Systems.GameStateSystems;
using TMPro;
using Unity.Mathematics;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UI.Sandbox;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class MainPanel : MonoBehaviour, IResolutionUpdateHandler, ILocalizationUpdateHandler, IGameStateUpdateConsumer, IUIUpdateHandler
    {
        [SerializeField]
        [Header("Wave indicator")]
        private Sprite _waveSprite;

        [SerializeField]
        private Sprite _activeWaveSprite;

        [SerializeField]
        private Sprite _daySprite;
        
        [SerializeField]
        private Sprite _nightSprite;
        
        [SerializeField]
        private Image _waveImage;

        [SerializeField]
        private TMP_Text _waveCountText;

        [SerializeField]
        private GameObject _waveCounterObject;
        
        [SerializeField]
        private TMP_Text _waveTimeTextMinutes;

        [SerializeField]
        private TMP_Text _waveTimeTextSeconds;

        [SerializeField]
        private GameObject _waveDaysCountObject;

        [SerializeField]
        private TMP_Text _waveDaysCountText;
        
        [SerializeField]
        private Image _dayNightImage;
        
        [SerializeField]
        private HintableElement _waveHint;
        
        [SerializeField]
        private GameObject _waveIndicatorObject;
        
        [SerializeField]
        private GameObject _waveBackObject;

        [SerializeField]
        private RectTransform _rectTransform;
        
        [SerializeField]
        private Image _backImage;
        
        [SerializeField]
        private RectTransform _sandBoxCountAnchor;
        
        [SerializeField]
        private Sprite _sandBoxBackSprite;
        
        [SerializeField]
        private Sprite _defaultBackSprite;
        
        [SerializeField]
        private GameObject _sandBoxTimerBack;
        
        [SerializeField]
        private GameObject _sandBoxTextDecor;
        
        [SerializeField]
        private Button _sandBoxSetupButton;
        
        [SerializeField]
        private Button _sandStartWaveButton;

        [SerializeField]
        private PlayerHotkey _sandboxPanelHotkey;
        
        [SerializeField]
        private PlayerHotkey _sandBoxPanelAdditionalHotkey;

        [SerializeField]
        private RectTransform _sandBoxCountSizeRect;
        
        [SerializeField]
        private RectTransform _waveDaysCountRect;

        [SerializeField]
        private Sprite _pinataSprite;
        
        [SerializeField]
        private Sprite _pinataActiveSprite;

        /// <summary>
        /// Once SetWaveIndicatorInactive sets this, UpdateWaveState and UpdateWaveCounter return at
        /// once; nothing in this class clears it.
        /// </summary>
        private bool _IgnoreWaves = false;

        /// <summary>
        /// Hidden through UIViewManager whenever the counter switches to another state, but only
        /// while IsValid reports true.
        /// </summary>
        private CharacterMessageHideContainer _dialogueMessage;
        
        /// <summary>
        /// Records which layout is on screen, so sprites, hints and rebuilds are applied only on a
        /// change. Resetting it to Initial makes the next UpdateWaveCounter reapply them.
        /// </summary>
        private WaveCounterState _waveCounterState = WaveCounterState.Initial;
        
        /// <summary>
        /// Next major wave and its derived numbers, filled by UpdateWaveState and read by
        /// UpdateWaveCounter; a null _nextWave means no timed wave is ahead.
        /// </summary>
        private WaveNative? _nextWave;
        private int _totalWavesCount;
        private int _nextWaveNumber;
        private int _nextWaveDayNumber;
        private bool _nextWaveIsDay;
        /// <summary>
        /// Active-wave count seen by the previous UpdateWaveCounter call; used to notice when that
        /// count changes.
        /// </summary>
        private int _prevCount;

        /// <summary>
        /// True only when the disaster config holds a SarangaRituals entry; it routes every update
        /// to the ritual counter instead of the wave counter.
        /// </summary>
        private bool _hasPinata;

        /// <summary>
        /// Time and 1-based number of the next ritual, cached by UpdateSarrangaCounter so
        /// UpdateRitualPrediction can run its countdown each tick without rescanning.
        /// </summary>
        private float _nextPinataTime;
        private float _nextPinataNumber;

        private bool IsSandbox => GameState.Settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox;

        /// <summary>
        /// Recomputes the next wave, its number and the total, writes the count text, then redraws
        /// through UpdateWaveCounter. In ritual missions it hands off to UpdateSarrangaCounter
        /// instead.
        /// </summary>
        public void UpdateWaveState()
        {
            if (_IgnoreWaves)
            {
                return;
            }
            if (_hasPinata)
            {
                UpdateSarrangaCounter();
                return;
            }
            // Cleared first, so that without a created waves config _nextWave stays null and the
            // counter takes its no-wave layout.
            _nextWaveIsDay = false;
            _nextWave = null;
            _totalWavesCount = 0;
            _nextWaveNumber = 0;
            _nextWaveDayNumber = 0;

            if (GameState.WavesConfig.IsCreated)
            {
                var daylength = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
                var cycleStartOffset = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig
                    .cycleLengthOffset;
                // Sums spawnsCount over every non-minor wave, so the next number is that sum plus
                // one. For example, counts of 2 and 1 give wave 4.
                var waveStack = 0;
                var minTime = float.MaxValue;
                for (var i = 0; i < GameState.WavesConfig.waves.Length; ++i)
                {
                    var wave = GameState.WavesConfig.waves[i];
                    if (wave.waveType == WaveType.Minor)
                        continue;
                    ++_totalWavesCount;
                    var time = wave.GetNextSpawnTime();
                    waveStack += wave.waveDynamicData.spawnsCount;
                    // Skips waves whose next spawn is not after the current time, or is later than
                    // the best found so far. On equal times, the later wave in the array replaces
                    // the earlier one.
                    if (time <= GameState.CommonState.elapsedTime || time > minTime)
                        continue;
                    minTime = time;
                    // Day numbers are 1-based. For example, day length 600 and spawn time 1500
                    // give 1500/600 = 2.5, so day 3 with fraction 0.5. With cycleLengthOffset 0.6
                    // that fraction is below the offset, so it counts as day.
                    _nextWaveDayNumber = (int)(time / daylength) + 1;
                    var frac = math.frac(time / daylength);
                    _nextWaveIsDay = (frac < cycleStartOffset);
                    _nextWave = wave;
                }

                _nextWaveNumber = waveStack + 1;
                // In sandbox the numbers come from the attack set. lastAttackIndex 2 gives
                // lastIndex 3 and wave 4, while -1 gives lastIndex 0 and wave 1. The total adds
                // the attacks that have at least one wave component.
                if (IsSandbox)
                {
                    var lastIndex = GameState.SandboxAttackSet.lastAttackIndex < 0 ? 0 : GameState.SandboxAttackSet.lastAttackIndex + 1;
                    _nextWaveNumber = lastIndex + 1;
                    _totalWavesCount = lastIndex + GameState.SandboxAttackSet.attacks.Count(a => a.wave.waveComponents.Length != 0);
                }
                
                // TriggerOnly and Sandbox drop _nextWave, so UpdateWaveCounter takes the no-wave
                // branch, and they leave the count text as it was. An unknown mode throws.
                switch (GameState.WavesConfig.waveCounterMode)
                {
                    case WavesMode.Finite: 
                        _waveCountText.text = string.Format("{0}/{1}", _nextWaveNumber, _totalWavesCount);
                        break;
                    case WavesMode.Infinite:
                        _waveCountText.text = string.Format("{0}", _nextWaveNumber);
                        break;
                    case WavesMode.TriggerOnly:
                        _nextWave = null;
                        break;
                    case WavesMode.Sandbox:
                        _nextWave = null;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Forces UpdateWaveCounter to reapply the sprites and hints of whatever state it lands
            // in.
            _waveCounterState = WaveCounterState.Initial;
            UpdateWaveCounter();
            UIUpdater.AddElementToUpdate(this);
        }

        /// <summary>
        /// The button is usable only when value is true. Its hint then shows the summon title,
        /// otherwise the in-progress description, with the other field set to null.
        /// </summary>
        public void SetSandboxWaveButton(bool value)
        {
            _sandStartWaveButton.interactable = value;
            var hintable = _sandStartWaveButton.GetComponent<HintableElement>();
            hintable.data.Tittle = value ? "menu_sandbox_summon_wave_hint" : null;
            hintable.data.Description = value ? null : "menu_sandbox_summon_wave_in_progress_hint";
        }

        /// <summary>
        /// Renders the state cached by UpdateWaveState and is called every tick through OnUiUpdate.
        /// It decides between three cases: no wave ahead, the countdown window, and a wave on a
        /// later day.
        /// </summary>
        private void UpdateWaveCounter()
        {
            if (_hasPinata || _IgnoreWaves)
            {
                return;
            }

            if (IsSandbox)
            {
                // Summoning is allowed only while no wave is active.
                SetSandboxWaveButton(GameState.ActiveWavesId.Count == 0);
            }
            
            // No timed wave ahead: hide the counters once, then decide whether per-tick updates
            // can stop.
            if (_nextWave == null)
            {
                if (_waveCounterState != WaveCounterState.LastWave)
                {
                    _waveImage.sprite = _waveSprite;
                    _waveDaysCountObject.SetActive(false);
                    _waveCounterObject.SetActive(false);
                    _waveCounterState = WaveCounterState.LastWave;
                    UIViewManager.RemoveWaveIndicator(new int2(-1, -1)); 
                    if (_dialogueMessage.IsValid)
                        UIViewManager.HideCharacterMessage(_dialogueMessage);

                    // Outside sandbox the whole indicator is hidden. In sandbox it stays visible
                    // with the idle decor, background sprite and no count text.
                    if (!IsSandbox)
                    {
                        _waveBackObject.SetActive(false);
                        _waveIndicatorObject.SetActive(false);
                    }
                    else
                    {
                        _sandBoxTimerBack.SetActive(false);
                        _sandBoxTextDecor.SetActive(true);
                        _backImage.sprite = _sandBoxBackSprite;
                        _waveCountText.gameObject.SetActive(false);
                    }
                }

                // Per-tick updates stop only on a call where the active-wave count differs from
                // the previous call's count.
                if (_prevCount != GameState.ActiveWavesId.Count)
                {
                    UIUpdater.RemoveElementFromUpdate(this);
                }

                _prevCount = GameState.ActiveWavesId.Count;
                return;
            }

            _prevCount = GameState.ActiveWavesId.Count;
            if (IsSandbox)
            {
                _sandBoxTimerBack.SetActive(true);
                _sandBoxTextDecor.SetActive(false);
                _backImage.sprite = _defaultBackSprite;
                _waveCountText.gameObject.SetActive(true);
                // Resized one frame later, after the counters just switched on have had a layout
                // pass.
                UIUpdater.CreateDelayedTaskForFrames(AdjustSandboxCount, 1);
            }
            
            _waveBackObject.SetActive(true);
            _waveIndicatorObject.SetActive(true);
            var daylength = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
            var timeToNextWave = _nextWave.Value.GetNextSpawnTime();
            var timeToShowMarker =  _nextWave.Value.GetNextSpawnPredictionTime(daylength);
            var seconds = timeToNextWave - GameState.CommonState.elapsedTime;
            // Countdown window: from the prediction time up to the spawn time, both ends
            // inclusive. Inside it seconds cannot be negative.
            if (timeToShowMarker <= GameState.CommonState.elapsedTime && GameState.CommonState.elapsedTime <= timeToNextWave)
            {
                // The hint and dialogue change only on entering this state; the timer text below
                // refreshes every call.
                if (_waveCounterState != WaveCounterState.WaveInDay)
                {
                    _waveHint.data.Tittle = LocalizationStrings.GetHintsString("hint_wave_soon", _nextWaveNumber, _totalWavesCount);
                    if (_dialogueMessage.IsValid)
                        UIViewManager.HideCharacterMessage(_dialogueMessage);
                }

                _waveCounterState = WaveCounterState.WaveInDay;
                _waveImage.sprite = _activeWaveSprite;
                _waveDaysCountObject.SetActive(false);
                _waveCounterObject.SetActive(true);
                // Minutes and Seconds are TimeSpan components, so 125.4 seconds shows as 02 and
                // 05.
                var span = TimeSpan.FromSeconds(seconds);
                _waveTimeTextMinutes.text = string.Format("{0:D2}", span.Minutes);
                _waveTimeTextSeconds.text = string.Format("{0:D2}", span.Seconds);
                return;
            }

            // The day number, icon and hint are written only on entering this state. They stay as
            // they are until _waveCounterState is reset.
            if (_waveCounterState != WaveCounterState.WaveLater)
            {
                _waveCounterState = WaveCounterState.WaveLater;
                _waveImage.sprite = _waveSprite;
                _waveDaysCountObject.SetActive(true);
                _waveCounterObject.SetActive(false);
                _dayNightImage.sprite = _nextWaveIsDay ? _daySprite : _nightSprite;
                _waveDaysCountText.text = _nextWaveDayNumber.ToString();

                // Infinite mode has no total, so its hint leaves the total out.
                _waveHint.data.Tittle = GameState.WavesConfig.waveCounterMode == WavesMode.Infinite 
                    ? LocalizationStrings.GetHintsString("hint_wave_later_without_total", _nextWaveNumber, _nextWaveDayNumber, LocalizationStrings.GetHintsString(_nextWaveIsDay ? "hint_day" : "hint_night")) 
                    : LocalizationStrings.GetHintsString("hint_wave_later", _nextWaveNumber, _totalWavesCount, _nextWaveDayNumber, LocalizationStrings.GetHintsString(_nextWaveIsDay ? "hint_day" : "hint_night"));
                
                UIViewManager.RemoveWaveIndicator(new int2(-1, -1));
                if (_dialogueMessage.IsValid)
                    UIViewManager.HideCharacterMessage(_dialogueMessage);
                
                // Rebuilds the layout after the text and active children change, so the indicator
                // resizes to fit.
                ContentRebuilder.RebuildContent(_waveIndicatorObject.GetComponent<RectTransform>());
                _waveDaysCountText.SetAllDirty();
            }
        }

        /// <summary>
        /// Shows or hides all four wave-indicator objects together.
        /// </summary>
        private void ToggleWaveCounter(bool show)
        {
            _waveDaysCountObject.SetActive(show);
            _waveCounterObject.SetActive(show);
            _waveIndicatorObject.SetActive(show);
            _waveBackObject.SetActive(show);
        }

        /// <summary>
        /// Layouts the wave counter can be in. Initial matches none of them, so it forces the next
        /// update to reapply its one-time changes.
        /// </summary>
        private enum WaveCounterState
        {
            Initial,
            LastWave,
            WaveInDay,
            WaveLater
        }

        /// <summary>
        /// Runs in two steps: rebuild the day-count layout, then one frame later copy the size of
        /// whichever counter is active onto the sandbox size rect and rebuild its parent. The delay
        /// lets the first rebuild's size settle before it is read.
        /// </summary>
        private void AdjustSandboxCount()
        {
            ContentRebuilder.RebuildContent(_waveDaysCountRect);
            UIUpdater.CreateDelayedTaskForFrames(
                () =>
                {
                    _sandBoxCountSizeRect.sizeDelta = _waveDaysCountObject.gameObject.activeSelf
                        ? _waveDaysCountRect.sizeDelta
                        : _waveCounterObject.GetComponent<RectTransform>().sizeDelta;
                    ContentRebuilder.RebuildContent(_sandBoxCountSizeRect.parent);
                }, 1);
        }

        public void OnResolutionUpdate()
        {
            // Screens narrower than 3:2 scale the panel to 0.9. For example, 1600x1200 (1.33)
            // shrinks, while 1920x1080 (1.78) keeps full size.
            if ((float)Screen.width / Screen.height < 1.5f)
            {
                transform.localScale = Vector3.one * 0.9f;
                return;
            }

            transform.localScale = Vector3.one;
        }

        public void StartInit()
        {
            // In sandbox both counters are reparented to the sandbox anchor with a zero offset, so
            // they sit exactly on it. The wave icon is hidden and the setup button is shown.
            if (IsSandbox)
            {
                _waveCounterObject.transform.SetParent(_sandBoxCountAnchor);
                ((RectTransform)_waveCounterObject.transform).anchoredPosition = Vector2.zero;
                _waveDaysCountObject.transform.SetParent(_sandBoxCountAnchor);
                ((RectTransform)_waveDaysCountObject.transform).anchoredPosition = Vector2.zero;
                _waveImage.gameObject.SetActive(false);
                _waveBackObject.SetActive(true);
                _waveIndicatorObject.SetActive(true);
                _sandBoxSetupButton.gameObject.SetActive(true);
            }

            // Ritual mode is chosen once here; nothing else in this class changes _hasPinata.
            _hasPinata = GameState.DisastersConfig.IsCreated && GameState.DisastersConfig.disasters.Any(d => d.type == DisasterType.SarangaRituals);
            if (_hasPinata)
            {
                // Clears _constValue on the three hint elements whose titles the ritual code
                // rewrites.
                _waveCountText.transform.parent.GetComponent<HintableElement>()._constValue = false;
                _waveTimeTextMinutes.transform.parent.GetComponent<HintableElement>()._constValue = false;
                _waveDaysCountText.transform.parent.GetComponent<HintableElement>()._constValue = false;
                UpdateSarrangaCounter();
            }
            // With _hasPinata set, this call runs UpdateSarrangaCounter a second time and returns.
            UpdateWaveState();
        }

        /// <summary>
        /// Refreshes the ritual counter only on updates that carry the DayState flag, and only in
        /// ritual missions.
        /// </summary>
        public void GameStateUpdateConsume()
        {
            if (!GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.DayState) || !_hasPinata)
                return;
            UpdateSarrangaCounter();
        }

        /// <summary>
        /// Each tick while the next ritual is between 0 and pinataPredictionTime seconds away,
        /// shows a countdown with ritual hints. Outside that window it falls back to a full
        /// UpdateSarrangaCounter pass.
        /// </summary>
        private void UpdateRitualPrediction()
        {
            if (!_hasPinata)
                return;

            var seconds = _nextPinataTime - GameState.CommonState.elapsedTime;
            if (seconds > 0 && seconds <= GameState.Settings.globalSettings.data.pinataPredictionTime)
            {
                _waveDaysCountObject.SetActive(false);
                _waveCounterObject.SetActive(true);
                var span = TimeSpan.FromSeconds(seconds);
                _waveTimeTextMinutes.text = string.Format("{0:D2}", span.Minutes);
                _waveTimeTextSeconds.text = string.Format("{0:D2}", span.Seconds);
                _waveCountText.transform.parent.GetComponent<HintableElement>().data.Tittle = LocalizationStrings.GetHintsString("hint_wave_soon_ritual", _nextPinataNumber);
                _waveTimeTextMinutes.transform.parent.GetComponent<HintableElement>().data.Tittle = LocalizationStrings.GetHintsString("hint_wave_points_ritual");
                _waveImage.sprite = _pinataActiveSprite;
                return;
            }
            
            UpdateSarrangaCounter();
        }

        /// <summary>
        /// Finds the ritual disaster's next and last spawn times and picks one of three outcomes:
        /// hide the indicator, show the day of a distant ritual, or show the count text. It also
        /// sets whether per-tick updates run.
        /// </summary>
        private void UpdateSarrangaCounter()
        {
            if (!_hasPinata)
                return;
            
            // -1 stays when no SarangaRituals disaster exists, which hides the indicator below.
            // With several such disasters, the last one in the list wins.
            float nextSpawnTime = -1;
            var waveNumber = 0;
            var ritualStart = 0f;
            var ritualLength = 0f;
            foreach (var disaster in GameState.DisastersConfig.disasters)
            {
                if (disaster.type == DisasterType.SarangaRituals)
                {
                    // One ritual cycle is its duration plus the repeat interval. With duration 60
                    // and repeatInterval 240 the period is 300, so an elapsed time of 650 with
                    // startTime 0 gives ritual index 2; before the first start it is 0.
                    var period = disaster.duration + disaster.repeatInterval;
                    waveNumber = (int)(math.max(0f, GameState.CommonState.elapsedTime - disaster.startTime) / period);
                    nextSpawnTime = disaster.GetNextSpawnTime(GameState.CommonState.elapsedTime);
                    ritualStart = disaster.GetLastSpawnTime(GameState.CommonState.elapsedTime);
                    ritualLength = disaster.duration;
                }
            }

            // Requires ritualStart > 0, so a ritual whose last start is at time 0 is never treated
            // as in progress. For example, start 600, length 60 and elapsed 630 count as in
            // progress.
            var ritualInProgress = ritualStart > 0 && ritualStart <= GameState.CommonState.elapsedTime && ritualStart + ritualLength > GameState.CommonState.elapsedTime; 
            
            if (nextSpawnTime < 0)
            {
                _waveDaysCountObject.SetActive(false);
                _waveCounterObject.SetActive(false);
                _waveBackObject.SetActive(false);
                _waveIndicatorObject.SetActive(false);
                return;
            }
            
            _nextPinataTime = nextSpawnTime;
            // Stored before the in-progress increment below, so while a ritual runs the shown
            // number is one higher than _nextPinataNumber.
            _nextPinataNumber = waveNumber + 1;
            
            _waveBackObject.SetActive(true);
            _waveIndicatorObject.SetActive(true);
            
            var seconds = nextSpawnTime - GameState.CommonState.elapsedTime;
            // Ticks every frame only when the next ritual is less than one day cycle away;
            // otherwise GameStateUpdateConsume refreshes the counter on day changes.
            if (seconds < GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength)
            {
                UIUpdater.AddElementToUpdate(this);
            }
            else
            {
                UIUpdater.RemoveElementFromUpdate(this);
            }
            
            if (ritualInProgress)
                waveNumber++;

            // Far-off rituals use the same day/night calculation as waves and show the day number.
            // The countdown case is left to UpdateRitualPrediction.
            if (seconds > GameState.Settings.globalSettings.data.pinataPredictionTime)
            {
                _waveImage.sprite = _pinataSprite;
                _waveDaysCountObject.SetActive(true);
                _waveCounterObject.SetActive(false);
                var cycleStartOffset = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.cycleLengthOffset;
                var daylength = GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength;
                var dayNumber = (int) (nextSpawnTime / daylength) + 1;
                var frac = math.frac(nextSpawnTime / daylength);
                var isDay = (frac < cycleStartOffset);
                _dayNightImage.sprite = isDay ? _daySprite : _nightSprite;
                _waveDaysCountText.text = dayNumber.ToString();
                _waveCountText.transform.parent.GetComponent<HintableElement>().data.Tittle = LocalizationStrings.GetHintsString("hint_wave_later_ritual", waveNumber + 1, dayNumber);
                _waveDaysCountText.transform.parent.GetComponent<HintableElement>().data.Tittle = LocalizationStrings.GetHintsString("hint_wave_daynight_ritual");
            }
            _waveCountText.text = (waveNumber + 1).ToString();
        }
        
        public void Hide()
        {
            // Tweens the panel 855 units down over 1.5 seconds with DOTween, starting from its
            // current position, so each call moves it another 855.
            _rectTransform.DOAnchorPos(_rectTransform.anchoredPosition - Vector2.up * 855, 1.5f).SetEase(Ease.InOutCirc);
        }

        /// <summary>
        /// Permanently hides the wave indicator and stops per-tick updates; _IgnoreWaves keeps the
        /// wave methods from showing it again.
        /// </summary>
        public void SetWaveIndicatorInactive()
        {
            _IgnoreWaves = true;
            _waveDaysCountObject.SetActive(false);
            _waveCounterObject.SetActive(false);
            _waveBackObject.SetActive(false);
            _waveIndicatorObject.SetActive(false);
            UIUpdater.RemoveElementFromUpdate(this);
        }

        /// <summary>
        /// Resetting the state makes the next UpdateWaveCounter rebuild localized hints. Ritual
        /// hints are rebuilt at once, but UpdateSarrangaCounter still returns unless _hasPinata is
        /// set.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            _waveCounterState = WaveCounterState.Initial;
            if (GameState.DisastersConfig.IsCreated)
            {
                UpdateSarrangaCounter();
            }
        }

        /// <summary>
        /// Called by UIUpdater while the panel is registered. In each mode one of the two calls
        /// returns early on the _hasPinata check.
        /// </summary>
        public void OnUiUpdate()
        {
            UpdateWaveCounter();
            UpdateRitualPrediction();
        }
    }
}
