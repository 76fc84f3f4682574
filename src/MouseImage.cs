/*
 * Shows a sprite on its own canvas and forces an immediate rebuild of the layout under
 * rectTransform, so it updates in the same frame. Hide only disables the canvas.
 */
using UnityEngine;
using UnityEngine.UI;

public class MouseImage : MonoBehaviour
{
    [SerializeField] private Image _image;
    [SerializeField] private Canvas _canvas;
    public RectTransform rectTransform;
    
    public void Show(Sprite sprite)
    {
        _image.sprite = sprite;
        _canvas.enabled = true;
        LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
    }

    public void Hide()
    {
        _canvas.enabled = false;
    }
}
