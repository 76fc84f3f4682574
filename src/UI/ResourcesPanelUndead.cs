/*
 * Shows the undead faction's resources: souls as a number, and zombies, bones, spirit, army
 * allowance and spreader each as "value/max" text with a slider. It also rewrites the title and
 * description of each slider's hint. Values refresh when the game state reports resource,
 * population or research changes, and when the localization changes. The panel can also collapse:
 * StartInit records the full size and derives a collapsed size, and Toggle animates between the
 * two with a DOTween sequence and rotates the expand button. StartInit must run before the first
 * Toggle, or both sizes are still zero.
 */
using Systems.GameStateSystems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Audio;
using DG.Tweening;
using UI.InterfacesStorage;
using Utility;

namespace UI
{
    public class ResourcesPanelUndead : MonoBehaviour, IGameStateUpdateConsumer, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Raised after every Toggle; listeners are removed in OnDestroy.
        /// </summary>
        public UnityEvent ToggleEvent = new UnityEvent();
        [SerializeField] private Slider _zombieSlider;
        [SerializeField] private Slider _bonesSlider;
        [SerializeField] private Slider _spiritSlider;
        [SerializeField] private Slider _armyLimitSlider;
        [SerializeField] private Slider _spreaderSlider;
        [SerializeField] private TMP_Text _zombieText;
        [SerializeField] private TMP_Text _bonesText;
        [SerializeField] private TMP_Text _spiritText;
        [SerializeField] private TMP_Text _armyLimitText;
        [SerializeField] private TMP_Text _spreaderText;
        [SerializeField] private TMP_Text _soulsText;
        [SerializeField] private HintableElement _zombieSliderHint;
        [SerializeField] private HintableElement _spiritSliderHint;
        [SerializeField] private HintableElement _bonesSliderHint;
        [SerializeField] private HintableElement _armyLimitSliderHint;
        [SerializeField] private HintableElement _spreaderSliderHint;
        [SerializeField] private TMP_Text _zombieAdditionalText;
        [SerializeField] private TMP_Text _spiritAdditionalText;
        [SerializeField] private Transform _expandButton;
        [SerializeField] private RectTransform _expandableRectTransform;
        [SerializeField] private GameObject _additionalInfoGo;
        /// <summary>
        /// Height used when collapsed; the width stays that of the expanded size.
        /// </summary>
        [SerializeField] private float _shrinkedHeight;
        [SerializeField] private float _animationTime;
        
        private Vector2 _shrinkedSize;
        private Vector2 _expandedSize;
        private bool _isShrinked;
        /// <summary>
        /// The running resize animation; it is killed and completed before a new one starts, so two
        /// toggles never animate the rect at once.
        /// </summary>
        private Sequence _sequence;
        
        public bool IsShrinked => _isShrinked;

        /// <summary>
        /// Reads sizeDelta as the expanded size, so the rect must be at full size when this is
        /// called. _isShrinked starts false, so the button is set to its expanded rotation.
        /// </summary>
        public void StartInit()
        {
            _expandedSize = _expandableRectTransform.sizeDelta;
            _shrinkedSize = new Vector2(_expandedSize.x, _shrinkedHeight);
            UpdateButton();
        }

