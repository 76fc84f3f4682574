/*
 * Shows the game-state UI indicator buffer as a column of IndicatorsPanelObject widgets, in a
 * panel that slides in and out horizontally. RedrawIndicators walks the buffer, creates a widget
 * for each new key and updates the count, index and visibility of known ones, then restacks them.
 * Widgets are kept in a dictionary by key and are only hidden here, never removed. Init must run
 * before the other methods because it sets up the RectTransform and the dictionary, and it leaves
 * the panel shown.
 */
using System.Collections.Generic;
using Components;
using DG.Tweening;
using Systems.GameStateSystems;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Indicators
{
    public class IndicatorsPanel : MonoBehaviour
    {
        [SerializeField] private IndicatorsPanelObject _indicatorPrefab;
        private RectTransform _rectTransform;
        private bool _visible;
        private Dictionary<int, IndicatorsPanelObject> _indicators;

        public void Init()
        {
            _rectTransform = GetComponent<RectTransform>();
            _indicators = new Dictionary<int, IndicatorsPanelObject>();
            // _visible is cleared so that the Show below does not return early and the panel
            // actually slides in.
            _visible = false;
            Show();
        }

        public void RedrawIndicators()
        {
            // While the panel is hidden, or the buffer is not created yet, widgets are not
            // updated; they catch up on the first redraw after Show.
            if (!GameState.IndicatorsState.uiIndicators.IsCreated || !_visible)
            {
                return;
            }
            
            for (int i = 0; i < GameState.IndicatorsState.uiIndicators.Length; i++)
            {
                UiIndicatorsBufferSingleton indicatorData = GameState.IndicatorsState.uiIndicators[i];
                // The key identifies an indicator across redraws, while i is only its slot in the
                // buffer this time; the widget stores i so its clicks report the current slot.
                int                         key           = indicatorData.GetIndicatorKey();
                if (_indicators.ContainsKey(key))
                {
                    IndicatorsPanelObject existingIndicator =  _indicators[key];
                    existingIndicator.RefreshCounter(indicatorData.InnerEventsCount());
                    existingIndicator.RefreshIndex(i);
                    if (indicatorData.visible)
                    {
                        existingIndicator.Show();
                    }
                    else
                    {
                        existingIndicator.Hide();
                    }
                }
                else
                {
                    IndicatorsPanelObject newIndicator =
                        Instantiate(_indicatorPrefab, _rectTransform);
                    _indicators.Add(key, newIndicator);
                    // A new widget starts collapsed and off to the side at the top; RefreshOrder
                    // below moves it to its place in the stack.
                    newIndicator.Init(indicatorData.uiIndicatorType, 0f);
                    newIndicator.RefreshCounter(indicatorData.InnerEventsCount());
                    newIndicator.RefreshIndex(i);
                    if (indicatorData.visible)
                    {
                        newIndicator.Show();
                    }
                    else
                    {
                        newIndicator.Hide();
                    }
                }
            }

            RefreshOrder(true);
        }

        private void RefreshOrder(bool animated = false)
        {
            float positionY = 0f;
            int   index     = 0;
            // The stack follows the dictionary's enumeration order rather than the buffer index.
            // Each widget returns the offset for the next one, and hiding widgets return the
            // offset unchanged so the others close the gap.
            foreach (var indicator in _indicators)
            {
                positionY = indicator.Value.RefreshOrderPosition(positionY, animated, index);
                index += 1;
            }
        }

        public void Show()
        {
            if (_visible)
            {
                return;
            }

            // x -30 is the shown position and x 400 the hidden one. The early returns stop a
            // repeated Show or Hide from starting another tween.
            _rectTransform.DOAnchorPosX(-30f, .5f);
            _visible = true;
        }

        public void Hide()
        {
            if (!_visible)
            {
                return;
            }

            _rectTransform.DOAnchorPosX(400f, .5f);
            _visible = false;
        }
    }
}
