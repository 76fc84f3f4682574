/*
 * Builds the hover hint for the button that closes the active research, showing a price derived
 * from the research's configured price and its current progress. UpdateView reads the current
 * research from GameState, looks up its configuration, fills a reused HintData and passes it to
 * Init. OnLocalizationUpdate reruns it so the localized title and description refresh.
 */
using System.Linq;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Research
{
    public class ResearchCloseButton : HintableElement, ILocalizationUpdateHandler
    {
        [SerializeField] private string closeResearchTitle;
        [SerializeField] private string closeResearchDescription;
        private HintData _hintData;

        public void UpdateView()
        {
            // Ids of zero or below mean no research is running, so the hint keeps its type but
            // carries no price or text.
            if (GameState.ResearchesState.currentResearchId <= 0)
            {
                _hintData.price = null;
                _hintData.type = HintType.MouseResearchFull;
                _hintData.Tittle = string.Empty;
                _hintData.Description = string.Empty;
            }
            else
            {
                ResearchItem researchItem =
                    GameState.Settings.missionDifficultyConfiguration.researchConfig.researches.FirstOrDefault(item =>
                        item.researchSetting.id == GameState.ResearchesState.currentResearchId);
                // Without a matching configuration the method logs and returns before Init, so the
                // previously set hint stays in place.
                if (researchItem == null)
                {
                    Debug.LogError(string.Format("Missing research setting '{0}'.",
                        GameState.ResearchesState.currentResearchId));
                    return;
                }

                float researchProgress = GameState.ResearchesState.researchProgress;
                ResearchSetting researchSetting = researchItem.researchSetting;
                // The price is scaled by half the progress plus the remaining fraction. At
                // progress 0.4 the factors are 0.2 and 0.6, which is 0.8 of the price before each
                // part's rounding. At progress 0 it is the full price, and at progress 1 it is
                // half.
                Components.Structs.PriceBaseData priceBaseData =
                    researchSetting.price.MultiplyWithFloorRounding(researchProgress * 0.5f) +
                    researchSetting.price.MultiplyWithFloorRounding(1 - researchProgress);
                _hintData.price = priceBaseData;
                _hintData.type = HintType.MouseResearchFull;
                _hintData.Tittle = LocalizationStrings.GetResearchesString(closeResearchTitle);
                _hintData.Description =
                    LocalizationStrings.GetResearchesString(closeResearchDescription);
            }

            Init(_hintData);
        }

        public void OnLocalizationUpdate()
        {
            UpdateView();
        }
    }
}
