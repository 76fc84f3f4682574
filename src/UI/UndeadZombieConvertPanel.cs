/*
 * Draggable panel that shows how many zombies are waiting to be converted and the bones they
 * yield. It is opened and closed through its canvas's enabled flag, so the game object stays
 * active while the panel is hidden. It refreshes at StartInit and whenever a game state update
 * carries the Units flag. Toggle and CancelConvert queue player actions instead of acting
 * directly.
 */
using Audio;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;

namespace UI
{
    public class UndeadZombieConvertPanel : DragablePanel, IGameStateUpdateConsumer
    {
        [SerializeField] private TMP_Text _zombieCountText;
        [SerializeField] private TMP_Text _bonesText;
        
        public bool Opened => _canvas.enabled;

        public void Show()
        {
            _canvas.enabled = true;
        }

        public void Hide()
        {
            _canvas.enabled = false;
        }

        public void StartInit()
        {
            UpdateView();
        }

        public void GameStateUpdateConsume()
        {
            if (!GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Units))
                return;
            
            UpdateView();
        }

        public void Toggle()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // Queues the same MarketPanel action that the market button queues.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MarketPanel, -1));
        }

        public void CancelConvert(int count)
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.CancelUndeadConversion, count));
        }
        
        private void UpdateView()
        {
            _zombieCountText.text = GameState.CommonState.zombieToConvertCount.ToString();
            // Bones are count times rate: 4 zombies at 3 bones each shows 12.
            _bonesText.text = (GameState.CommonState.bonesPerZombieRate * GameState.CommonState.zombieToConvertCount).ToString();
        }
    }
}
