/*
 * Shows a mission's custom pickable resource as an icon with a value/max counter and a hint, and
 * hides itself when the mission has none. StartInit reads the shared game state once to set the
 * icon and hint text, and SetValue is called from outside. State updates are ignored.
 */
using Systems.GameStateSystems;
using UnityEngine;
using UnityEngine.UI;

namespace UI.New
{
    public class CustomResourcePanel : MonoBehaviour, IGameStateUpdateConsumer
    {
        [SerializeField] private TMPro.TMP_Text _value;
        [SerializeField] private Image _image;
        [SerializeField] private HintableElement _hintable;

        /// <summary>
        /// Formats the counter as value over max, so 3 and 10 display as "3/10"; no clamping is
        /// done.
        /// </summary>
        public void SetValue(int value, int maxValue)
        {
            _value.text = $"{value}/{maxValue}";
        } 
        
        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void StartInit()
        {
            if (!GameState.CommonState.hasMissionCustomPickable)
            {
                Hide();
                return;
            }

            // If the mission has a custom pickable but no pickable data is set, the panel is
            // neither shown nor hidden and keeps its current active state.
            if (GameState.CurrentPickableData != null)
            {
                _image.sprite = GameState.CurrentPickableData.resourceIco;
                _hintable.data.Description = GameState.CurrentPickableData.resourceDescription;
                _hintable.data.Tittle = GameState.CurrentPickableData.resourceName;
                Show();
            }
        }

        public void GameStateUpdateConsume()
        {
        }
    }
}
