/*
 * Drives one row of a mission checklist: a localized text line, an optional counter, a check mark
 * and strike-through lines drawn over the text. InitialSet fills the row and shows it. SetValues
 * later flips the row between done and undone, and the pop animation or the reset runs only when
 * the check mark's visibility actually changes. ShowCounterBack and HideCounterBack tween between
 * a highlighted and a dimmed palette and record which one is in use in _activeView, which the done
 * and undone setters read to pick their instant colors. Cross lines are enabled for as many text
 * lines as fit the text rect's height.
 */
using DG.Tweening;
using DG.Tweening.Core;
using TMPro;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;

namespace UI.MissionInfo
{
    public class MissionInfoItem : MonoBehaviour, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Height of one text line in rect units. AlignTextLines divides the text rect height by
        /// it, so a height of 75 gives (int)2.5 = 2 lines.
        /// </summary>
        private const float OneLineHeight = 30f;
        
        /// <summary>
        /// Total duration of the check mark pop: the first 30% scales it up and the remaining 70%
        /// scales it back. The 70% share also times the cross line scaling.
        /// </summary>
        [SerializeField] private float animationTime;
        
        [SerializeField] private Color doneTextColor;
        [SerializeField] private Color undoneTextColor;
        [SerializeField] private Color hideTextColor;
        [SerializeField] private Color hideDoneTextColor;

        [SerializeField] private Sprite doneCheckBackSprite;
        [SerializeField] private Sprite undoneCheckBackSprite;
        
        [SerializeField] private Image checkBack;
        [SerializeField] private Image counterBack;
        [SerializeField] private RectTransform checkOnMark;
        [SerializeField] private TMP_Text text;
        [SerializeField] private TMP_Text counterText;
        [SerializeField] private RectTransform[] crossLines;

        private string _textKey;
        private string _localeTableKey;
        private bool _isDone;
        /// <summary>
        /// Set true by ShowCounterBack and false by HideCounterBack. It selects the highlighted or
        /// dimmed colors when the done state changes without a tween.
        /// </summary>
        private bool _activeView;

        public bool IsActive => gameObject.activeSelf;
        
