/*
 * Shows a two-option poll on a draggable panel. Show opens the vote bar and slides out a timer
 * strip, UpdateVotes moves the countdown and the two vote bars, ShowWinner swaps the bar for a
 * winner card, and Hide closes everything. Show, ShowWinner and Hide each kill the running DOTween
 * sequence before building their own, so a later call cuts an earlier animation short. The
 * localization keys and format arguments of the latest labels are cached so OnLocalizationUpdate
 * can redo the texts in a new language; Hide clears them.
 */
using DG.Tweening;
using TMPro;
using Unity.Mathematics;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Twitch
{
    public class TwitchPollPanel : DragablePanel, ILocalizationUpdateHandler
    {
        [SerializeField] private CanvasGroup _timeCanvasGroup;
        [SerializeField] private CanvasGroup _voteCanvasGroup;
        [SerializeField] private CanvasGroup _voteContentCanvasGroup;
        [SerializeField] private CanvasGroup _winCanvasGroup;
        
        [SerializeField] private RectTransform _timeCanvasTransform;
        [SerializeField] private RectTransform _voteCanvasTransform;
        
        [SerializeField] private Slider _voteOneSlider;
        [SerializeField] private Slider _voteTwoSlider;
        [SerializeField] private Slider _progressSlider;
        
        [SerializeField] private TMP_Text _voteOneLabel;
        [SerializeField] private TMP_Text _voteTwoLabel;
        
        [SerializeField] private Image _voteOneIcon;
        [SerializeField] private Image _voteTwoIcon;
        
        [SerializeField] private Image _voteWinnerIcon;
        [SerializeField] private TMP_Text _voteWinnerLabel;
        [SerializeField] private TMP_Text _voteWinnerDescription;

        private Sequence _sequence;
        
        /// <summary>
        /// Holds keys, not display text; null means there is nothing to refresh.
        /// </summary>
        private string _latestWinnerName;
        private string _latestWinnerDescription;
        private object[] _latestWinnerArgs;
        private string _latestTypeOne;
        private string _latestTypeTwo;

        /// <summary>
        /// Full size of the vote bar; the bar is collapsed by setting width 0 and keeping this
        /// height.
        /// </summary>
        private static readonly Vector2 _voteSize = new Vector2(1600, 144);
        /// <summary>
        /// Y that the timer strip slides down to from its rest position at 0.
        /// </summary>
        private static readonly float _timeOffset = -112;

        /// <summary>
        /// Reuses the cached keys with the same args rule as ShowWinner. It then passes the panel
        /// to ContentRebuilder.RebuildContent, because new strings can change sizes.
        /// </summary>
        public void OnLocalizationUpdate()
        {
            if (_latestWinnerName != null)
            {
                _voteWinnerLabel.text = LocalizationStrings.GetUIString(_latestWinnerName);
                _voteWinnerDescription.text = _latestWinnerArgs == null
                    ? LocalizationStrings.GetUIString(_latestWinnerDescription)
                    : LocalizationStrings.GetUIString(_latestWinnerDescription, _latestWinnerArgs);
            }

            if (_latestTypeOne != null)
            {
                _voteOneLabel.text = LocalizationStrings.GetUIString(_latestTypeOne);
            }
            
            if (_latestTypeTwo != null)
            {
                _voteTwoLabel.text = LocalizationStrings.GetUIString(_latestTypeTwo);
            }
            
            ContentRebuilder.RebuildContent(transform as RectTransform);
        }

        /// <summary>
        /// Resets every group to hidden and the bar to zero width, then animates over one second.
        /// In the first half the bar fades in and widens; in the second half the vote content fades
        /// in while the timer strip appears at once and slides to _timeOffset.
        /// </summary>
        public void Show(float duration, string typeOneName,string typeTwoName,Sprite typeOneIcon, Sprite typeTwoIcon)
        {
            _latestTypeOne = typeOneName;
            _latestTypeTwo = typeTwoName;
            
            _voteCanvasTransform.sizeDelta = new Vector2(0, _voteSize.y);
            
            var finalAnchorPos = _timeCanvasTransform.anchoredPosition;
            finalAnchorPos.y = 0;
            _timeCanvasTransform.anchoredPosition = finalAnchorPos;
                
            _timeCanvasGroup.alpha = 0;
            _voteCanvasGroup.alpha = 0;
            _voteContentCanvasGroup.alpha = 0;
            _winCanvasGroup.alpha = 0;
            
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
        
            _sequence.Insert(0, _voteCanvasGroup.DOFade(1, 0.5f));
            _sequence.Insert(0, _voteCanvasTransform.DOSizeDelta(_voteSize, 0.5f));
            _sequence.Insert(0.5f, _voteContentCanvasGroup.DOFade(1, 0.5f));
            _sequence.Insert(0.5f, _timeCanvasGroup.DOFade(1, 0));
            _sequence.Insert(0.5f, _timeCanvasTransform.DOAnchorPosY(_timeOffset, 0.5f));

            // The progress bar starts full and counts down as UpdateVotes passes timeLeft.
            _progressSlider.maxValue = duration;
            _progressSlider.value = duration;
            
            // Max 1 and value 0 leave both vote bars empty until the first UpdateVotes.
            _voteOneSlider.maxValue = 1;
            _voteOneSlider.value = 0;
            _voteTwoSlider.maxValue = 1;
            _voteTwoSlider.value = 0;
            
            _voteOneLabel.text = LocalizationStrings.GetUIString(typeOneName);
            _voteTwoLabel.text = LocalizationStrings.GetUIString(typeTwoName);
            
            _voteOneIcon.sprite = typeOneIcon;
            _voteTwoIcon.sprite = typeTwoIcon;
            
            _canvas.enabled = true;
        }

        /// <summary>
        /// Both bars use the total vote count as their max, so each shows its share. Example: 3 and
        /// 1 votes give max 4 and fills of 3/4 and 1/4; 0 and 0 give max 1 through math.max, which
        /// keeps both bars empty instead of leaving a zero range.
        /// </summary>
        public void UpdateVotes(float timeLeft, int voteOne, int voteTwo)
        {
            _progressSlider.value = timeLeft;

            var fullSize = math.max(1, voteOne + voteTwo);
            _voteOneSlider.maxValue = fullSize;
            _voteTwoSlider.maxValue = _voteOneSlider.maxValue;
            
            _voteOneSlider.value = voteOne;
            _voteTwoSlider.value = voteTwo;
        }

        /// <summary>
        /// Runs Show in reverse. In the first half second the timer slides back to 0 and the
        /// content fades; in the second the bar narrows and fades; from 1 to 1.5 seconds the winner
        /// card fades in. The texts are set at once, before the card appears.
        /// </summary>
        public void ShowWinner(string winnerName, string winnerDescription, Sprite winnerIcon, params object[] winnerArgs)
        {
            _latestWinnerName = winnerName;
            _latestWinnerDescription = winnerDescription;
            _latestWinnerArgs = winnerArgs;
            
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            _sequence.Insert(0, _timeCanvasTransform.DOAnchorPosY(0, 0.5f));
            _sequence.Insert(0.5f, _timeCanvasGroup.DOFade(0, 0));

            _sequence.Insert(0, _voteContentCanvasGroup.DOFade(0, 0.5f));
            _sequence.Insert(0.5f, _voteCanvasTransform.DOSizeDelta(new(0, _voteSize.y), 0.5f));
            _sequence.Insert(0.5f, _voteCanvasGroup.DOFade(0, 0.5f));
            
            _sequence.Insert(1f, _winCanvasGroup.DOFade(1, 0.5f));
            
            _voteWinnerLabel.text = LocalizationStrings.GetUIString(winnerName);
            // With no extra arguments C# passes an empty array, not null, so the plain lookup is
            // taken only when a caller passes null explicitly.
            _voteWinnerDescription.text = winnerArgs == null
                ? LocalizationStrings.GetUIString(winnerDescription)
                : LocalizationStrings.GetUIString(winnerDescription, winnerArgs);
            
            _voteWinnerIcon.sprite = winnerIcon;
        }

        /// <summary>
        /// Uses the same closing timing as ShowWinner, with the winner card also fading out from
        /// 0.5 to 1 second. On completion the canvas is disabled and the layout is put back in the
        /// state Show starts from. The cached keys are cleared too, so later localization updates
        /// leave the texts alone.
        /// </summary>
        public void Hide()
        {
            _sequence?.Kill();
            _sequence = DOTween.Sequence();
            _sequence.Insert(0, _timeCanvasTransform.DOAnchorPosY(0, 0.5f));
            _sequence.Insert(0.5f, _timeCanvasGroup.DOFade(0, 0));

            _sequence.Insert(0, _voteContentCanvasGroup.DOFade(0, 0.5f));
            _sequence.Insert(0.5f, _voteCanvasTransform.DOSizeDelta(new(0, _voteSize.y), 0.5f));
            _sequence.Insert(0.5f, _voteCanvasGroup.DOFade(0, 0.5f));
            
            _sequence.Insert(0.5f, _winCanvasGroup.DOFade(0, 0.5f));
            
            _sequence.OnComplete(() =>
            {
                _canvas.enabled = false;
                
                _voteCanvasTransform.sizeDelta = new Vector2(0, _voteSize.y);
                var finalAnchorPos = _timeCanvasTransform.anchoredPosition;
                finalAnchorPos.y = 0;
                _timeCanvasTransform.anchoredPosition = finalAnchorPos;
                
                _timeCanvasGroup.alpha = 0;
                _voteCanvasGroup.alpha = 0;
                _voteContentCanvasGroup.alpha = 0;
                _winCanvasGroup.alpha = 0;
                
                _latestWinnerName = null;
                _latestWinnerDescription = null;
                _latestWinnerArgs = null;
                _latestTypeOne = null;
                _latestTypeTwo = null;
            });
        }
    }
}
