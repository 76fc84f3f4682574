/*
 * Shows the market airship's trip: a status line with animated dots, a countdown, a progress
 * slider and an airship icon that slides and mirrors with a fading trail, all read from
 * GameState.CommonState. Show or an outside caller runs UpdateAirshipView, which resets the view
 * to defaults and then sets it per airshipState. Active states register the panel with UIUpdater,
 * so OnUiUpdate repeats the refresh every UI tick. Resting states call Hide, which deactivates and
 * unregisters it. Disable sets a flag that blocks refreshes until Show clears it.
 */
using Systems.GameStateSystems;
using TMPro;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;
using static Unity.Mathematics.math;

namespace UI
{
    public class MarketAirshipPanel: MonoBehaviour, IUIUpdateHandler
    {
        [SerializeField] private TMP_Text _flightAirshipText;
        [SerializeField] private TMP_Text _flightAirshipTimeText;
        [SerializeField] private Slider _airshipReturnSlider;
        [SerializeField] private RectTransform _airship;
        [SerializeField] private Image _resourceInAirshipIcon;
        [SerializeField] private GameObject _unloadingArrow;
        [SerializeField] private float _endAirshipXOffset;
        [SerializeField] private Image _trail;
        [SerializeField] private bool _onlyTime;
        [SerializeField] private float _trailShowTime;
        [SerializeField] private float _trailShowDelay;
        [SerializeField] private float _returnAirshipXOffset = 6;
        /// <summary>
        /// Seconds per dot step; the fractional part of elapsed time divided by this spans 0 to
        /// about 6.67.
        /// </summary>
        private const float DotsRate = 0.15f;

        private Vector2 _startPosition;
        private bool _disabled;

        private void Awake()
        {
            // Resting position captured once; every refresh starts from it and adds a
            // state-dependent x offset.
            _startPosition = _airship.anchoredPosition;
        }

        public void Disable()
        {
            // Unlike a plain Hide, the flag also stops UpdateAirshipView from reactivating the
            // panel until Show clears it.
            _disabled = true;
            Hide();
        }
        
        public void Hide()
        {
            gameObject.SetActive(false);
            UIUpdater.RemoveElementFromUpdate(this);
        }
        public void Show()
        {
            _disabled = false;

            UpdateAirshipView();
        }

        public static string GetTime()
        {
            // In either flight, the countdown is the remaining time of the full trip
            // (AirShipFullFlightTime minus elapsed flight time); in other states it is
            // airshipUnloadingTime. MarketButton uses it too.
            var currState = GameState.CommonState.airshipState;
            var state = (currState == AirshipState.ForwardFlight || currState == AirshipState.BackFlight) ? 
                GameState.AirShipFullFlightTime - GameState.CommonState.airshipFlightTime : 
                GameState.CommonState.airshipUnloadingTime;
            // Negative values clamp to zero. Only minutes and seconds are printed, so 125.7 s
            // gives "02:05" and 3700 s gives "01:40".
            var timeSpan = System.TimeSpan.FromSeconds(clamp(state, 0.0f, int.MaxValue));
	
            return string.Format("{0:D2}:{1:D2}", timeSpan.Minutes, timeSpan.Seconds);
        }
            
