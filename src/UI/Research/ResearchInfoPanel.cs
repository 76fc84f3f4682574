/*
 * Panel summarizing the running research: its name, icon, a progress slider and an estimated m:ss
 * time to finish. Show reads GameState on each call and hides the canvas when no research is
 * active. Hide only disables the canvas. The canvas's enabled flag is written only when it differs
 * from the target value.
 */
using System;
using System.Linq;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Research
{
    public class ResearchInfoPanel : MonoBehaviour
    {
        [SerializeField] private Canvas _canvas;
        [SerializeField] private Image _researchIcon;
        [SerializeField] private TMPro.TMP_Text _researchText;
        [SerializeField] private TMPro.TMP_Text _researchTimeText;
        [SerializeField] private Slider _researchProgress;

        public void Show()
        {
            int researchId = GameState.ResearchesState.currentResearchId;
            if (researchId <= 0)
            {
                if (_canvas.enabled)
                {
                    _canvas.enabled = false;
                }

                return;
            }

            if (!_canvas.enabled)
            {
                _canvas.enabled = true;
            }

            ResearchItem researchItem =
                GameState.Settings.missionDifficultyConfiguration.researchConfig.researches.FirstOrDefault(item =>
                    item.researchSetting.id == researchId);
            // The canvas is already enabled at this point, so a missing configuration leaves it
            // visible with its previous contents.
            if (researchItem == null)
            {
                Debug.LogError(string.Format("Missing settings for current research '{0}'.", researchId));
                return;
            }

            float researchProgress = GameState.ResearchesState.researchProgress;
            _researchText.text = LocalizationStrings.GetResearchesString(researchItem.researchName);
            _researchIcon.sprite = researchItem.icon;
            _researchProgress.value = researchProgress;
            float researchSpeed = GameState.ResearchesState.researchSpeed;
            // A speed near zero would make the estimate unbounded, so "~" is shown instead of
            // dividing.
            if (researchSpeed < float.Epsilon)
            {
                _researchTimeText.text = "~";
                return;
            }

            // Example: a research time of 300 at progress 0.5 and speed 1 gives 150 seconds, shown
            // as 2:30. Minutes here are not zero-padded.
            int timeToFinish =
                (int)math.round(researchItem.researchSetting.researchTime * (1 - researchProgress) / researchSpeed);
            TimeSpan timeSpan = TimeSpan.FromSeconds(timeToFinish);
            // Estimates of 30 minutes or more are shown as "~" rather than as an exact time.
            if (timeSpan.Minutes >= 30)
            {
                _researchTimeText.text = "~";
                return;
            }
            
            _researchTimeText.text = string.Format("{0}:{1:00}", timeSpan.Minutes, timeSpan.Seconds);
        }

        public void Hide()
        {
            if (_canvas.enabled)
            {
                _canvas.enabled = false;
            }
        }
    }
}
