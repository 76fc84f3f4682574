/*
 * A single indicator widget that shows a type-specific icon, an event count and a localized hint,
 * and animates in and out with DOTween sequences. Show slides it to x 0 and then grows it to its
 * prefab height; Hide shrinks it to 20 high and then slides it to x 300. _removing stays set from
 * Hide until that sequence finishes or Show interrupts it, and while it is set, clicks are ignored
 * and RefreshOrderPosition gives the widget no space in the stack. Clicks are queued as player
 * actions carrying the buffer index last given by RefreshIndex.
 */
using DG.Tweening;
using ScriptableObjectDefinitions.Structs;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Indicators
{
    public class IndicatorsPanelObject : MonoBehaviour, ILocalizationUpdateHandler
    {
        [SerializeField] private Image          _mainIcon;
        [SerializeField] private RectTransform  _rectTransform;
        [SerializeField] private HintableElement _hint;
        [SerializeField] private TMP_Text       _count;

        private Sequence _sequenceIn;
        private Sequence _sequenceOut;
        private Vector2  _initialSize;
        private bool     _removing;
        private UIIndicatorType _indicatorType;
        private int _index;

        public void Init(UIIndicatorType indicatorType, float topOffset)
        {
            _mainIcon.sprite   =
                GameState.Settings.globalSettings.data.uiSettings.GetIndicatorSpriteType(indicatorType);
            // The prefab size is read before the shrink below, so Show and the stacking code use
            // the full size.
            _initialSize       = _rectTransform.sizeDelta;
            // Starts 20 high at x 300, the same state Hide ends in, so the first Show plays the
            // whole entrance.
            _rectTransform.sizeDelta   = new Vector2(_initialSize.x, 20f);
            _rectTransform.anchoredPosition  = new Vector2(300f, -topOffset);
            _indicatorType = indicatorType;
        }

        public void IndicatorLeftClick()
        {
            if (_removing)
            {
                return;
            }
            
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ClickUIIndicatorLeft,_index));
        }

        public void IndicatorRightClick()
        {
            if (_removing)
            {
                return;
            }

            // Right clicks on UndeadSpreader indicators do nothing: the widget is not hidden and
            // no action is queued.
            if (_indicatorType == UIIndicatorType.UndeadSpreader)
            {
                return;
            }
            
            // Hiding first sets _removing, so a second right click during the exit animation is
            // ignored.
            Hide();
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.ClickUIIndicatorRight,_index));
        }

        public void Show()
        {
            // The hint is refreshed on every call, even when the entrance is already running.
            RefreshHint();
            if (_sequenceIn.IsActive())
            {
                return;
            }
            
            if (_sequenceOut.IsActive())
            {
                // Killing the exit sequence means its OnComplete never runs, so _removing is
                // cleared here and the hint cleanup is skipped. The entrance then starts from
                // wherever the exit stopped.
                _sequenceOut.Kill(); 
                _removing = false;
            }
            
            _sequenceIn = DOTween.Sequence();
            _sequenceIn.Append(_rectTransform.DOAnchorPosX(0f, .5f));
            _sequenceIn.Append(_rectTransform.DOSizeDelta(new Vector2(_initialSize.x, _initialSize.y), .2f));
        }

        public void Hide()
        {
            if (_sequenceOut.IsActive())
            {
                return;
            }
            if (_sequenceIn.IsActive())
            {
                // An interrupted entrance leaves the widget partly in, and the exit sequence
                // continues from that point.
                _sequenceIn.Kill(); 
            }
            
            _removing = true;
            _sequenceOut = DOTween.Sequence();
            _sequenceOut.Append(_rectTransform.DOSizeDelta(new Vector2(_initialSize.x, 20f), .2f));
            _sequenceOut.Append(_rectTransform.DOAnchorPosX(300f, .5f));
            // Once the exit finishes, the hint is cleaned up and the widget counts in the stack
            // layout again.
            _sequenceOut.OnComplete(() =>
            {
                _hint.HintCleanup();
                _removing = false;
            });
        }

        public void RefreshIndex(int index)
        {
            _index = index;
        }

        public void RefreshCounter(int count)
        {
            // A count of 0 or 1 hides the number, while a count of 3 shows "3". The text is set
            // even while hidden because RefreshHint passes it to the hint strings.
            if (count <= 1 && _count.enabled)
            {
                _count.enabled = false;
            }
            else if(count > 1 && !_count.enabled)
            {
                _count.enabled = true;
            }
            _count.text = count.ToString();
        }

        public void OnLocalizationUpdate()
        {
            RefreshHint();
        }

        public float RefreshOrderPosition(float topOffset, bool animated, int index)
        {
            if (_removing)
            {
                return topOffset;
            }
            
            // The widget moves only when its y differs from the target, so a widget already in
            // place does not start a new tween on each redraw.
            if (_rectTransform.anchoredPosition.y != -topOffset)
            {
                if (animated)
                {
                    _rectTransform.DOAnchorPosY(-topOffset, .5f);

                }
                else
                {
                    _rectTransform.anchoredPosition = new Vector2(_rectTransform.anchoredPosition.x, -topOffset);
                }
            }
            // Each visible widget takes its full height plus a 20 gap. Example: at offset 0 with a
            // prefab height of 60, the next widget goes at 80.
            return topOffset + _initialSize.y + 20f;

        }

        private void RefreshHint()
        {
            UIIndicatorHintText hintData =
                GameState.Settings.globalSettings.data.uiSettings.textConfig.GetHintTextsKey(_indicatorType);
            // The current count text is the argument of both strings, so RefreshCounter must run
            // before Show for the hint to show the new count.
            _hint.data.Tittle = LocalizationStrings.GetStringAtTable(hintData.table, hintData.title, _count.text);
            _hint.data.Description =
                LocalizationStrings.GetStringAtTable(hintData.table, hintData.description, _count.text); 
        }
    }
}
