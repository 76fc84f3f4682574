/*
 * Displays one attack in a sandbox attack list as a draggable entry, showing a point count and a
 * unit count. It reports clicks and removals by the entry's sibling index. Init fills the texts
 * from either advanced wave data or quick data, and rewires the remove button and left click, so a
 * repeat call replaces the earlier handlers. The index is read from the transform when the click
 * happens, so it reflects the entry's position at that moment. Select and Unselect only toggle the
 * frame, and Selected reads the same frame.
 */
using ScriptableObjectDefinitions.ConfigOverrides;
using TMPro;
using UI.HelpersStorage;
using UI.Utility;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxAttackItem : DragItem
    {
        [SerializeField] private TMP_Text _pointCountText;
        [SerializeField] private GameObject _advancedAttackIcon;
        [SerializeField] private TMP_Text _countText;
        [SerializeField] private Button _removeButton;
        [SerializeField] private GameObject _selectFrame;

        [SerializeField] private Color _redTextColor;
        [SerializeField] private Color _normalTextColor;

        private UnityAction _selectAction;
        private UnityAction<int> _removeAttackAction;
        private UnityAction<int> _clickAction;
        public bool Selected { get { return _selectFrame.activeSelf; } }
        public AttackData Data { get; private set; }
        /// <summary>
        /// This is the live position among sibling entries, not a stored value.
        /// </summary>
        public int Index { get { return transform.GetSiblingIndex(); } }

        public void Init(AttackData data, UnityAction<int> removeAtIndexAction, UnityAction<int> clickAction)
        {
            Data = data;
            _clickAction = clickAction;

            if (data.IsAdvanced)
            {
                _advancedAttackIcon.SetActive(true);

                // For advanced attacks the point count is the number of wave components.
                _pointCountText.text = data.wave.waveComponents.Length.ToString();

                // This sums unit counts over all components. For example, components holding
                // counts [3, 2] and [5] give 10.
                int totalUnitCount = 0;
                for (int i = 0; i < data.wave.waveComponents.Length; i++)
                {
                    for (int j = 0; j < data.wave.waveComponents[i].unitsInWave.Length; j++)
                    {
                        totalUnitCount += data.wave.waveComponents[i].unitsInWave[j].count;
                    }
                }
                _countText.text = totalUnitCount.ToString();
            }
            else
            {
                _advancedAttackIcon.SetActive(false);
                // quickData is read only for attacks that are not advanced.
                _pointCountText.text = data.quickData.Value.attackSides.ToString();
                _countText.text = data.quickData.Value.enemyCount.ToString();
            }

            _removeButton.onClick.RemoveAllListeners();
            _removeButton.onClick.AddListener(
                () =>
                {
                    Audio.AudioManager.PlayUISound(Audio.UIAudioEvent.CloseClick);
                    removeAtIndexAction?.Invoke(transform.GetSiblingIndex());
                });

            onLeftClick.RemoveAllListeners();
            onLeftClick.AddListener(() => Click());

            // A count shown as "0" turns red; any other value uses the normal color.
            _pointCountText.color = _pointCountText.text == "0" ? _redTextColor : _normalTextColor;
            _countText.color = _countText.text == "0" ? _redTextColor : _normalTextColor;
        }

        private void Click()
        {
            _clickAction.Invoke(transform.GetSiblingIndex());
        }

        public void Select()
        {
            _selectFrame.SetActive(true);
        }

        public void Unselect()
        {
            _selectFrame.SetActive(false);
        }
    }
}
