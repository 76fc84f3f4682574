/*
 * Tooltip view for the research indicator. ShowHint writes the hint's title, description and
 * remaining time, enables the canvas and rebuilds the layout for the new text. Hide disables the
 * canvas.
 */
using System;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UnityEngine;

namespace UI.Research
{
    public class ResearchIndicatorHint : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private TMPro.TMP_Text tittle;
        [SerializeField] private TMPro.TMP_Text description;
        [SerializeField] private TMPro.TMP_Text timeText;
        
        public void ShowHint(HintData hintData)
        {
            TimeSpan timeSpan = TimeSpan.FromSeconds(hintData.time);
            // From 30 minutes on the time shows "~": 95 seconds becomes "01m 35s", while 1800
            // seconds becomes "~".
            timeText.text = timeSpan.Minutes >= 30 ?
                "~" : string.Format("{0:00}m {1:00}s", timeSpan.Minutes, timeSpan.Seconds);
            tittle.text = hintData.Tittle;
            description.text = hintData.Description;
            canvas.enabled = true;
            ContentRebuilder.RebuildContent((RectTransform)transform);
        }

        public void Hide()
        {
            canvas.enabled = false;
        }
    }
}
