/*
 * Draws a rotating ring of day labels, with arcs marking disaster periods near the current time,
 * an icon and hint for the disaster now underway, and a hint for the next one to come. The ring's
 * rotation is refreshed every frame from the day-cycle fraction. Labels and arcs are rebuilt only
 * when the game-state update dispatcher reports day or UI changes. The visible window is computed
 * once in Start as one day-cycle length per label, and it sets the time-to-angle scale for every
 * arc.
 */
using System;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class DisasterCircle : MonoBehaviour, IGameStateUpdateConsumer
    {
        [SerializeField] private TMPro.TMP_Text[] _daysTexts;
        [SerializeField] private Image[] _ranges;
        [SerializeField] private Image _currentDisaster;
        [SerializeField] private Transform _circle;
        [SerializeField] private Transform _timeCircle;
        [SerializeField] private Sprite[] _disasterSprites;
        [SerializeField] private Color[] _disasterColors;
        [SerializeField] private HintableElement _futureHint;
        /// <summary>
        /// Time span the full ring covers: day-cycle length times label count, so a length of 60
        /// with 4 labels gives 240.
        /// </summary>
        private float _visibleTimeRange;

        private void Update()
        {
            UpdateRotation();
        }

        private void Start()
        {
            UIUpdateHandler.GameStateUpdateAddConsumer(this);
            _visibleTimeRange = (GameState.Settings.missionDifficultyConfiguration.dayNightCycleConfig.dayCycleLength * _daysTexts.Length);
            UpdateDates(GameState.CommonState.dayCount);
            // The time circle is reparented to this object and placed at sibling index 1, which
            // sets where it is drawn among this object's other UI children.
            _timeCircle.SetParent(transform);
            _timeCircle.SetSiblingIndex(1);
        }

        private void UpdateRotation()
        {
            // Each day turns the ring by one label slot. With 4 labels and partOfDayCycle 0.5 the
            // ring sits at 45 degrees.
            _circle.rotation =
                Quaternion.Euler(0, 0, 360 * GameState.CommonState.partOfDayCycle / _daysTexts.Length);
        }

        private void UpdateDates(int start)
        {
            for (int i = 0; i < _daysTexts.Length; i++)
            {
                // The first half of the labels show upcoming days and the second half show past
                // ones, wrapping round the ring. With 4 labels and start 1 the labels get 2, 3, 0
                // and 1, and the 0 is shown blank below.
                int day = i < _daysTexts.Length / 2 ? start + 1 + i : start + 1 + i - _daysTexts.Length;
                _daysTexts[i].text = day > 0 ? day.ToString() : "";
            }

            UpdateRotation();
            UpdateRanges();
        }

        private void UpdateRanges()
        {
            // Nothing is redrawn until the disaster configuration exists.
            if(!GameState.DisastersConfig.IsCreated)
                return;
            // Reset step: the current-disaster icon is hidden with an empty hint, and every arc
            // and the future hint are turned off before the loop enables only what applies.
            _currentDisaster.color = Color.clear;
            HintData data = default;
            _currentDisaster.GetComponent<HintableElement>().data = data;
            foreach (var range in _ranges)
                range.gameObject.SetActive(false);
            int wave = 0;
            _futureHint.enabled = false;
            float closestTime = float.MaxValue;

            for (int i = 0; i < GameState.DisastersConfig.disasters.Length; i++)
            {
                var disaster = GameState.DisastersConfig.disasters[i];
                var nextStart = disaster.GetNextSpawnTime(GameState.CommonState.elapsedTime);
                var previousStart = disaster.GetLastSpawnTime(GameState.CommonState.elapsedTime);
                // A negative start means there is no such spawn. A disaster is skipped unless its
                // next start lies within a quarter of the window ahead or its last start within a
                // quarter behind, which is 60 either side for a 240 window.
                if ((nextStart < 0 || nextStart > GameState.CommonState.elapsedTime + _visibleTimeRange / 4f) && (previousStart < 0 || previousStart < GameState.CommonState.elapsedTime - _visibleTimeRange/4f))
                    continue;

                // Each disaster that passes the filter takes the next arc slot in order. This
                // includes a None disaster, whose arc is then hidden again.
                var range = _ranges[wave];
                range.gameObject.SetActive(true);
                // The arc starts at the next spawn when there was no previous one, or when the
                // previous run is over and the next is nearer. At time 100, with previous 80
                // lasting 10 and next 110, 10 is less than 20, so 110 is used.
                var start =
                    previousStart < 0 ||
                    (
                        (
                            previousStart + disaster.duration < GameState.CommonState.elapsedTime && 
                            nextStart > 0 &&
                            nextStart - GameState.CommonState.elapsedTime < GameState.CommonState.elapsedTime - previousStart
                        )
                    )
                        ? nextStart
                        : previousStart;
                // Arc length is the duration's share of the window, so 30 out of 240 fills one
                // eighth of the ring.
                range.fillAmount = disaster.duration/_visibleTimeRange;
                Sprite sprite;
                HintData hint = default;
                switch (disaster.type)
                {
                    case ScriptableObjectDefinitions.DisasterType.None:
                        sprite = null;
                        range.gameObject.SetActive(false);
                        hint.Tittle = null;
                        hint.Description = null;
                        break;

                    case ScriptableObjectDefinitions.DisasterType.DeadlyCold:
                        sprite = _disasterSprites[0];
                        range.color = _disasterColors[0];
                        hint.Tittle = "hint_disaster_cold_future_name";
                        hint.Description = "hint_disaster_cold_future_description";
                        // data is shared across loop passes and holds the current-disaster hint of
                        // the disaster last matched here.
                        data.Tittle = "hint_disaster_cold_current_name";
                        data.Description = "hint_disaster_cold_current_description";
                        break;

                    case ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence:
                        sprite = _disasterSprites[1];
                        range.color = _disasterColors[1];
                        hint.Tittle = "hint_disaster_drought_future_name";
                        hint.Description = "hint_disaster_drought_future_description";
                        data.Tittle = "hint_disaster_drought_current_name";
                        data.Description = "hint_disaster_drought_current_description";
                        break;

                    case ScriptableObjectDefinitions.DisasterType.SarangaRituals:
                        range.color = _disasterColors[2];
                        sprite = _disasterSprites[2];
                        hint.Tittle = "hint_disaster_ritual_future_name";
                        hint.Description = "hint_disaster_ritual_future_description";
                        data.Tittle = "hint_disaster_ritual_current_name";
                        data.Description = "hint_disaster_ritual_current_description";
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // A disaster counts as current only while elapsed time lies in [previousStart,
                // previousStart + duration). If several match, the last one in the list wins.
                if (disaster.type != ScriptableObjectDefinitions.DisasterType.None &&
                    previousStart > 0 &&
                    previousStart <= GameState.CommonState.elapsedTime &&
                    previousStart + disaster.duration > GameState.CommonState.elapsedTime)
                {
                    _currentDisaster.sprite = sprite;
                    _currentDisaster.color = Color.white;
                    _currentDisaster.GetComponent<HintableElement>().data = data;
                }

                // The future hint keeps the earliest strictly upcoming start among the drawn
                // disasters, tracked through closestTime.
                if (nextStart > GameState.CommonState.elapsedTime && nextStart < closestTime)
                {
                    _futureHint.enabled = true;
                    _futureHint.data = hint;
                    closestTime = nextStart;
                }

                // The angle grows with the distance from now to the arc's start, one full turn per
                // window, so a start 60 ahead in a 240 window gives -90 degrees. The ring's
                // current z angle is then subtracted.
                range.transform.localRotation = Quaternion.Euler(0, 0, -360 * (start - GameState.CommonState.elapsedTime) / _visibleTimeRange -
                                                                     _circle.rotation.eulerAngles.z);
                wave++;
            }
        }

        public void StartInit()
        {
            UpdateDates(GameState.CommonState.dayCount);
        }

        public void GameStateUpdateConsume()
        {
            // Only day-state or UI updates rebuild labels and arcs.
            if (!GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.DayState | GameStateUpdateFlag.UI))
                return;
            UpdateDates(GameState.CommonState.dayCount);
        }

        private void OnDestroy()
        {
            // Unregistering stops the dispatcher from calling this destroyed component.
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
        }
    }
}
