/*
 * Shows the end-of-mission panel: picks the first skin whose type matches, applies its parts,
 * writes the count and fades the canvas in with DOTween; Hide fades it out.
 */
using System.Linq;
using DG.Tweening;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using static ScriptableObjectDefinitions.MissionConfiguration;

public class WinPanel : MonoBehaviour
{
    [FormerlySerializedAs("deadCounter")] [SerializeField]
    private TMP_Text counter;

    [SerializeField] private Canvas canvas;

    [SerializeField] private Image backImageContainer;
    [SerializeField] private Image valueIconContainer;
    [SerializeField] private TMP_Text valueLabelContainer;

    public void Show(int count, MissionEndScreenType type)
    {
        var skin = GameState.Settings.globalSettings.data.uiSettings.winSkins.FirstOrDefault(x => x.type == type);

        // Without a matching skin, or for any missing part, the previous image or label stays.
        if (skin != null)
        {
            if (skin.backImage != null)
            {
                backImageContainer.sprite = skin.backImage;
            }

            if (skin.valueIcon != null)
            {
                valueIconContainer.sprite = skin.valueIcon;
            }
            
            if (!string.IsNullOrEmpty(skin.valueKey.Trim()))
            {
                valueLabelContainer.text = skin.valueKey.GetUIString();
            }
        }

        
        counter.text = count.ToString();
        canvas.enabled = true;
        // The canvas is enabled first so the 0.8 s fade to full alpha is visible.
        canvas.transform.GetComponent<CanvasGroup>().DOFade(1, .8f);
    }

    public void Hide()
    {
        // The canvas is disabled only after the 0.3 s fade completes, so the fade stays visible.
        canvas.transform.GetComponent<CanvasGroup>().DOFade(0, .3f).OnComplete(() => { canvas.enabled = false; });
    }
}
