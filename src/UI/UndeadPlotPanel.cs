/*
 * Draws the undead version of the scrollable per-day resource chart, with four toggles instead of
 * the main panel's seven. Initialize binds the plot to the per-day statistics, sets the day window
 * and hooks joystick scrolling. SetCurrentRange clamps the window start and records whether the
 * window ends on the current day. UpdateView redraws the plot and the axis labels from the
 * returned y step, and follows new days while that flag is set.
 */
using System.Collections.Generic;
using Systems.GameStateSystems;
using Audio;
using Utility;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Utility.EnumsStorage;

namespace UI
{
    public class UndeadPlotPanel : MonoBehaviour
    {
        [SerializeField] private ResourcesStatisticPlot _resourcesStatisticPlot;
        [SerializeField] private JoystickScroll _joystickScroll;

        [SerializeField] private Toggle _zombieToggle;
        [SerializeField] private Toggle _bonesToggle;
        [SerializeField] private Toggle _spiritsToggle;
        [SerializeField] private Toggle _soulsToggle;

        [SerializeField] private List<TMP_Text> _xAxisTexts;
        [SerializeField] private List<TMP_Text> _yAxisTexts;

        private int _xAxisMin;
        /// <summary>
        /// True when the window ends on the current day, so UpdateView moves the window forward as
        /// dayCount grows.
        /// </summary>
        private bool _inMaxDayPosition;

        private ResourceType _currentResource;

        private int XAxisLength => _xAxisTexts.Count;

        public void Show()
        {
            gameObject.SetActive(true);
            UpdateView();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void SetResource(Toggle toggle)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);

            // The zombie toggle selects the People resource. A toggle that matches none of these
            // leaves the previous selection in place.
            if (toggle == _zombieToggle)
            {
                _currentResource = ResourceType.People;
            }
            else if (toggle == _bonesToggle)
            {
                _currentResource = ResourceType.Bones;
            }
            else if (toggle == _spiritsToggle)
            {
                _currentResource = ResourceType.Spirit;
            }
            else if (toggle == _soulsToggle)
            {
                _currentResource = ResourceType.Souls;
            }

            // Redraws only when the plot reports true for the selected resource.
            if (_resourcesStatisticPlot.UpdateActiveResource(_currentResource))
            {
                UpdateView();
            }
        }


        public void ChangeCurrentXAxisRange(int changeValue)
        {
            AudioManager.PlayUISound(UIAudioEvent.Slider);

            // The start may go out of range here; SetCurrentRange clamps it and writes it back.
            _xAxisMin += changeValue;

            if (SetCurrentRange(_xAxisMin))
            {
                UpdateView();
            }
        }

        public void SetAxis(int xAxisMin, int yAxisStep)
        {
            _xAxisMin = xAxisMin;

            for (var i = 0; i < XAxisLength; i++)
            {
                // Labels are 1-based days: a start of 0 with eight labels reads 1 to 8.
                _xAxisTexts[i].text = (xAxisMin + i + 1).ToString();
            }

            for (var i = 0; i < _yAxisTexts.Count; i++)
            {
                // Label i shows i times the step, so the bottom label always reads 0.
                _yAxisTexts[i].text = UtilityMethods.GetAbbreviatedNumber((i * yAxisStep));
            }
        }

        public void UpdateView()
        {
            if (_inMaxDayPosition)
            {
                SetCurrentRange(GameState.CommonState.dayCount);
            }

            _resourcesStatisticPlot.UpdatePlot(out _,out var yAxisStep);
            
            SetAxis(_xAxisMin, yAxisStep);
        }

        public void Initialize()
        {
            _currentResource = ResourceType.People;
            _xAxisMin = 0;
            
            // The plot must be bound to the statistics before the range and redraw calls below.
            _resourcesStatisticPlot.Initialize(GameState.ResourceStatisticPerDay);

            SetAxis(0, 10);

            SetCurrentRange(GameState.CommonState.dayCount);
            UpdateView();

            // Scrolling is hooked last, so joystick input only arrives once the range exists.
            _joystickScroll.Init(ChangeCurrentXAxisRange);
        }

        public bool SetCurrentRange(int value)
        {
            // The start is clamped to 0 through dayCount minus the width: with 8 labels and
            // dayCount 30, the upper bound is 22. With fewer days than labels, the bound is 0.
            _xAxisMin = math.clamp(value, 0, math.max(XAxisLength, GameState.CommonState.dayCount) - XAxisLength);

            // With 8 labels and dayCount 30, a start of 22 sets this flag. It stays false while
            // dayCount is below the width.
            _inMaxDayPosition = _xAxisMin + XAxisLength == GameState.CommonState.dayCount;

            return _resourcesStatisticPlot.UpdateDaysRange(new int2(_xAxisMin, _xAxisMin + XAxisLength));
        }
    }
}
