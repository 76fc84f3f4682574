/*
 * Shows the icon and hover hint of the research in progress, or a grayscale default icon with a
 * "no research" hint when none runs. UpdateView compares GameState's current research id with the
 * cached _currentResearchId and rebuilds only on a change. UpdateHint looks up the research
 * configuration, fills the reused HintData and calls Init. Localization updates call UpdateHint
 * without an icon, which refreshes only the texts.
 */
using System.Linq;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Research
{
    public class ResearchCurrentItem : HintableElement, InterfacesStorage.ILocalizationUpdateHandler
    {
        /// <summary>
        /// Sets the grayscale default look directly, without touching the cached id or the hint.
        /// </summary>
        public void Initialize(Sprite defaultIcon)
        {
            icon.sprite = defaultIcon;
            icon.material = GameState.Settings.globalSettings.data.uiSettings.uiGrayscaleMaterial;
        }
        
        [SerializeField] private Image icon;
        [SerializeField] private string noResearchTitle;
        [SerializeField] private string noResearchDescription;
        private HintData _hintData;

        /// <summary>
        /// Starts at 0, so an UpdateView call while no research runs returns early until the id
        /// first changes.
        /// </summary>
        private int _currentResearchId = 0;

        public void UpdateView(Sprite defaultIcon)
        {
            if (GameState.ResearchesState.currentResearchId == _currentResearchId)
            {
                return;
            }

            _currentResearchId = GameState.ResearchesState.currentResearchId;
            UpdateHint(defaultIcon);
        }

        /// <summary>
        /// A null defaultIcon leaves the icon untouched. Any non-null value also lets the active
        /// branch swap in the research's own icon.
        /// </summary>
        private void UpdateHint(Sprite defaultIcon = null)
        {
            if (_currentResearchId <= 0)
            {
                _hintData.type = HintType.MouseResearchShortcut;
                _hintData.Tittle = LocalizationStrings.GetResearchesString(noResearchTitle);
                _hintData.Description =
                    LocalizationStrings.GetResearchesString(noResearchDescription);

                if (defaultIcon != null)
                {
                    icon.sprite = defaultIcon;
                    icon.material = GameState.Settings.globalSettings.data.uiSettings.uiGrayscaleMaterial;
                }
            }
            else
            {
                ResearchItem researchItem =
                    GameState.Settings.missionDifficultyConfiguration.researchConfig.researches.FirstOrDefault(
                        item => item.researchSetting.id == _currentResearchId);

                // On a missing configuration the method returns before Init, leaving the earlier
                // hint and icon shown. Because _currentResearchId already holds the new id, later
                // UpdateView calls with that id do nothing.
                if (researchItem == null)
                {
                    Debug.LogError(
                        $"Missing research item by id '{_currentResearchId}'.");
                    return;
                }

                _hintData.type = HintType.MouseResearchShortcut;
                _hintData.Tittle =
                    LocalizationStrings.GetResearchesString(researchItem.researchName);
                _hintData.Description =
                    LocalizationStrings.GetResearchesString(researchItem.researchDescription);

                if (defaultIcon != null)
                {
                    icon.sprite = researchItem.icon;
                    // Clearing the material removes the grayscale look used for the default icon.
                    icon.material = null;
                }
            }


            Init(_hintData);
        }

        public void OnLocalizationUpdate()
        {
            UpdateHint();
        }
    }
}
