/*
 * Draws three proportional fills for wood, stone and iron inside a root bar; UpdateView accepts
 * nulls so callers can update only some values and keep the rest.
 */
using UnityEngine;
using UnityEngine.UI;

public class WSISlider : MonoBehaviour
{
    public RectTransform root;

    public RectTransform    woodFill;
    public RectTransform    stoneFill;
    public RectTransform    ironFill;

    private float _maxVsiValue = 200;
    private float _woodValue;
    private float _stoneValue;
    private float _ironValue;

    public void UpdateView(float? wood, float? stone, float? iron, float? maxValue)
    {
        _maxVsiValue = maxValue ?? _maxVsiValue;
        _woodValue = wood ?? _woodValue;
        _stoneValue = stone ?? _stoneValue;
        _ironValue = iron ?? _ironValue;

        float fullWidth = root.rect.width;
        // With no maximum, nothing is divided; fills are zeroed only when all values are zero,
        // else left as they were.
        if (_maxVsiValue == 0)
        {
            if (_woodValue == 0 && _stoneValue == 0 && _ironValue == 0)
            {
                woodFill.sizeDelta = new Vector2(0, woodFill.sizeDelta.y);
                stoneFill.sizeDelta = new Vector2(0, stoneFill.sizeDelta.y);
                ironFill.sizeDelta = new Vector2(0, ironFill.sizeDelta.y);
            }
            
            return;
        }
        // Root width 300, max 200 and wood 50 give 75; stone and iron also add 1.
        woodFill.sizeDelta = new Vector2(fullWidth * _woodValue / _maxVsiValue, woodFill.sizeDelta.y);
        stoneFill.sizeDelta = new Vector2(fullWidth * _stoneValue / _maxVsiValue + 1, stoneFill.sizeDelta.y);
        ironFill.sizeDelta = new Vector2(fullWidth * _ironValue / _maxVsiValue + 1, ironFill.sizeDelta.y);
    }
}
