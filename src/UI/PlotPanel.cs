/*
 * Draws a scrollable, day-by-day chart of one chosen resource and keeps its axis labels in step
 * with it. Initialize binds the plot to the per-day statistics, sets the visible day window and
 * hooks joystick scrolling to ChangeCurrentXAxisRange. Every path that moves the window goes
 * through SetCurrentRange, which clamps the window start and records whether the window ends on
 * the current day. UpdateView then redraws the plot and writes axis labels from the y step the
 * plot returns. When the window ends on the current day, it follows each new day as dayCount
 * grows.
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
    public class PlotPanel : MonoBehaviour
    {
        [SerializeField] private ResourcesStatisticPlot _resourcesStatisticPlot;
        [SerializeField] private JoystickScroll _joystickScroll;

        [SerializeField] private Toggle _peopleToggle;
        [SerializeField] private Toggle _foodToggle;
        [SerializeField] private Toggle _woodToggle;
        [SerializeField] private Toggle _stoneToggle;
        [SerializeField] private Toggle _ironToggle;
        [SerializeField] private Toggle _soulsToggle;
        [SerializeField] private Toggle _moneyToggle;

        [SerializeField] private List<TMP_Text> _xAxisTexts;
        [SerializeField] private List<TMP_Text> _yAxisTexts;

        private int _xAxisMin;
        /// <summary>
        /// True when the window's last slot is the current day, so UpdateView moves the window
        /// forward as days pass.
        /// </summary>
        private bool _inMaxDayPosition;

        private ResourceType _currentResource;

        /// <summary>
        /// The window width in days is the number of x-axis labels, so adding labels widens the
        /// visible range.
        /// </summary>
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

            // A toggle that matches none of these leaves the previous resource selected.
            if (toggle == _peopleToggle)
            {
                _currentResource = ResourceType.People;
            }
            else if (toggle == _foodToggle)
            {
                _currentResource = ResourceType.Food;
            }
            else if (toggle == _woodToggle)
            {
                _currentResource = ResourceType.Wood;
            }
            else if (toggle == _stoneToggle)
            {
                _currentResource = ResourceType.Stone;
            }
            else if (toggle == _ironToggle)
            {
                _currentResource = ResourceType.Iron;
            }
            else if (toggle == _soulsToggle)
            {
                _currentResource = ResourceType.Souls;
            }
            else if (toggle == _moneyToggle)
            {
                _currentResource = ResourceType.Money;
            }

            // The plot is redrawn only when the plot reports true for the new resource.
            if (_resourcesStatisticPlot.UpdateActiveResource(_currentResource))
            {
                UpdateView();
            }
        }


        public void ChangeCurrentXAxisRange(int changeValue)
        {
            AudioManager.PlayUISound(UIAudioEvent.Slider);

            // The new start may be out of range here; SetCurrentRange clamps it and writes the
            // clamped value back.
            _xAxisMin += changeValue;

            if (SetCurrentRange(_xAxisMin))
            {
                UpdateView();
            }
        }

        public void SetAxis(int xAxisMin, int yAxisStep)
        {
            _xAxisMin = xAxisMin;

            // Labels are 1-based days: with a start of 15 and ten labels, they read 16 to 25.
            for (var i = 0; i < XAxisLength; i++)
            {
                _xAxisTexts[i].text = (xAxisMin + i + 1).ToString();
            }

            for (var i = 0; i < _yAxisTexts.Count; i++)
            {
                // Label i shows i times the step, so the bottom label always reads 0; with a step
                // of 500 they read 0, 500, 1000 and so on.
                _yAxisTexts[i].text = UtilityMethods.GetAbbreviatedNumber((i * yAxisStep));
            }
        }

        public void UpdateView()
        {
            if (_inMaxDayPosition)
            {
                SetCurrentRange(GameState.CommonState.dayCount);
            }

            // Only the y step is used; the first out value is discarded.
            _resourcesStatisticPlot.UpdatePlot(out _,out var yAxisStep);
            
            SetAxis(_xAxisMin, yAxisStep);
        }

        public void Initialize()
        {
            _currentResource = ResourceType.People;
            _xAxisMin = 0;
            
            // The plot must be bound to the per-day statistics before any range or redraw call
            // below uses it.
            _resourcesStatisticPlot.Initialize(GameState.ResourceStatisticPerDay);

            // Writes initial labels with a step of 10 before the first real redraw sets the
            // returned step.
            SetAxis(0, 10);

            SetCurrentRange(GameState.CommonState.dayCount);
            UpdateView();

            // The scroll callback is hooked last, so scrolling can only start after the range is
            // set up.
            _joystickScroll.Init(ChangeCurrentXAxisRange);
        }

        public bool SetCurrentRange(int value)
        {
            // The start is clamped to 0 through dayCount minus the width: with 10 labels and
            // dayCount 25, the upper bound is 15, so 20 becomes 15. With fewer days than labels,
            // for example dayCount 4, the bound is max(10, 4) - 10 = 0.
            _xAxisMin = math.clamp(value, 0, math.max(XAxisLength, GameState.CommonState.dayCount) - XAxisLength);

            // In the dayCount 25 example, 15 + 10 equals 25, so the flag is set. With dayCount 4
            // the window is 0 to 10, which does not equal 4, so the flag stays false until
            // dayCount reaches the width.
            _inMaxDayPosition = _xAxisMin + XAxisLength == GameState.CommonState.dayCount;

            // The range is passed as start and end day, such as (15, 25). The returned flag
            // decides whether callers redraw.
            return _resourcesStatisticPlot.UpdateDaysRange(new int2(_xAxisMin, _xAxisMin + XAxisLength));
        }
    }
}
