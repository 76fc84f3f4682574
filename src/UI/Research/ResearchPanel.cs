/*
 * Runs the research screen: it toggles its Canvas, shows the research in progress or an empty
 * placeholder, and lists current resources and population. It also holds the border and icon
 * sprites and the warning text keys that ResearchItemBehaviour and ResearchOwner read from it.
 * StartInit resets the current research view and binds the cancel button. After that, each game
 * state update with resource or research flags calls UpdateCurrentResearch when currentResearchId
 * is above zero, or ResetCurrentResearch otherwise. It then refreshes the resource labels and the
 * current item and close button views. Player requests are not applied here but queued in
 * UIInputHandler's action container.
 */
using System;
using System.Linq;
using TMPro;
using UI.InterfacesStorage;
using UI.New;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Systems.GameStateSystems;
using UI.New;

namespace UI.Research
{
    public class ResearchPanel : MonoBehaviour, IGameStateUpdateConsumer, IResolutionUpdateHandler
    {
        /// <summary>
        /// A Canvas whose enabled flag is the panel's visibility; ToggleShowHide flips it.
        /// </summary>
        [SerializeField]
        private Canvas         _rectTransform;

        [SerializeField]
        private Slider         progressSlider;

        [SerializeField]
        private Button         closeResearchButton;

        [SerializeField]
        private TMP_Text       workersResources;
        [SerializeField]
        private TMP_Text       peopleResources;
        [SerializeField]
        private TMP_Text       foodResources;
        [SerializeField]
        private TMP_Text       woodResources;
        [SerializeField]
        private TMP_Text       stoneResources;
        [SerializeField]
        private TMP_Text       ironResources;
        [SerializeField]
        private TMP_Text       manaResources;
        [SerializeField]
        private TMP_Text       moneyResources;

        [SerializeField]
        private TMP_Text       currentResearchTitle;
        [SerializeField]
        private TMP_Text       currentResearchTime;
        [SerializeField]
        private TMP_Text       currentResearchWarningText;

        [SerializeField]
        private ResearchCurrentItem researchCurrentItem;
        [SerializeField]
        private ResearchCloseButton researchCloseButton;
        [SerializeField]
        private RectTransform currentResearchIndicator;
        
        [SerializeField]
        private GameObject     currentResearchPanel;
        [SerializeField]
        private GameObject     emptyResearchPanel;

        /// <summary>
        /// Also passed to ResearchCurrentItem, and used by items and the current view until real
        /// icons are known.
        /// </summary>
        [Header("Research states")]
        public Sprite defaultResearchIcon;
        
        public Sprite researchCloseBorder;
        
        public Sprite researchOpenBorder;
        
        public Sprite researchCompleteBorder;

        [Header("Research owner states")]
        public Sprite townHallCloseBorder;
        
        public Sprite townHallAvailableBorder;
        
        public Sprite townHallCompleteBorder;        
        
        public Sprite ownerCloseBorder;
        
        public Sprite ownerAvailableBorder;
        
        public Sprite ownerCompleteBorder;

        /// <summary>
        /// Keys in the researches table. The starter key is shown while progress is zero, the
        /// progress key once progress is above zero.
        /// </summary>
        [Header("Settings")] 
        public string starterResearchWarningText;

        public string progressResearchWarningText;
        
        public void StartInit()
        {
            // The panel starts in the empty state until an update reports a current research.
            ResetCurrentResearch();
            
            closeResearchButton.onClick.AddListener(OnCloseResearchCallback);
            
            // Initialize current research view.
            researchCurrentItem.Initialize(defaultResearchIcon);
        }
        
        public void GameStateUpdateConsume()
        {
            if (!GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag,
                    GameStateUpdateFlag.Resources | GameStateUpdateFlag.Researches | GameStateUpdateFlag.ResearchesProgress))
            {
                return;
            }

            // Ids of zero or below mean no research is running.
            if (GameState.ResearchesState.currentResearchId > 0)
            {
                UpdateCurrentResearch();
            }
            else
            {
                ResetCurrentResearch();
            }
            
            UpdateResourceView();

            // New research view handlers.
            researchCurrentItem.UpdateView(defaultResearchIcon);
            researchCloseButton.UpdateView();
        }

        public bool ToggleShowHide()
        {
            _rectTransform.enabled = !(_rectTransform.enabled);
            // The hint is hidden on both show and hide, so none stays over a panel that just
            // changed visibility.
            UIViewManager.HideHintStatic();

            return _rectTransform.enabled;
        }
        
        #region Callbacks

        /// <summary>
        /// Метод обратного вызова для закрытия панели исследований.
        /// </summary>
        public void OnCloseCallback()
        {
            Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.CloseClick);
            
