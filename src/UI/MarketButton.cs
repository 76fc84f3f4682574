/*
 * Drives the HUD button that opens the market: a click queues a MarketPanel player action, and the
 * icon, radial progress, rotating line, countdown and warning frames follow the airship state. It
 * refreshes when a game state update carries the Resources or UI flag. During flight and unloading
 * it registers with UIUpdater, so OnUiUpdate keeps the progress moving, while resting states
 * unregister it. StartInit applies the difficulty setting that can make the button
 * non-interactive.
 */
using System;
using Audio;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.InterfacesStorage;
using UI.New;
using UI.Utility;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;

namespace UI
{
    [RequireComponent(typeof(ExtendedButton))]
    public class MarketButton: MonoBehaviour, IGameStateUpdateConsumer, IUIUpdateHandler
    {
        [SerializeField] private Image _buttonIco;
        [SerializeField] private Sprite _defaultSprite;
        [SerializeField] private Sprite _flightSprite;
        [SerializeField] private Sprite _unloadSprite;
        [SerializeField] private Image _radialImage;
        [SerializeField] private GameObject _frame;
        [SerializeField] private Transform _rotateLine;
        [SerializeField] private GameObject _warningFrame;
        [SerializeField] private GameObject _animatedFrame;
        [SerializeField] private TMP_Text _time;
        [SerializeField] private GameObject _decor;
        
        public void ToggleMarket()
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
            // Queues the request instead of opening the panel directly; whatever consumes the
            // action container performs the change.
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.MarketPanel, -1));
        }
        
        public void StartInit()
        {
            // The config is checked for null first; only a present config with the flag set turns
            // clicking off.
            if (GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig != null &&
                GameState.Settings.missionDifficultyConfiguration.UISpecialsConfig.DeactivateMarketButton)
            {
                GetComponent<ExtendedButton>().interactable = false; 
            }
        }

        public void GameStateUpdateConsume()
        {
            // Either flag alone is enough to trigger a refresh.
            if(GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Resources | GameStateUpdateFlag.UI))
            {
                UpdateView();
            }
        }

        public void OnUiUpdate()
        {
            UpdateView();
        }
        private void UpdateView()
        {
            // Defaults are restored first so the sprite, flip, radial fill and countdown from an
            // earlier state do not persist.
            _frame.SetActive(GameState.UIState.marketWindowOpened);
            _animatedFrame.SetActive(GameState.CommonState.repeatDeal);
                    
            _radialImage.gameObject.SetActive(false);
            _buttonIco.transform.localScale = Vector3.one;
            _buttonIco.sprite = _defaultSprite;
            _time.transform.parent.gameObject.SetActive(false);
            
            switch (GameState.CommonState.airshipState)
            {
                case AirshipState.ReadyToDeal:
                    UIUpdater.RemoveElementFromUpdate(this);
                    _warningFrame.SetActive(false);
                    break;
                case AirshipState.ForwardFlight:
                    _radialImage.gameObject.SetActive(true);
                    // Fill shrinks over the whole trip: with 30 of 120 s elapsed it is 0.75, and
                    // the line turns to 0.75 × 360 = 270 degrees. The return leg uses the same
                    // formula, so it continues from where the outward leg ended.
                    _radialImage.fillAmount = 1 - GameState.CommonState.airshipFlightTime / GameState.AirShipFullFlightTime;
                    _rotateLine.rotation = Quaternion.Euler(0, 0, _radialImage.fillAmount * 360.0f);
                    _buttonIco.sprite = _flightSprite;
                    _time.transform.parent.gameObject.SetActive(true);
                    _time.text = MarketAirshipPanel.GetTime();
                    UIUpdater.AddElementToUpdate(this);
                    _warningFrame.SetActive(false);
                    break;
                case AirshipState.BackFlight:
                    _radialImage.gameObject.SetActive(true);
                    _radialImage.fillAmount = 1 - GameState.CommonState.airshipFlightTime / GameState.AirShipFullFlightTime;
                    _rotateLine.rotation = Quaternion.Euler(0, 0, _radialImage.fillAmount * 360.0f);
                    _buttonIco.sprite = _flightSprite;
                    // Mirrored icon for the return leg.
                    _buttonIco.transform.localScale = new Vector3(-1, 1, 1);
                    _time.transform.parent.gameObject.SetActive(true);
                    _time.text = MarketAirshipPanel.GetTime();
                    UIUpdater.AddElementToUpdate(this);
                    _warningFrame.SetActive(false);
                    break;
                case AirshipState.WaitingForRepeat:
                    _warningFrame.SetActive(true);
                    UIUpdater.RemoveElementFromUpdate(this);
                    break;
                case AirshipState.Unloading:
                case  AirshipState.WaitingForEmptyStorage:
                    _radialImage.gameObject.SetActive(true);
                    // Here the fill is the remaining unloading time over the full unloading time,
                    // so it also runs down toward zero.
                    _radialImage.fillAmount = GameState.CommonState.airshipUnloadingTime / GameState.CommonState.airshipFullUnloadingTime;
                    _rotateLine.rotation = Quaternion.Euler(0, 0, _radialImage.fillAmount * 360.0f);
                    _buttonIco.sprite = _unloadSprite;
                    _time.transform.parent.gameObject.SetActive(true);
                    _time.text = MarketAirshipPanel.GetTime();
                    UIUpdater.AddElementToUpdate(this);
                    // The warning shows only for WaitingForEmptyStorage, which shares this branch.
                    _warningFrame.SetActive(GameState.CommonState.airshipState != AirshipState.Unloading);
                    break;
                case AirshipState.NotExist:
                case AirshipState.Flee:
                case AirshipState.Fall:
                    UIUpdater.RemoveElementFromUpdate(this);
                    _warningFrame.SetActive(false);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // The decor takes the countdown's place whenever the time label's parent is inactive.
            _decor.SetActive(!_time.transform.parent.gameObject.activeSelf);
        }
    }
}
