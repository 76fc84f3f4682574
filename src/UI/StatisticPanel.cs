/*
 * Runs the statistics window, which shows resource totals, last-day production and food use, and
 * hosts the resource plot. On each state update it refreshes the text only for resource or day
 * changes, and redraws the plot only for the daily statistic update. When shown, it moves the plot
 * to the latest day before enabling it. Its toggle handlers show or hide the wood/stone/iron
 * section, population, food section and plot, and each plays a click or close sound to match.
 */
using System;
using Systems.GameStateSystems;
using Audio;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UI.InterfacesStorage;
using DefaultNamespace;

namespace UI
{
    public class StatisticPanel : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Shown and hidden by enabling this canvas rather than deactivating the object, so the
        /// panel keeps its active state between uses.
        /// </summary>
        [SerializeField] private Canvas _canvas;
        [SerializeField] private PlotPanel _plotPanel;
        [SerializeField] private WorkPriorityPanel _workPriorityPanel;

        [SerializeField] private GameObject _foodStatistic;
        [SerializeField] private GameObject _wsiStatistic;

        #region TotalWSI

        [SerializeField] private TMP_Text _totalWSI;
        [SerializeField] private TMP_Text _totalWSIValue;
        [SerializeField] private TMP_Text _totalWSIMax;

        [SerializeField] private TMP_Text _totalWood;
        [SerializeField] private TMP_Text _woodLastDay;
        [SerializeField] private TMP_Text _treesCuttedLastDay;
        [SerializeField] private TMP_Text _treesPlantedLastDay;

        [SerializeField] private TMP_Text _totalStone;
        [SerializeField] private TMP_Text _stoneLastDay;

        [SerializeField] private TMP_Text _totalIron;
        [SerializeField] private TMP_Text _ironLastDay;

        #endregion

        #region TotalFood

        [SerializeField] private TMP_Text _totalFood;
        [SerializeField] private TMP_Text _totalFoodConsuming;
        [SerializeField] private TMP_Text _totalFoodValue;
        [SerializeField] private TMP_Text _totalFoodMax;

        [SerializeField] private TMP_Text _totalFoodLastDay;
        [SerializeField] private TMP_Text _foodByFarmLastDay;
        [SerializeField] private TMP_Text _foodByFisherLastDay;
        [SerializeField] private TMP_Text _foodByBerrypickersLastDay;

        #endregion

        public void StartInit()
        {
            // The plot is initialized before the first text refresh.
            _plotPanel.Initialize();
            UpdateStatistic();

        }

        public void GameStateUpdateConsume()
        {
            // Either flag is enough to refresh the text; the plot is handled separately below.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Resources | GameStateUpdateFlag.DayState))
            {
                UpdateStatistic();
            }

            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.DailyStatisticUpdate))
            {
                _plotPanel.UpdateView();
            }
        }

        private void UpdateStatistic()
        {
            // Wood, stone and iron are summed against one shared cap: 40 wood, 25 stone and 10
            // iron with a cap of 200 shows "75/200".
            _totalWSI.text =
                $"{GameState.ResourceState.woodValue + GameState.ResourceState.stoneValue + GameState.ResourceState.ironValue}/{GameState.ResourceState.wsiMaxValue}";
            _totalWSIValue.text = $"{GameState.ResourceState.woodValue + GameState.ResourceState.stoneValue + GameState.ResourceState.ironValue}";
            _totalWSIMax.text = GameState.ResourceState.wsiMaxValue.ToString();

            _totalWood.text = GameState.ResourceState.woodValue.ToString();
            // Last-day figures come from the previous day's statistics container, not from the
            // current stockpile.
            _woodLastDay.text = GameState.LastDayResourcesStatistic.wood.ToString();
            _treesCuttedLastDay.text = GameState.LastDayResourcesStatistic.treesCutted.ToString();
            _treesPlantedLastDay.text = GameState.LastDayResourcesStatistic.treesPlanted.ToString();

            _totalStone.text = GameState.ResourceState.stoneValue.ToString();
            _stoneLastDay.text = GameState.LastDayResourcesStatistic.stone.ToString();

            _totalIron.text = GameState.ResourceState.ironValue.ToString();
            _ironLastDay.text = GameState.LastDayResourcesStatistic.iron.ToString();

            #region Food

            _totalFood.text = $"{GameState.ResourceState.foodValue}/{GameState.ResourceState.foodMaxValue}";

            _totalFoodValue.text = GameState.ResourceState.foodValue.ToString();
            _totalFoodMax.text = GameState.ResourceState.foodMaxValue.ToString();
            
            _totalFoodLastDay.text = GameState.LastDayResourcesStatistic.Food.ToString();
            _foodByFarmLastDay.text = GameState.LastDayResourcesStatistic.foodByFarms.ToString();
            _foodByFisherLastDay.text = GameState.LastDayResourcesStatistic.foodByFishers.ToString();
            _foodByBerrypickersLastDay.text = GameState.LastDayResourcesStatistic.foodByBerrypickers.ToString();

            // Daily food use is rounded to two decimals, so 3.456 shows as 3.46, followed by a
            // localized per-day suffix.
            _totalFoodConsuming.text = $"{Math.Round(GameState.CommonState.foodConsumePerDay, 2)} {LocalizationStrings.GetUIString("statistic_panel_per_day")}";

            #endregion
        }

        /// <summary>
        /// Only the first Show deactivates and reactivates the object; later calls skip it.
        /// </summary>
        private bool _firstShow = true;

        public void Show()
        {
            _canvas.enabled = true;

            // Each opening moves the plot to the window that ends on the current day, whatever
            // range was scrolled to before.
            _plotPanel.SetCurrentRange(GameState.CommonState.dayCount);
            _plotPanel.UpdateView();

            if (_firstShow)
            {
                _firstShow = false;

                //Делаем два диактивации и активации тк инициализация компонентов в scrollrect
                //происходит только в render frame, в результате update из joystick scroll обращается к null

                gameObject.SetActive(false);
                gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            _canvas.enabled = false;
        }

        public void SetWSIActive(bool value)
        {
            // The sound matches the direction: a click when turning on, a close click when turning
            // off.
            AudioManager.PlayUISound(value ? UIAudioEvent.Click : UIAudioEvent.CloseClick);
            _wsiStatistic.SetActive(value);
        }

        public void SetPopulationActive(bool value)
        {
            AudioManager.PlayUISound(value ? UIAudioEvent.Click : UIAudioEvent.CloseClick);
            _workPriorityPanel.gameObject.SetActive(value);
        }

        public void SetFoodActive(bool value)
        {
            AudioManager.PlayUISound(value ? UIAudioEvent.Click : UIAudioEvent.CloseClick);
            _foodStatistic.SetActive(value);
        }

        public void SetPlotActive(bool value)
        {
            AudioManager.PlayUISound(value ? UIAudioEvent.Click : UIAudioEvent.CloseClick);
            if (value)
            {
                _plotPanel.Show();
            }
            else
            {
                _plotPanel.Hide();
            }
        }

        public void OnLocalizationUpdate()
        {
            // Redrawn on language change because the food-use line includes a localized suffix.
            UpdateStatistic();
        }
    }
}