        public void UpdateAirshipView()
        {
            if (_disabled)
                return;
            
            // Needed because Hide deactivated the object; the resting states below call Hide
            // again.
            gameObject.SetActive(true);
            
            string dots = ".";
            var mod = (GameState.CommonState.elapsedTime - trunc(GameState.CommonState.elapsedTime)) / DotsRate;

            // Each second cycles ".", "..", "...": fraction 0.2 gives mod 1.33 (one dot), 0.4
            // gives 2.67 (two), 0.6 gives 4 (three).
            dots = mod > 3 ? "..." : (mod > 2 ? ".." : dots);

            string time = GetTime();

            // Defaults are restored every refresh so a flip, offset, trail, hidden arrow or hidden
            // countdown from another state does not carry over.
            _airship.localScale = Vector3.one;
            _airship.anchoredPosition = _startPosition;
            
            _trail.color = Color.clear;
            
            _resourceInAirshipIcon.gameObject.SetActive(false);
            _flightAirshipTimeText.gameObject.SetActive(true);
            _unloadingArrow.SetActive(true);
            
            float factor = 1.0f;
            
            switch (GameState.CommonState.airshipState)
            {
                case AirshipState.ForwardFlight:
                {
                    UIUpdater.AddElementToUpdate(this);
                    
                    _airshipReturnSlider.gameObject.SetActive(true);
                    _airshipReturnSlider.maxValue = GameState.AirShipFullFlightTime;
                    
                    _flightAirshipTimeText.text = (_onlyTime ? "" : LocalizationStrings.GetUIString("market_airship_time_left")) + " " + time;
                    _flightAirshipText.text = LocalizationStrings.GetUIString("market_zep_leaves") + dots;
                    _airshipReturnSlider.value = GameState.CommonState.airshipFlightTime;
                    // The x offset grows with progress: if MarketSettings.airShipFlightTime is 60
                    // and 30 s have passed, the icon sits at half of _endAirshipXOffset.
                    _airship.anchoredPosition = _startPosition + new Vector2(_endAirshipXOffset * GameState.CommonState.airshipFlightTime / GameState.MarketSettings.airShipFlightTime, 0);

                    _resourceInAirshipIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToSell, true);
                    
                    _unloadingArrow.SetActive(false);
                    
                    // Trail alpha: in the first half it rises as (time − delay) / showTime, later
                    // it falls as (airShipFlightTime − time) / showTime. With delay 1 and showTime
                    // 2, time 2 gives 0.5.
                    factor = (GameState.CommonState.airshipFlightTime < 
                              GameState.MarketSettings.airShipFlightTime * 0.5f ? GameState.CommonState.airshipFlightTime - _trailShowDelay : 
                                  GameState.MarketSettings.airShipFlightTime - GameState.CommonState.airshipFlightTime) / _trailShowTime;

                    
                    _trail.color = new Color(1,1,1,factor);
                    _resourceInAirshipIcon.gameObject.SetActive(true);
                    break;
                }
                case AirshipState.BackFlight:
                {
                    UIUpdater.AddElementToUpdate(this);

                    _airshipReturnSlider.gameObject.SetActive(true);
                    _airshipReturnSlider.value = GameState.CommonState.airshipFlightTime;
                    _airshipReturnSlider.maxValue = GameState.AirShipFullFlightTime;
                    
                    _flightAirshipTimeText.text = (_onlyTime ? "" : LocalizationStrings.GetUIString("market_airship_time_left")) + " " + time;
                    _flightAirshipText.text = LocalizationStrings.GetUIString("market_zep_returns") + dots;
                    
                    // Mirrored so the icon faces the way back.
                    _airship.localScale = new Vector3(-1, 1, 1);
                    // The factor 2·(full − t)/full is clamped to 0..1: with full 120 and t 90 it
                    // is 0.5, and at t = full the icon reaches −_returnAirshipXOffset, the spot
                    // the unloading states use.
                    _airship.anchoredPosition = _startPosition + new Vector2(-_returnAirshipXOffset + 
                                                                             _endAirshipXOffset * clamp((GameState.AirShipFullFlightTime - GameState.CommonState.airshipFlightTime) * 2 / GameState.AirShipFullFlightTime, 0, 1), 
                                                                             0);
                    _resourceInAirshipIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);
                    
                    _unloadingArrow.SetActive(false);
                    
                    // Mirrors the forward ramp: alpha rises with time past airShipFlightTime plus
                    // the delay, and above 1.5 times airShipFlightTime it falls as t nears the
                    // full trip time.
                    factor = (GameState.CommonState.airshipFlightTime > 
                              GameState.MarketSettings.airShipFlightTime * 1.5f ? GameState.AirShipFullFlightTime - GameState.CommonState.airshipFlightTime : 
                                  GameState.CommonState.airshipFlightTime - _trailShowDelay - GameState.MarketSettings.airShipFlightTime) / _trailShowTime;

                    _trail.color = new Color(1,1,1,factor);
                    _trail.color = new Color(1,1,1,factor);
                    _resourceInAirshipIcon.gameObject.SetActive(true);
                    break;
                }
                case AirshipState.Unloading:
                {
                    UIUpdater.AddElementToUpdate(this);

                    _airshipReturnSlider.gameObject.SetActive(true);
                    _airshipReturnSlider.maxValue = GameState.CommonState.airshipFullUnloadingTime;
                    // The slider fills as unloading proceeds: full 20 with 5 remaining gives 15 of
                    // 20.
                    _airshipReturnSlider.value = GameState.CommonState.airshipFullUnloadingTime - GameState.CommonState.airshipUnloadingTime;

                    _airship.localScale = new Vector3(-1, 1, 1);

                    _flightAirshipText.text = LocalizationStrings.GetUIString("market_zep_unloads") + dots;
                    _flightAirshipTimeText.text = (_onlyTime ? "" : LocalizationStrings.GetUIString("market_unload_time_left")) + " " + time;

                    _resourceInAirshipIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);
                    _resourceInAirshipIcon.gameObject.SetActive(true);
                    _airship.anchoredPosition = _startPosition + Vector2.left * _returnAirshipXOffset;
                    break;
                }
                case AirshipState.WaitingForEmptyStorage:
                {
                    
                    UIUpdater.AddElementToUpdate(this);

                    _airshipReturnSlider.gameObject.SetActive(true);
                    _airshipReturnSlider.maxValue = GameState.CommonState.airshipFullUnloadingTime;
                    _airshipReturnSlider.value = GameState.CommonState.airshipFullUnloadingTime - GameState.CommonState.airshipUnloadingTime;
                    
                    // Falls back to empty text when the lookup returns null.
                    _flightAirshipText.text = LocalizationStrings.GetUIString("market_zep_unloads_full_storage") ?? "";
                    _flightAirshipTimeText.text = (_onlyTime ? "" : LocalizationStrings.GetUIString("market_unload_time_left")) + " " + time;
                    
                    _resourceInAirshipIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);
                    _resourceInAirshipIcon.gameObject.SetActive(true);
                    _airship.localScale = new Vector3(-1, 1, 1);
                    _airship.anchoredPosition = _startPosition + Vector2.left * _returnAirshipXOffset;

