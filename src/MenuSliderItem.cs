/*
 * Drives one menu slider row. It shows the value as a percentage or a rounded number, passes each
 * change to a caller callback with a UI sound, and highlights on pointer hover by swapping
 * colours, the handle sprite and a back line.
 */
using Audio;
using static MenuOptions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuSliderItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TMP_Text nameText;
    public TMP_Text percentText;
    public GameObject backLine;
    public Image handle;
    public Slider slider;
    public Sprite highLightSprite;
    public Sprite defaultSprite;
   
    public void InitAsPercent(float currentValue, UnityAction<float> onValueChange)
    {
        slider.maxValue = 1;
        // Setting the value without notify keeps the listener and its sound from firing during
        // setup.
        slider.SetValueWithoutNotify(currentValue);
        UnHighlight();
        
        // Math.Round rounds halves to even, so 0.125 shows as 12%.
        percentText.text = System.Math.Round((currentValue * 100)) + "%";
        // Clearing first lets a row be initialised again without stacking callbacks.
        slider.onValueChanged.RemoveAllListeners();
        slider.onValueChanged.AddListener((value) =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Slider);
            percentText.text = System.Math.Round((value * 100)) + "%";
            onValueChange(value);
        });
    }

    public void InitAsValuePart(float currentValue, float maxValue, UnityAction<float> onValueChange)
    {
        slider.maxValue = maxValue;
        slider.SetValueWithoutNotify(currentValue);
        UnHighlight();
        
        // Rounded to two decimals: 3.14159 shows as 3.14.
        percentText.text = System.Math.Round(currentValue, 2).ToString();
        slider.onValueChanged.RemoveAllListeners();
        slider.onValueChanged.AddListener((value) =>
        {
            AudioManager.PlayUISound(UIAudioEvent.Slider);
            percentText.text = System.Math.Round(value, 2).ToString();
            onValueChange(value);
        });
    }

    public void Highlight()
    {
        nameText.color = MenuColorSet.highlightedColor1;
        percentText.color = MenuColorSet.highlightedColor2;
        handle.sprite = highLightSprite;
        
        backLine.SetActive(true);

        AudioManager.PlayUISound(UIAudioEvent.Highlight);
    }

    public void UnHighlight()
    {
        nameText.color = MenuColorSet.defaultColor1;
        percentText.color = MenuColorSet.defaultColor2;
        handle.sprite = defaultSprite;
        
        backLine.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Skips when the row is already highlighted, so the highlight sound does not play again.
        if (!backLine.activeSelf)
        {
            Highlight();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Unhighlights only once the pointer has left this object and all its children.
        if (eventData.fullyExited)
        {
            UnHighlight();
        }
    }

    public void Inc()
    {
        // Assigning value fires onValueChanged, so the sound and the callback run, and the slider
        // clamps the result to its range. In percent mode one step is 10%.
        slider.value += 0.1f;
    }

    public void Dec()
    {
        slider.value -= 0.1f;
    }
}
