/*
 * Keeps a collapsible resource bar in step with GameState: population, food, the shared
 * wood/stone/iron slider, souls and money, plus the hint text of each. UpdateValues rebuilds all
 * of it. It runs when GameStateUpdateConsume's check of GameState.UpdateFlag passes for the
 * Resources, Population or Researches flags, and again on a language change. UpdateFood also
 * starts or stops a looping blink when food runs short. StartInit must run first, while the bar is
 * at full size, because it records the expanded and shrunk sizes that Toggle, Expand and Shrink
 * tween between, with one tween at a time held in _sequence.
 */
using System;
using DG.Tweening;
using Systems.GameStateSystems;
using TMPro;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Audio;
using UnityEngine.Events;
using UnityEngine.Localization;

namespace UI.New
{
    public class ResourcesPanel : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        [SerializeField] Slider _populationSlider;
        [SerializeField] Slider _foodSlider;
        [SerializeField] WSISlider _wsiSlider;

        [SerializeField] RectTransform _populationSubSlider;
        [SerializeField] RectTransform _foodSubSlider;

        [SerializeField] HintableElement _populationSliderHint;
        [SerializeField] HintableElement _populationAdditionalTextHint;
        [SerializeField] HintableElement _foodSliderHint;
        [SerializeField] HintableElement _woodHint;
        [SerializeField] HintableElement _stoneHint;
        [SerializeField] HintableElement _ironHint;

        [SerializeField] TMP_Text _populationText;
        [SerializeField] TMP_Text _populationAdditionalText;
        [SerializeField] TMP_Text _workersText;
        [SerializeField] TMP_Text _foodText;
        [SerializeField] TMP_Text _foodAdditionalText;
        [SerializeField] TMP_Text _woodText;
        [SerializeField] TMP_Text _stoneText;
        [SerializeField] TMP_Text _ironText;
        [SerializeField] TMP_Text _soulsText;
        [SerializeField] TMP_Text _moneyText;

        [SerializeField] Transform _expandButton;
        [SerializeField] private Image _notEnoughFoodImage;
        [SerializeField] private RectTransform _expandableRectTransform;
        [SerializeField] private GameObject _additionalInfoGo;
        /// <summary>
        /// Height of the bar when shrunk; the width stays that of the expanded size.
        /// </summary>
        [SerializeField] private float _shrinkedHeight;
        /// <summary>
        /// Duration of each expand or shrink tween, in seconds as DOTween takes them.
        /// </summary>
        [SerializeField] private float _animationTime;
        /// <summary>
        /// Looping blink of the not-enough-food image. Null means no blink is running, and
        /// UpdateFood relies on that to start the blink only once.
        /// </summary>
        private Sequence _notEnoughFoodSequence;

        //резиновые поля
        private Vector2 _shrinkedSize;
        private Vector2 _expandedSize; 
        /// <summary>
        /// Starts false, to match the full size that StartInit reads.
        /// </summary>
        private bool _isShrinked = false;
        public bool IsShrinked => _isShrinked;

        /// <summary>
        /// Current expand or shrink tween. Each new tween kills this one first, so two tweens never
        /// drive the size at once.
        /// </summary>
        private Sequence _sequence;

        /// <summary>
        /// Raised after every Toggle, once IsShrinked already holds the new state.
        /// </summary>
        public UnityEvent ToggleEvent = new UnityEvent();


         /// <summary>
         /// Reads the current size as the expanded size, so calling this after a shrink would
         /// record the shrunk height as the expanded one.
         /// </summary>
         public void StartInit()
        {
            _expandedSize = _expandableRectTransform.sizeDelta;
            _shrinkedSize = new Vector2(_expandedSize.x, _shrinkedHeight);

            UpdateButton();
        }