                    break;
                }
                // States without an airship on a trip hide the panel; Hide also unregisters it, so
                // per-tick refreshes stop.
                case AirshipState.NotExist:
                case AirshipState.ReadyToDeal:
                case AirshipState.Flee:
                case AirshipState.Fall:
                    Hide();
                    break;
                case AirshipState.WaitingForRepeat:
                {
                    UIUpdater.AddElementToUpdate(this);

                    _airshipReturnSlider.gameObject.SetActive(true);
                    _airshipReturnSlider.maxValue = GameState.CommonState.airshipFullUnloadingTime;
                    _airshipReturnSlider.value = GameState.CommonState.airshipFullUnloadingTime -
                                                 GameState.CommonState.airshipUnloadingTime;
                    
                    _flightAirshipText.text = LocalizationStrings.GetUIString("market_zep_load_await") ?? "";
                    // The only state that hides the countdown; the reset at the top shows it again
                    // on a later refresh.
                    _flightAirshipTimeText.gameObject.SetActive(false);
                    
                    _resourceInAirshipIcon.sprite =
                        MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);

                    _unloadingArrow.SetActive(false);

                    break;
                }
                default:
                    // Any AirshipState without a case here throws.
                    throw new System.ArgumentOutOfRangeException();
            }
        }
        
        /// <summary>
        /// Called by UIUpdater while registered; repeats the full refresh so the countdown, dots
        /// and positions advance.
        /// </summary>
        public void OnUiUpdate()
        {
            UpdateAirshipView();
        }
    }
}
