/*
 * Mission objective row: Init sets a target count and shows the row, Trigger advances an "n/max"
 * label and ticks the toggle once the target is reached, and SetText sets the description.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class MissionTargetItem : MonoBehaviour
    {
        [SerializeField] private Toggle _toggle;
        [SerializeField] private TMP_Text _text;
        
        [SerializeField] private TMP_Text _counterText;
        [SerializeField] private GameObject _counter;

        private float _countMax = 0;
        
        private int _triggerCount = 0;
        
        public bool IsActive => gameObject.activeSelf;

        private void Start()
        {
            gameObject.SetActive(false);
            _toggle.isOn = false;
        }

        public void Init(int countMax)
        {
            _countMax = countMax;
            _triggerCount = 0;
            _toggle.isOn = false;
            _counterText.text = 0 + "/" + countMax;
            // The counter appears only for targets above one; a single-step goal shows just the
            // toggle.
            _counter.SetActive(countMax > 1);
            gameObject.SetActive(true);
        }

        public void Trigger()
        {
            // The trigger count is reset by Init, so a reused row starts again from zero.
            // Triggers past the maximum keep counting, for example "4/3".
            _triggerCount++;
            _counterText.text = _triggerCount + "/" + _countMax;

            // With a maximum of 3, the third Trigger ticks the toggle and later ones leave it
            // ticked.
            if (_triggerCount >= _countMax)
            {
                _toggle.isOn = true;
            }
        }

        public void SetText(string text)
        {
            _text.text = text;
        }
    }
}