        public void GameStateUpdateConsume()
        {
            // Any other flags leave the panel as drawn; only these three trigger a full rebuild.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                GameStateUpdateFlag.Resources | GameStateUpdateFlag.Population |
                GameStateUpdateFlag.Researches))
            {
                UpdateValues();
            }
        }

        /// <summary>
        /// Reads every value straight from GameState and rewrites all texts and hints. Nothing is
        /// cached, so repeated calls give the same result for the same state.
        /// </summary>
        public void UpdateValues()
        {
            _populationSlider.maxValue = GameState.CommonState.populationMaxValue;
            // During the DroughtAndPestilence disaster, the birth hint uses a different title key
            // and the birth-rate text below uses a different color.
            if (GameState.CommonState.currentDisaster == ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence)
            {
                _populationAdditionalTextHint.data.Tittle  = "statistic_panel_hint_people_come_pestilence";
            }
            else
            {
                _populationAdditionalTextHint.data.Tittle  = "statistic_panel_hint_people_come";
            }

            // The slider shows population plus the daily birth rate, clamped to [0, max], while
            // the text shows population alone. Example: population 48, rate 5 and max 50 give a
            // full slider and the text 48/50.
            var additionalBirthRate = GameState.CommonState.totalBirthRate;
            var clampCurrentPopulation = Mathf.Clamp(GameState.CommonState.populationValue + additionalBirthRate, 0,
                GameState.CommonState.populationMaxValue);

            _populationSlider.value = clampCurrentPopulation;
            _populationText.text = $"{GameState.CommonState.populationValue}/{GameState.CommonState.populationMaxValue}";
            // The sub-slider width is the fill width scaled by the clamped gain over the clamped
            // total. Example: fill 200, gain clamped to 2, total 50 gives 8. A total of 0 gives
            // width 0.
            _populationSubSlider.sizeDelta = new Vector2(
                clampCurrentPopulation == 0 ? 0 :
                _populationSlider.fillRect.rect.width *
                Mathf.Clamp(additionalBirthRate, 0,
                    GameState.CommonState.populationMaxValue - GameState.CommonState.populationValue) /
                clampCurrentPopulation,
                _populationSubSlider.sizeDelta.y);
            _populationSliderHint.data.Tittle =
                LocalizationStrings.GetHintsString("resource_population");
            // The gain in the hint is the birth rate clamped to the room left below the maximum,
            // and that room is floored at 0. With population 55 over a max of 50, the hint shows a
            // gain of 0; a negative rate also shows 0.
            _populationSliderHint.data.Description =
                LocalizationStrings.GetHintsString("statistic_panel_hint_population",
                    GameState.CommonState.populationValue,
                    Mathf.Clamp(GameState.CommonState.totalBirthRate, 0,
                        Mathf.Clamp(GameState.CommonState.populationMaxValue -
                                    GameState.CommonState.populationValue, 0, float.MaxValue)));

            // The birth rate is rounded to two decimals for display.
            _populationAdditionalText.text =
                $"{LocalizationStrings.GetUIString("statistic_panel_birth_rate")}\n<color={(GameState.CommonState.currentDisaster == ScriptableObjectDefinitions.DisasterType.DroughtAndPestilence ? "#BE756C" : "#928665")}>{Math.Round(GameState.CommonState.totalBirthRate, 2)} {LocalizationStrings.GetUIString("statistic_panel_per_day")}</color>";
            // Shows the unemployed count, not the whole workforce.
            _workersText.text = GameState.CommonState.unemployedValue.ToString();

            UpdateFood();

            // Wood, stone and iron share one slider against the single wsiMaxValue limit, while
            // each also gets its own abbreviated count.
            _wsiSlider.UpdateView(GameState.ResourceState.woodValue, GameState.ResourceState.stoneValue, GameState.ResourceState.ironValue,
                GameState.ResourceState.wsiMaxValue);
            _woodText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.woodValue);

            _stoneText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.stoneValue);

            _ironText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.ironValue);

            _soulsText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.soulsValue);

            _moneyText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.moneyValue);

            _woodHint.data.Tittle = LocalizationStrings.GetHintsString("resource_wood");
            // Each raw-resource hint gives the current stock and the figure recorded for the
            // previous day.
            _woodHint.data.Description =
                LocalizationStrings.GetHintsString("statistic_panel_hint_wood",
                    GameState.ResourceState.woodValue,
                    GameState.LastDayResourcesStatistic.wood);
            
            _stoneHint.data.Tittle = LocalizationStrings.GetHintsString("resource_stone");
            _stoneHint.data.Description =
                LocalizationStrings.GetHintsString("statistic_panel_hint_stone",
                    GameState.ResourceState.stoneValue,
                    GameState.LastDayResourcesStatistic.stone);            
            
            
            _ironHint.data.Tittle = LocalizationStrings.GetHintsString("resource_iron");
            _ironHint.data.Description =
                LocalizationStrings.GetHintsString("statistic_panel_hint_iron",
                    GameState.ResourceState.ironValue,
                    GameState.LastDayResourcesStatistic.iron);
        }

        /// <summary>
        /// Flips between the two states; each tween starts from wherever the size currently is, so
        /// toggling mid-animation reverses smoothly.
        /// </summary>
        public void Toggle()
        {
            if (_isShrinked)
            {
                Expand();
            }
            else
            {
                Shrink();
            }

            ToggleEvent.Invoke();
        }

        /// <summary>
        /// Shrinks with its close sound and leaves the game-state consumers, so the values then
        /// stay as last drawn.
        /// </summary>
        public void Hide()
        {
            Shrink();
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
        }

        /// <summary>
        /// Removes the panel from the game-state consumers and drops every ToggleEvent listener
        /// when the object goes away.
        /// </summary>
        private void OnDestroy()
        {
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
            ToggleEvent.RemoveAllListeners();
        }

        /// <summary>
        /// Updates the food slider, texts and hint, the consumption sub-slider and the shortage
        /// blink.
        /// </summary>
        private void UpdateFood()
        {
            _foodSlider.maxValue = GameState.ResourceState.foodMaxValue;
            _foodSlider.value = GameState.ResourceState.foodValue;
            _foodText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.foodValue) + "/" +
                             UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.foodMaxValue);
            _foodAdditionalText.text =
                $"{LocalizationStrings.GetUIString("statistic_panel_food_consuming")} \n<color=#928665> {Math.Round(GameState.CommonState.foodConsumePerDay, 2)} {LocalizationStrings.GetUIString("statistic_panel_per_day")} </color>";
            _foodSliderHint.data.Description = LocalizationStrings.GetHintsString("statistic_panel_hint_food",
                GameState.ResourceState.foodValue,
                GameState.CommonState.foodConsumePerDay,
                GameState.LastDayResourcesStatistic.Food);

            _foodSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_food");

                    float width = _foodSlider.fillRect.rect.width;
            // Daily consumption is taken as a share of current stock. With food at 0 the division
            // gives infinity, and the clamp below bounds the width to the fill; no consumption gives 0.
            float foodConsumeRate = GameState.CommonState.foodConsumePerDay == 0 ? 0 : GameState.CommonState.foodConsumePerDay / GameState.ResourceState.foodValue;
            // Example: consumption 10 and food 40 give a rate of 0.25, so with a fill width of 200
            // the sub-slider is 50 wide.
            _foodSubSlider.sizeDelta = new Vector2(Mathf.Clamp(foodConsumeRate * width, 0, width),
                _foodSubSlider.sizeDelta.y);

            // Food counts as short only when the difficulty consumes food per tick and either the
            // day's consumption is above the stock or the stock is empty. With per-tick
            // consumption 0, the warning never shows.
            bool notEnoughFood =
                GameState.Settings.missionDifficultyConfiguration.citizensLifecycleConfig
                    .consumeFoodCountPerTick !=
                0 &&
                (GameState.CommonState.foodConsumePerDay > GameState.ResourceState.foodValue ||
                 GameState.ResourceState.foodValue == 0)
                    ? true
                    : false;

            // The blink fades to opaque and back, 0.5 seconds each way, looping forever. The null
            // check keeps repeated updates from stacking new sequences, and the return only skips
            // the stop branch, which cannot apply in the same call.
            if (notEnoughFood && _notEnoughFoodSequence == null)
            {
                _notEnoughFoodImage.enabled = true;
                _notEnoughFoodSequence = DOTween.Sequence();
                _notEnoughFoodSequence.Append(_notEnoughFoodImage.DOFade(1, 0.5f));
                _notEnoughFoodSequence.Append(_notEnoughFoodImage.DOFade(0, 0.5f));
                _notEnoughFoodSequence.SetLoops(-1);
                _notEnoughFoodSequence.Play();
                return;
            }

            // Once there is enough food again, the blink is killed, the image hidden and the field
            // cleared, so a later shortage starts a fresh blink.
            if (!notEnoughFood && _notEnoughFoodSequence != null)
            {
                _notEnoughFoodSequence.Kill(true);
                _notEnoughFoodImage.enabled = false;
                _notEnoughFoodSequence = null;
            }
        }

        /// <summary>
        /// The extra info is shown only after the grow tween completes, so it never appears inside
        /// the shrunk bar.
        /// </summary>
        private void Expand()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _isShrinked = false;
            // Kill(true) completes an unfinished shrink before dropping it.
            _sequence?.Kill(true);
            _sequence = DOTween.Sequence();
            _sequence.Append(_expandableRectTransform.DOSizeDelta(_expandedSize, _animationTime));
            _sequence.OnComplete(() => { _additionalInfoGo.SetActive(true); });
            UpdateButton();
        }

        private void Shrink()
        {
            // Kill(true) completes an unfinished expand first, which can run that expand's
            // completion callback and show the extra info. Hiding the info after the kill keeps it
            // hidden.
            _sequence?.Kill(true);
            _additionalInfoGo.SetActive(false);
            AudioManager.PlayUISound(UIAudioEvent.CloseClick);
            _isShrinked = true;
            _sequence = DOTween.Sequence();
            _sequence.Append(_expandableRectTransform.DOSizeDelta(_shrinkedSize, _animationTime));
            
            UpdateButton();
        }

        private void UpdateButton()
        {
            // The button is unrotated when the bar is shrunk and turned 180 degrees about Z when
            // it is expanded.
            _expandButton.rotation = _isShrinked ? Quaternion.identity : Quaternion.Euler(0, 0, 180);
        }

        /// <summary>
        /// Localized strings are baked into the texts when they are built, so a language change
        /// needs a full rebuild.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            UpdateValues();
        }
    }
}
