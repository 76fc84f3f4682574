/*
 * Loading-screen overlay driven through static methods on one live instance. Loaders report
 * progress, supply hints the player can page through, and finally hand over an action to run.
 * ShowStartText clears inProgress, which makes Update fade every child image. Once the animated
 * image is nearly transparent, the progress bar is hidden and the start text appears, and the next
 * key press runs the action once. The early execution order makes Awake set the instance before
 * default-ordered scripts run.
 */
using UI.HelpersStorage;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI
{
    [DefaultExecutionOrder(-1000)]
    public class LoadingProgressBar : MonoBehaviour
    {
        [SerializeField] private float _chickenAlphaTime;
        [SerializeField] private GameObject _progress;
        [SerializeField] private Slider _progressSlider;
        [SerializeField] private TMPro.TMP_Text _progressPercentage;
        [SerializeField] private TMPro.TMP_Text _hintText;
        [SerializeField] private TMPro.TMP_Text _startText;
        [SerializeField] private TMPro.TMP_Text _nextHintText;
        [SerializeField] private Image _chickenAnimation;

        private static string[] _shuffledHints;
        private static int _currentHintIndex;
        private static LoadingProgressBar _instance;
        private UnityAction _startAction;
        /// <summary>
        /// True from Awake until ShowStartText runs or the live instance is destroyed.
        /// </summary>
        public static bool inProgress;

        private void Awake()
        {
            if (_instance != null)
                Destroy(_instance);
            _instance = this;
            if (_progressSlider == null)
            {
                Debug.LogError("Missed 'Slider' component");
            }

            if (_progressPercentage == null)
            {
                Debug.LogError("Missed 'Text' component");
            }

            _progressSlider.value = 0;
            _progressPercentage.text = "0%";

            // Hints from an earlier screen are dropped, which also turns off scroll paging until
            // ShowHints runs.
            _shuffledHints = null;
            inProgress = true;
        }

        private void OnDestroy()
        {
            // Only the live instance clears the flag, so destroying an older instance doesn't end
            // loading.
            if (_instance == this)
                inProgress = false;
        }

        public static void ChangeProgress(float newValue)
        {
            // Progress never goes backwards: lower values are ignored, as are calls made when
            // there is no live instance.
            if (_instance is null || _instance._progressSlider is null || _instance._progressPercentage is null || newValue < _instance._progressSlider.value)
                return;
            _instance._progressSlider.value = newValue;
            // F0 rounds to a whole percent, so 0.456 shows as 46%.
            _instance._progressPercentage.text = (newValue * 100).ToString("F0") + '%';
        }

        public static void ShowHints(string[] hints)
        {
            // An empty array is ignored and leaves any previous hints in place.
            if (hints.Length == 0)
                return;

            _shuffledHints = hints;
            _currentHintIndex = 0;

            _instance._hintText.gameObject.SetActive(true);
            _instance._hintText.text = _shuffledHints[_currentHintIndex];
            _instance._nextHintText.gameObject.SetActive(true);
            ContentRebuilder.RebuildContent(_instance.GetComponent<RectTransform>());
        }

        public static void ShowHintImmediately(string hint, bool showNextHintText = false)
        {
            _instance._hintText.gameObject.SetActive(true);
            _instance._hintText.text = hint;
            if (showNextHintText)
                _instance._nextHintText.gameObject.SetActive(true);
            ContentRebuilder.RebuildContent(_instance.GetComponent<RectTransform>());
        }

        public void ShowNextHint()
        {
            _currentHintIndex++;
            // Wraps from the last hint to the first. ShowPreviousHint wraps the other way.
            if (_currentHintIndex >= _shuffledHints.Length)
                _currentHintIndex = 0;
            _hintText.text = _shuffledHints[_currentHintIndex];
        }

        public void ShowPreviousHint()
        {
            _currentHintIndex--;
            if (_currentHintIndex < 0)
                _currentHintIndex = _shuffledHints.Length - 1;
            _hintText.text = _shuffledHints[_currentHintIndex];
        }

        public static void ShowStartText(UnityAction startButtonAction)
        {
            _instance._startAction = startButtonAction;
            inProgress = false;
        }

        private void Update()
        {
            if (inProgress == false)
            {
                var images = GetComponentsInChildren<Image>();
                foreach (var image in images)
                {
                    Color color = image.color;
                    // Alpha drops by 1/_chickenAlphaTime per unscaled second, so a fully opaque
                    // image fades out in _chickenAlphaTime seconds even when time scale is zero.
                    color.a -= Time.unscaledDeltaTime * 1f / _chickenAlphaTime;
                    image.color = color;
                }

                if (_chickenAnimation.color.a <= 0.1)
                {
                    _instance._progress.gameObject.SetActive(false);
                    _instance._startText.gameObject.SetActive(true);
                }
            }
            
            if (_shuffledHints != null)
            {
                // Scrolling up pages forward and scrolling down pages back, and that frame does
                // nothing else.
                if (Input.mouseScrollDelta.y > 0)
                {
                    ShowNextHint();
                    return;
                }
                if (Input.mouseScrollDelta.y < 0)
                {
                    ShowPreviousHint();
                    return;
                }
            }
            
            // Runs the start action once when any key or mouse button is held, unless Escape is
            // held. The action is then cleared so it can't repeat.
            if (_startAction == null || Input.GetKey(KeyCode.Escape) || Input.anyKey == false)
                return;

            _startAction.Invoke();
            _startAction = null;
        }
    }
}
