/*
 * A main-menu button for a mission block or a single mission, with a title and a row of medal
 * labels. Init sets the title and shows one label per entry of the done-state array, picking each
 * medal sprite by the state's numeric value. It also rewires the click callback and keeps the
 * states. SetPressed and SetUnpressed switch the button's selection look and font colour, and
 * recolour only the labels whose state is Undone.
 */
using System.Diagnostics.CodeAnalysis;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI.MainMenuScripts
{
    public class SpecialMissionButton : MonoBehaviour
    {
        /// <summary>
        /// The order matters: each value is the index of its sprite in _doneMedalSprites and one
        /// more than a completed difficulty index, so Easy is 1 for difficulty 0.
        /// </summary>
        public enum DoneState
        {
            Undone,
            Easy,
            Middle,
            Hard
        }
        
        [SerializeField] private TMP_Text _missionBlockNameText;
        [SerializeField] private Image[] _doneLabels;
        [SerializeField] private Button _button;
        [SerializeField] private Image _buttonImage;
    
        [SerializeField] private Sprite[] _doneMedalSprites;

        [SerializeField] private Color32 _selectedFontColor;
        [SerializeField] private Color32 _unselectedFontColor;
        
        private DoneState[] _states;

        public void SetPressed()
        {
            _button.OnSelect(null);
            _missionBlockNameText.color = _selectedFontColor;

            for (int i = 0; i < _doneLabels.Length; i++)
            {
                var label = _doneLabels[i];
                if(i < _states.Length)
                    if (_states[i] == DoneState.Undone)
                    {
                        label.color = Color.white;
                    }
            }
        }

        public void SetUnpressed()
        {
            _button.OnDeselect(null);
            _missionBlockNameText.color = _unselectedFontColor;
            
            for (int i = 0; i < _doneLabels.Length; i++)
            {
                var label = _doneLabels[i];
                if(i < _states.Length)
                if (_states[i] == DoneState.Undone)
                {
                    label.color = _button.colors.disabledColor;
                }
            }
        }

        public void Init(string blockName, UnityAction callback, DoneState[] doneStates)
        {
            _missionBlockNameText.text = blockName;

            for (int i = 0; i < _doneLabels.Length; i++)
            {
                Image label = _doneLabels[i];
                // Labels beyond the array are hidden; with three labels and two states, label 2 is
                // hidden.
                label.gameObject.SetActive(i < doneStates.Length);
               
                if(i < doneStates.Length) 
                    label.sprite = _doneMedalSprites[(int)doneStates[i]];
            }

            // Old listeners are removed first so a reused button does not also fire its previous
            // callback.
            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(callback);

            _states = doneStates;
        }
    }
}