        public void GameStateUpdateConsume()
        {
            // Refreshes when any one of the three flags is set.
            if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Resources 
                | GameStateUpdateFlag.Population 
                | GameStateUpdateFlag.Researches))
            {
                UpdateValues();
            }
        }

        public void UpdateValues()
        {
            _soulsText.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.soulsValue);
            
            // The text uses abbreviated numbers, while the sliders take raw values.
            _zombieText.text = $"{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.populationValue)}/{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.populationMaxValue)}";
            // maxValue is set before value because a slider clamps value to its range; with an old
            // max of 10, setting 15 first would store 10.
            _zombieSlider.maxValue = GameState.CommonState.populationMaxValue;
            _zombieSlider.value = GameState.CommonState.populationValue;
            _zombieAdditionalText.text = $"{LocalizationStrings.GetUIString("statistic_panel_zombie_production")}\n<color=#928665>{GameState.CommonState.totalBirthRate} {LocalizationStrings.GetUIString("statistic_panel_per_day")}</color>";
            _zombieSliderHint.data.Description = LocalizationStrings.GetHintsString( "statistic_panel_hint_zombie", GameState.CommonState.populationMaxValue, GameState.CommonState.populationMaxValue,GameState.CommonState.totalBirthRate);;
            _zombieSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_zombie") ;
            
            _bonesText.text = $"{UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.bonesValue)}/{UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.bonesMaxValue)}";
            _bonesSlider.maxValue = GameState.ResourceState.bonesMaxValue;
            _bonesSlider.value = GameState.ResourceState.bonesValue;
            _bonesSliderHint.data.Description = LocalizationStrings.GetHintsString("statistic_panel_hint_bones", GameState.ResourceState.bonesValue, GameState.ResourceState.bonesMaxValue); ;
            _bonesSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_bones") ;
            
            _spiritText.text = $"{UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.spiritValue)}/{UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.spiritMaxValue)}";
            _spiritSlider.maxValue = GameState.ResourceState.spiritMaxValue;
            _spiritSlider.value = GameState.ResourceState.spiritValue;
            _spiritAdditionalText.text = $"{LocalizationStrings.GetUIString("statistic_panel_souls_production")}\n<color=#928665>{GameState.CommonState.spiritProduceValue} {LocalizationStrings.GetUIString("statistic_panel_per_day")} </color>";
            // The spirit hint also takes the last day's spirit statistic, alongside the current
            // and maximum values.
            _spiritSliderHint.data.Description = LocalizationStrings.GetHintsString("statistic_panel_hint_undead_souls", GameState.ResourceState.spiritValue, GameState.LastDayUndeadResourcesStatistic.spirit, GameState.ResourceState.spiritMaxValue);
            _spiritSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_undead_souls") ;
            
            _armyLimitText.text = $"{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.undeadArmyAllowance)}/{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.undeadArmyMaxAllowance)}";
            _armyLimitSlider.maxValue = GameState.CommonState.undeadArmyMaxAllowance;
            _armyLimitSlider.value = GameState.CommonState.undeadArmyAllowance;
            _armyLimitSliderHint.data.Description = LocalizationStrings.GetHintsString("statistic_panel_hint_dark_energy", GameState.CommonState.undeadArmyAllowance, GameState.CommonState.undeadArmyMaxAllowance); ;
            _armyLimitSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_dark_energy") ;
            
            _spreaderText.text = $"{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.undeadSpreader)}/{UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.undeadMaxSpreader)}";
            _spreaderSlider.maxValue = GameState.CommonState.undeadMaxSpreader;
            _spreaderSlider.value = GameState.CommonState.undeadSpreader;
            _spreaderSliderHint.data.Description = LocalizationStrings.GetHintsString("statistic_panel_hint_spreader", GameState.CommonState.undeadSpreader, GameState.CommonState.undeadMaxSpreader); 
            _spreaderSliderHint.data.Tittle = LocalizationStrings.GetHintsString("resource_lich_spreader") ;
        }
        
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
        /// Collapses the panel and stops game-state refreshes for it.
        /// </summary>
        public void Hide()
        {
            Shrink();
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
        }

        private void OnDestroy()
        {
            UIUpdateHandler.GameStateUpdateRemoveConsumer(this);
            ToggleEvent.RemoveAllListeners();
        }

        private void Expand()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            _isShrinked = false;
            // Kill(true) completes the running tween at once and fires its OnComplete. In Shrink
            // this happens before the additional info is hidden, so an expand that was still
            // running cannot leave it visible.
            _sequence?.Kill(true);
            _sequence = DOTween.Sequence();
            _sequence.Append(_expandableRectTransform.DOSizeDelta(_expandedSize, _animationTime));
            // The additional info appears only once the expand animation has finished.
            _sequence.OnComplete(() => { _additionalInfoGo.SetActive(true); });
            
            UpdateButton();
        }

        private void Shrink()
        {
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
            // No rotation while collapsed, and turned 180 degrees while expanded.
            _expandButton.rotation = _isShrinked ? Quaternion.identity : Quaternion.Euler(0f, 0f, 180f);
        }

        /// <summary>
        /// Re-reads all localized labels and hint strings with the current values.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            UpdateValues();
        }
    }
}
