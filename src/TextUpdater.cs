/*
 * Collects at Awake the canvases, inactive ones included, that are not yet active and enabled,
 * then each frame forces a full redraw of the TMP texts of any canvas that has become active.
 * Destroyed canvases are dropped, and once the list is empty, possibly on the first frame, the
 * helper destroys its own GameObject.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TextUpdater : MonoBehaviour
{
    private List<Canvas> _canvasesWithNotUpdatedTexts = new List<Canvas>();

    private void Awake()
    {
        var canvases = FindObjectsOfType<Canvas>(true);
        foreach (var canvas in canvases)
        {
            if (!canvas.isActiveAndEnabled)
            {
                _canvasesWithNotUpdatedTexts.Add(canvas);
            }
        }
    }

    private void Update()
    {
        // Iterates backward so RemoveAt does not skip the next entry.
        for (var i = _canvasesWithNotUpdatedTexts.Count - 1; i >= 0; i--)
        {
            if (_canvasesWithNotUpdatedTexts[i] == null)
            {
                _canvasesWithNotUpdatedTexts.RemoveAt(i);
            }
            else if (_canvasesWithNotUpdatedTexts[i].isActiveAndEnabled)
            {
                var texts = _canvasesWithNotUpdatedTexts[i].GetComponentsInChildren<TMP_Text>();
                foreach (var text in texts)
                {
                    text.SetAllDirty();
                }
                _canvasesWithNotUpdatedTexts.RemoveAt(i);
            }
        }

        if (_canvasesWithNotUpdatedTexts.Count == 0)
        {
            Destroy(gameObject);
        }
    }
}