            // Closing goes through a queued ResearchPanel action with -1 rather than flipping the
            // canvas here.
            UIInputHandler.PlayerActionContainer.Add(
                Systems.InputSystems.PlayerActionGroups.PlayerActionType.ResearchPanel, -1);
        }

        /// <summary>
        /// Метод обратного вызова для нажатия на кнопку отмены текущего исследования.
        /// </summary>
        private void OnCloseResearchCallback()
        {
            // There is nothing to cancel when no research is running.
            if (GameState.ResearchesState.currentResearchId <= 0)
            {
                return;
            }

            Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.DiscardClick);

            UIInputHandler.PlayerActionContainer.Add(Systems.InputSystems.PlayerActionGroups.PlayerActionType.CloseResearch, -1);
        }
        #endregion

        /// <summary>
        /// Every SetActive is guarded by activeSelf, so calling this on each update without a
        /// research mostly rewrites the texts and slider.
        /// </summary>
        private void ResetCurrentResearch()
        {
            // No active research so only this two components is needed.
            if (currentResearchIndicator.gameObject.activeSelf)
            {
                currentResearchIndicator.gameObject.SetActive(false);
            }
            if (closeResearchButton.gameObject.activeSelf)
            {
                closeResearchButton.gameObject.SetActive(false);
            }

            // Reset current research data view.
            currentResearchTime.text = "";
            currentResearchTitle.text = "";
            progressSlider.value = 0.0f;
            
            // Switch data source view to empty value.
            if (currentResearchPanel.activeSelf)
            {
                currentResearchPanel.SetActive(false);
            }

            if (!emptyResearchPanel.activeSelf)
            {
                emptyResearchPanel.SetActive(true);
            }
        }
        
        /// <summary>
        /// Items are searched among this panel's children on each call. GetComponentsInChildren
        /// without arguments skips inactive objects, so an inactive item counts as missing.
        /// </summary>
        private void UpdateCurrentResearch()
        {
            // Active research so enable components.
            if (!currentResearchIndicator.gameObject.activeSelf)
            {
                currentResearchIndicator.gameObject.SetActive(true);
            }

            if (!closeResearchButton.gameObject.activeSelf)
            {
                closeResearchButton.gameObject.SetActive(true);
            }


            // Switch data source view to current value.
            if (!currentResearchPanel.activeSelf)
            {
                currentResearchPanel.SetActive(true);
            }

            if (emptyResearchPanel.activeSelf)
            {
                emptyResearchPanel.SetActive(false);
            }

            // Remote update.
            var currentItemIndicator =
                GetComponentsInChildren<ResearchItemBehaviour>().FirstOrDefault(
                    item => item.researchId == GameState.ResearchesState.currentResearchId);
            
            if (currentItemIndicator != null)
            {
                // Copies the item's world position, so the indicator and the item need not share a
                // parent.
                var position = currentItemIndicator.GetComponent<RectTransform>().transform.position;

                currentResearchIndicator.transform.position = position;
            }
            else
            {
                Debug.LogError($"Missing item behaviour for current research '{GameState.ResearchesState.currentResearchId}'.");
            }

            var researches = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches;
            int id = GameState.ResearchesState.currentResearchId;
            
            var currentProgress = GameState.ResearchesState.researchProgress;

            var settings = researches.FirstOrDefault(item => item.researchSetting.id == id);

            if (settings == null)
            {
                Debug.LogError($"Missing research data for current research id '{id}'.");
                return;
            }
            
            // Set time.
            var time = TimeSpan.FromSeconds((int)math.round(settings.researchSetting.researchTime * (1 - currentProgress) / GameState.ResearchesState.researchSpeed));
            // Remaining seconds = researchTime * (1 - progress) / researchSpeed, rounded: 300 with
            // progress 0.25 at speed 1 gives 225, shown as 03:45. Only the minute and second
            // components are formatted.
            currentResearchTime.text = $"{time.Minutes:00}:{time.Seconds:00}";

            // Set name.
            currentResearchTitle.text = LocalizationStrings.GetResearchesString(settings.researchName);

            // Set progress.
            progressSlider.value = currentProgress;
            
            // Set warning text.
            var warningTextKey = currentProgress > 0
                ? progressResearchWarningText
                : starterResearchWarningText;

            // The warning key follows progress: the starter text before any progress, the progress
            // text after.
            currentResearchWarningText.text = LocalizationStrings.GetResearchesString(warningTextKey);
        }

        /// <summary>
        /// Labels are refreshed on every flagged update as abbreviated numbers. The mana label
        /// shows soulsValue, and the workers label shows the unemployed count.
        /// </summary>
        private void UpdateResourceView()
        {
            // Ресурсы.
            moneyResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.moneyValue);
            manaResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.soulsValue);
            ironResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.ironValue);
            stoneResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.stoneValue);
            woodResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.woodValue);
            foodResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.ResourceState.foodValue);

            // Люди.
            peopleResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.populationValue);

            // Свободные рабочие места.
            workersResources.text = UtilityMethods.GetAbbreviatedNumber(GameState.CommonState.unemployedValue);
        }
        
        /// <summary>
        /// Метод обновления позиции элемента при обновлении разрешения.
        /// </summary>
        public void OnResolutionUpdate()
        {
            // The first child is scaled to 0.9 when width/height is below 1.7, and to 1 otherwise.
            // 1920x1080 (1.78) gives 1, and 1600x1200 (1.33) gives 0.9. Multiplying by 1.0f makes
            // the division floating point.
            transform.GetChild(0).localScale = Vector3.one * (((Screen.width * 1.0f) / Screen.height) < 1.7f ? 0.9f : 1f);
        }
    }
}