        private void Awake()
        {
            // The row stays hidden until InitialSet fills it and activates it.
            Hide();
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void InitialSet(string localeTableKey, string textKey, bool doneValue, string counterTextValue = null)
        {
            _localeTableKey = localeTableKey;
            _textKey = textKey;

            var showCounter = !string.IsNullOrEmpty(counterTextValue);
            
            // The counter's parent object is shown only when non-empty counter text is passed.
            counterText.transform.parent.gameObject.SetActive(showCounter);

            // Resetting to undone first leaves the check mark inactive, so a done value in the
            // next call always runs AnimateDone, even when the row is reused.
            SetUndone();
            SetValues(doneValue, counterTextValue);
            
            if(showCounter) counterText.text = counterTextValue;
            
            UpdateText();
            
            gameObject.SetActive(true);
        }

        public void SetValues(bool doneValue, string counterTextValue = null)
        {
            // Null or empty counter text keeps the previous counter value.
            if(!string.IsNullOrEmpty(counterTextValue)) counterText.text = counterTextValue;

            // Transitions are detected from the check mark's active flag rather than _isDone, so
            // repeated calls with the same value do nothing.
            if (doneValue && !checkOnMark.gameObject.activeSelf)
            {
                AnimateDone();
            }
            
            if (!doneValue && checkOnMark.gameObject.activeSelf)
            {
                SetUndone();
            }
        }

        public void ShowCounterBack(float time)
        {
            _activeView = true;
            
            text.DOColor(_isDone ? doneTextColor : undoneTextColor, time);
            counterBack.DOFade(1f, time);

            // Cross lines tween to the done color whatever _isDone is. AlignTextLines decides
            // whether they are visible, and lines without an Image component are skipped.
            foreach (var crossLine in crossLines)
            {
                var crossImg = crossLine.gameObject.GetComponent<Image>();
                
                if (crossImg == null) continue;
                
                crossImg.DOColor(doneTextColor, time);
            }
        }

        public void HideCounterBack(float time)
        {
            _activeView = false;
            
            // Dimmed palette: hideDoneTextColor for done rows, hideTextColor otherwise.
            text.DOColor(_isDone ? hideDoneTextColor : hideTextColor, time);
            counterBack.DOFade(0f, time);
            
            foreach (var crossLine in crossLines)
            {
                var crossImg = crossLine.gameObject.GetComponent<Image>();
                
                if (crossImg == null) continue;
                
                crossImg.DOColor(hideTextColor, time);
            }
        }

        private void AnimateDone()
        {
            checkBack.sprite = doneCheckBackSprite;
            // Colors are set instantly here; only the check mark is animated.
            text.color = _activeView ? doneTextColor : hideDoneTextColor;

            foreach (var crossLine in crossLines)
            {
                var crossImg = crossLine.gameObject.GetComponent<Image>();
                
                if (crossImg == null) continue;

                crossImg.color = _activeView ? doneTextColor : hideTextColor;
            }

            checkOnMark.gameObject.SetActive(true);
            
            // With animationTime 1, the mark grows from the zero scale SetUndone leaves to 2 in
            // 0.3 s, then settles to 1 in 0.7 s.
            var sequence = DOTween.Sequence();

            sequence.Append(checkOnMark.transform.DOScale(Vector3.one * 2, animationTime * 0.3f));
            sequence.Append(checkOnMark.transform.DOScale(Vector3.one, animationTime * 0.7f));

            // _isDone must be set before AlignTextLines, which shows cross lines only for done
            // rows.
            _isDone = true;
            
            AlignTextLines();
        }
        
        private void SetUndone()
        {
            checkBack.sprite = undoneCheckBackSprite;
            text.color = _activeView ? undoneTextColor : hideTextColor;

            foreach (var crossLine in crossLines)
            {
                var crossImg = crossLine.gameObject.GetComponent<Image>();
                
                if (crossImg == null) continue;

                crossImg.color =  _activeView ? hideTextColor : doneTextColor;
            }

            _isDone = false;
            
            AlignTextLines();

            // The mark is hidden and scaled to zero so the next AnimateDone pops it from nothing.
            checkOnMark.gameObject.SetActive(false);
            checkOnMark.transform.localScale = Vector3.zero;
        }

        private void UpdateText()
        {
            // Without a key the current text is left as is.
            if (string.IsNullOrEmpty(_textKey)) return;
            
            text.text = LocalizationStrings.GetStringAtTable(_localeTableKey, _textKey);
            
            // Realignment is deferred two frames through UIUpdater, so the line count is read from
            // the text rect after the new string is in place rather than before.
            UIUpdater.CreateDelayedTaskForFrames(AlignTextLines, 2);
        }
        
        private void AlignTextLines()
        {
            // Truncating division: a rect 59 high counts as one line, 60 as two.
            var numberOfLines = (int)(text.rectTransform.sizeDelta.y /OneLineHeight);
            
            for (var i = 0; i < crossLines.Length; i++)
            {
                // Lines within the count are active only when done, and they scale to full width
                // when done or to zero x-scale when undone. Lines beyond the count are always
                // hidden.
                if (i < numberOfLines)
                {
                    crossLines[i].gameObject.SetActive(_isDone);
                    crossLines[i].DOScale(_isDone ? Vector3.one : new Vector3(0,1,1), animationTime * 0.7f);
                }
                else
                {
                    crossLines[i].gameObject.SetActive(false);
                }
            }
        }

        public void OnLocalizationUpdate()
        {
            // Re-reads the localized string for the stored table and key, then realigns the cross
            // lines.
            UpdateText();
        }
    }
}
