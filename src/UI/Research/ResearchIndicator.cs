/*
 * Drives the research indicator widget from game-state updates: a radial fill and rotating line
 * for progress, the research icon, a mm:ss countdown and a hover hint. StartInit must run first so
 * the hint configured in the inspector can be restored later. GameStateUpdateConsume reacts only
 * to research flags. While a research is active it refreshes every visual and the hint. On the
 * first update after the research ends it restores the idle look once, using _hasAnyResearch to
 * detect that transition.
 */
using System;
using System.Linq;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using Unity.Mathematics;
using UI.New;
using UnityEngine;
using UnityEngine.UI;


namespace UI.Research
{
    public class ResearchIndicator : HintableElement, IGameStateUpdateConsumer
    {
        [SerializeField] private Transform rotateLine;
        [SerializeField] private Image image;
        [SerializeField] private Image radialImage;
        [SerializeField] private TMPro.TMP_Text time;
        [SerializeField] private GameObject[] objectsToActivate;
        [SerializeField] private GameObject decor;
        /// <summary>
        /// Set while a research is shown, so the idle reset runs only once per finished research
        /// rather than on every update.
        /// </summary>
        private bool _hasAnyResearch = false;
        private HintData _defaultData;

        public void StartInit()
        {
            _hasAnyResearch = false;
            // Keeps the hint assigned in the inspector as the idle hint that is restored when
            // research stops.
            _defaultData = data;
        }

        public void GameStateUpdateConsume()
        {
            if (!GameState.UpdateFlag.HasAnyFlags(
                    GameStateUpdateFlag.Researches | GameStateUpdateFlag.ResearchesProgress))
            {
                return;
            }

            ResearchesState researchesState = GameState.ResearchesState;
            int currentResearchId = researchesState.currentResearchId;
            if (currentResearchId > 0)
            {
                _hasAnyResearch = true;
                // The first object's active state decides for the whole group, so the array needs
                // at least one element.
                if (!objectsToActivate[0].activeSelf)
                {
                    foreach (GameObject gameObject in objectsToActivate)
                    {
                        gameObject.SetActive(true);
                    }
                }

                decor.SetActive(false);
                // Example: progress 0.25 gives a fill of 0.75 and a line rotation of 270 degrees,
                // so both shrink as the research advances.
                radialImage.fillAmount = 1 - researchesState.researchProgress;
                rotateLine.rotation = Quaternion.Euler(0f, 0f, radialImage.fillAmount * 360);
                ResearchItem researchItem =
                    GameState.Settings.missionDifficultyConfiguration.researchConfig.researches.FirstOrDefault(item =>
                        item.researchSetting.id == currentResearchId);
                if (researchItem == null)
                {
                    Debug.LogError(string.Format("Missing research setting '{0}'.", currentResearchId));
                    return;
                }

                image.sprite = researchItem.icon;
                float researchSpeed = researchesState.researchSpeed;
                // Remaining seconds are the configured research time times the remaining fraction,
                // divided by speed. A 120 s research at progress 0.25 and speed 1.5 gives 60,
                // shown as 01:00.
                int timeToFinish =
                    (int)math.round(researchItem.researchSetting.researchTime *
                                    (1 - researchesState.researchProgress) /
                                    researchSpeed);
                TimeSpan timeSpan = TimeSpan.FromSeconds(timeToFinish);
                this.time.text = string.Format("{0:00}:{1:00}", timeSpan.Minutes, timeSpan.Seconds);

                HintData dataToShow = new HintData
                {
                    type = HintType.ResearchIndicator,
                    Tittle = LocalizationStrings.GetResearchesString(researchItem.researchName),
                    Description = LocalizationStrings.GetResearchesString(researchItem.researchDescription),
                    time = timeToFinish
                };
                // Clearing _constValue before Init lets the hint content change on each update.
                // The idle branch sets it back.
                _constValue = false;
                Init(dataToShow);
                // An open hint is pushed again so its countdown refreshes without the player
                // hovering again.
                if (IsShowing)
                {
                    UIViewManager.ShowHintStatic(dataToShow, false);
                }
            }
            else if (_hasAnyResearch)
            {
                _hasAnyResearch = false;
                radialImage.fillAmount = 1f;
                _constValue = true;
                Init(_defaultData);
                foreach (GameObject gameObject in objectsToActivate)
                {
                    gameObject.SetActive(false);
                }

                decor.SetActive(true);
                if (IsShowing)
                {
                    // An empty HintData replaces the open research hint now that no research
                    // exists.
                    HintData dataToShow = new HintData();
                    UIViewManager.ShowHintStatic(dataToShow, false);
                }
            }
        }
    }
}
