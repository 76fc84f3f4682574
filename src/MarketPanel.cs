/*
 * Drives a draggable market window in which the player picks one resource to sell and one to buy,
 * sets the amount with a slider in fixed steps, and hands the finished deal to the game's action
 * queue. Prices come from GameState.MarketSettings, stock from GameState.ResourceState, and the
 * airship's state from GameState.CommonState. UpdateView is the central refresh: it recomputes the
 * step, the slider range and the texts, then picks the trade layout or the current-deal layout.
 * GameStateUpdateConsume calls it when game state changes and can queue actions that open the
 * panel. StartInit must run before any other member, because it loads the settings that the size
 * checks read.
 */
using System;
using Audio;
using DG.Tweening;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using UI;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Utility.EnumsStorage;
using static Systems.InputSystems.PlayerActionGroups.PlayerActionType;

public class MarketPanel : DragablePanel, IGameStateUpdateConsumer, ILocalizationUpdateHandler
{
    [SerializeField] private Slider _slider;

    [SerializeField] private TMPro.TMP_Text _foodForTradeText;
    [SerializeField] private TMPro.TMP_Text _woodForTradeText;
    [SerializeField] private TMPro.TMP_Text _stoneForTradeText;
    [SerializeField] private TMPro.TMP_Text _ironForTradeText;
    [SerializeField] private TMPro.TMP_Text _moneyForTradeText;

    [SerializeField] private TMPro.TMP_Text _foodRatesText;
    [SerializeField] private TMPro.TMP_Text _woodRatesText;
    [SerializeField] private TMPro.TMP_Text _stoneRatesText;
    [SerializeField] private TMPro.TMP_Text _ironRatesText;
    [SerializeField] private TMPro.TMP_Text _moneyRatesText;

    [SerializeField] private Image _toSellIcon;
    [SerializeField] private Image _toBuyIcon;

    [SerializeField] private TMPro.TMP_Text _toSellText;
    [SerializeField] private TMPro.TMP_Text _toBuyText;

    [SerializeField] private GameObject _sliderPanel;

    [SerializeField] private ToggleGroup _sellToggles;
    [SerializeField] private ToggleGroup _buyToggles;

    [SerializeField] private Toggle _defaultSellToggle;
    [SerializeField] private Toggle _defaultBuyToggle;

    [SerializeField] private Toggle _foodBuyToggle;
    [SerializeField] private Toggle _woodBuyToggle;
    [SerializeField] private Toggle _stoneBuyToggle;
    [SerializeField] private Toggle _ironBuyToggle;
    [SerializeField] private Toggle _moneyBuyToggle;
    [SerializeField] private Toggle _foodSellToggle;
    [SerializeField] private Toggle _woodSellToggle;
    [SerializeField] private Toggle _stoneSellToggle;
    [SerializeField] private Toggle _ironSellToggle;
    [SerializeField] private Toggle _moneySellToggle;

    [SerializeField] private Toggle _repeatDealToggle;
    
    [SerializeField] private Image _repeatDealToSellIcon;
    [SerializeField] private TMPro.TMP_Text _repeatDealToSellText;
    [SerializeField] private Image _repeatDealToBuyIcon;
    [SerializeField] private TMPro.TMP_Text _repeatDealToBuyText;
    
    [SerializeField] private Toggle _openAfterUnloadingToggle;
    [SerializeField] private Toggle _openNotEnoughToggle;

    [SerializeField] private TMPro.TMP_Text _timeText;
    
    [SerializeField] private UI.MarketAirshipPanel _marketAirshipPanel;

    [Header("Animation")] 
    [SerializeField] private CanvasGroup _tradeCanvasGroup;
    [SerializeField] private CanvasGroup _airshipCanvasGroup;
    [SerializeField] private CanvasGroup _currentDealCanvasGroup;
    
    [SerializeField] private RectTransform _animation1Transform;
    [SerializeField] private RectTransform _tradeTransformLeft;
    [SerializeField] private RectTransform _tradeTransformRight;
    [SerializeField] private RectTransform _tradeSliderTransform;
    
    [SerializeField] private CanvasGroup _tradeSliderCanvasGroup;

    [SerializeField] private GameObject _chooseText;

    /// <summary>
    /// True while the trade (selection) layout is shown or being shown, false for the current-deal
    /// layout; UpdateView reads it to choose between the animated and the instant switch.
    /// </summary>
    private bool _inDefaultState;
    /// <summary>
    /// Set while a DOTween sequence is running, so UpdateView does not start a second transition
    /// over the first.
    /// </summary>
    private bool _inAnimation;
    
    /// <summary>
    /// The single active transition. Each Show* method kills it before it builds a new sequence or
    /// snaps the layout.
    /// </summary>
    private Sequence _sequence;

    public bool Opened => _canvas.enabled;

    private GameWorldSettings _settings;

    /// <summary>
    /// Null until the player picks a toggle. The slider and the deal stay unavailable while either
    /// side is null.
    /// </summary>
    private ResourceType? _resourceToSell;
    private ResourceType? _resourceToBuy;
    
    /// <summary>
    /// Snapshot of the stockpile taken by UpdateView. UpdateTradeStep uses it to cap the slider, so
    /// UpdateView must fill it first.
    /// </summary>
    private ResourcesContainer _currentResources;

    /// <summary>
    /// Amount of the sold resource. The slider listener and the increase and decrease buttons keep
    /// it a multiple of _tradeStep.
    /// </summary>
    private int _valueToSell;
    
    /// <summary>
    /// Derived each time it is read, from the sell-to-buy rate; it needs both resources to be
    /// chosen. With a non-negative rate it rounds up, so at rate 0.25 selling 40 gives ceil(10) =
    /// 10, and at rate 2 selling 10 gives 20. A negative rate instead divides the sell amount by
    /// _tradeStep.
    /// </summary>
    private int _valueToBuy
    {
        get
        {
            var exchangeRate = GameState.MarketSettings.resourcesExchangeRates;

            float rate = exchangeRate.GetByType(_resourceToSell!.Value).GetByType(_resourceToBuy!.Value);

            return rate < 0 ? _valueToSell / _tradeStep : (int)math.ceil(_valueToSell * rate);
        }
    }

    /// <summary>
    /// One-shot flag. It is raised when the airship changes state while the panel is closed and is
    /// cleared at the end of the next UpdateView; while set, it lets the trade layout show even
    /// when repeating deals is on.
    /// </summary>
    private bool _notEnough;

    /// <summary>
    /// Sell units per slider step, at least 1, computed by UpdateTradeStep as round(1 / rate).
    /// </summary>
    private int _tradeStep;
    private float _timeToReturn;
    /// <summary>
    /// Last airship state seen, used to detect transitions such as Unloading to ReadyToDeal.
    /// </summary>
    private AirshipState _previousState;
    
    /// <summary>
    /// Stays false during StartInit, so toggle handlers that check it skip their click sound while
    /// the defaults are being applied.
    /// </summary>
    private bool _inited;

    /// <summary>
    /// Must run before the panel is used: it caches the global settings that ApplyDeal,
    /// UpdateTradeStep and RecalculateLastDeal read for airship capacity.
    /// </summary>
    public void StartInit()
    {
        _settings = GameState.Settings.globalSettings.data;

        // The slider value is a step count, not an amount; the listener turns it into units with
        // _tradeStep.
        _slider.onValueChanged.AddListener(delegate (float value)
        {
            AudioManager.PlayUISound(UIAudioEvent.Slider);

            // UpdateView writes _slider.value itself, which raises this event again. Returning
            // when nothing changed stops that from looping back into UpdateView.
            if (_valueToSell == _tradeStep * (int)value)
            {
                return;
            }

            _valueToSell = _tradeStep * (int)value;
            UpdateView();
        });

        // Clears the toggles silently and then switches on the defaults in the normal way, so
        // their change handlers run and set the starting pair of resources.
        ClearAll();

        _defaultSellToggle.isOn = true;
        _defaultBuyToggle.isOn = true;
        
        ShowTradeImmediate();

        // Set last, so the default toggles picked above do not play click sounds.
        _inited = true;
    }

    /// <summary>
    /// Runs on each game-state update. It refreshes for research, resource and UI changes, and it
    /// can ask for the panel to open on some airship state changes.
    /// </summary>
    public void GameStateUpdateConsume()
    {
        // Research can change exchange rates, so the stored repeat deal is clamped and repriced.
        // This refresh runs even when the panel is closed, but UpdateView returns at once when the
        // canvas is off.
        if (GameState.UpdateFlag.HasFlag(GameStateUpdateFlag.Researches))
        {
            RecalculateLastDeal();
            UpdateView();
        }
        
        if (Opened)
        {
            if (GameState.UpdateFlag.HasAnyFlags(
                    GameStateUpdateFlag.Resources | GameStateUpdateFlag.UI))
            {
                UpdateView();
            }
        }

        // Reacts only to a change of airship state. _previousState is updated afterwards whether
        // the panel is open or closed.
        if (_previousState != GameState.CommonState.airshipState)
        {
            if (!Opened)
            {
                // Shortage auto-open applies only when that option is on and the airship is now
                // waiting to repeat its deal.
                _notEnough = GameState.CommonState.openMarketNotEnough &&
                             GameState.CommonState.airshipState == AirshipState.WaitingForRepeat;
            
                // && binds tighter than ||, so the actions are queued either for a plain finish of
                // unloading (Unloading to ReadyToDeal with open-after-unload on and repeat off) or
                // for the shortage case.
                if (_previousState == AirshipState.Unloading &&
                     GameState.CommonState.openMarketAfterUnload &&
                    !GameState.CommonState.repeatDeal &&
                     GameState.CommonState.airshipState == AirshipState.ReadyToDeal ||
                    _notEnough)
                {
                    UIInputHandler.PlayerActionContainer.Add(new (GameTimeControl, 2));
                    UIInputHandler.PlayerActionContainer.Add(new (PlayerActionType.MarketPanel, -1));
                }
            }
            _previousState = GameState.CommonState.airshipState;
        }
    }

    /// <summary>
    /// Opens the panel. If the airship can trade now, the trade layout is snapped in place first,
    /// so UpdateView does not animate into it.
    /// </summary>
    public void Show()
    {
        if (GameState.CommonState.airshipState == AirshipState.ReadyToDeal)
        {
            ShowTradeImmediate();
        }

        // Records which layout the panel opened in, so the first UpdateView animates only when the
        // airship state disagrees with it.
        _inDefaultState = GameState.CommonState.airshipState == AirshipState.ReadyToDeal;

        _canvas.enabled = true;
        UpdateView();
    }

    /// <summary>
    /// Rebuilds every label and the slider from GameState, then makes sure the layout matches the
    /// airship state. It does nothing while the canvas is hidden.
    /// </summary>
    public void UpdateView()
    {
        if (!_canvas.enabled)
        {
            return;
        }
        
        // Only the minutes and seconds parts are shown, so 125 s gives "02:05" and any hour part
        // is dropped.
        TimeSpan timeSpan = TimeSpan.FromSeconds(GameState.AirShipFullFlightTime);
        _timeText.text = $"{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";

        _currentResources = GameState.ResourceState.AsResourcesContainer;

        var exchangeRate = GameState.MarketSettings.resourcesExchangeRates;

        if (_timeToReturn != GameState.CommonState.airshipFlightTime)
        {
            _timeToReturn = GameState.CommonState.airshipFlightTime;
        }
        
        _foodForTradeText.text = _currentResources.Food.GetAbbreviatedNumber();
        _woodForTradeText.text = _currentResources.Wood.GetAbbreviatedNumber();
        _stoneForTradeText.text = _currentResources.Stone.GetAbbreviatedNumber();
        _ironForTradeText.text = _currentResources.Iron.GetAbbreviatedNumber();
        _moneyForTradeText.text = _currentResources.Money.GetAbbreviatedNumber();

        // Rates are shown from the sell resource's point of view. A rate below 1 is printed as a
        // fraction, so 0.25 gives "1/4" and 0.3 gives "1/3" after rounding. Rates of 1 or more are
        // printed as they are, and the resource's own column shows "--".
        if (_resourceToSell is not null)
        {
            var foodRate = exchangeRate.GetByType(_resourceToSell!.Value).foodRate;
            var woodRate = exchangeRate.GetByType(_resourceToSell!.Value).woodRate;
            var stoneRate = exchangeRate.GetByType(_resourceToSell!.Value).stoneRate;
            var ironRate = exchangeRate.GetByType(_resourceToSell!.Value).ironRate;
            var moneyRate = exchangeRate.GetByType(_resourceToSell!.Value).moneyRate;
            
            string noneText = "--";
            
            _foodRatesText.text = _resourceToSell!.Value == ResourceType.Food ? noneText : 
                foodRate < 1 ? $"1/{math.round(1f / foodRate)}" : $"{foodRate}";
            _woodRatesText.text = _resourceToSell!.Value == ResourceType.Wood ? noneText : 
                woodRate < 1 ? $"1/{math.round(1f / woodRate)}": $"{woodRate}";
            _stoneRatesText.text = _resourceToSell!.Value == ResourceType.Stone ? noneText : 
                stoneRate < 1 ? $"1/{math.round(1f / stoneRate)}" : $"{stoneRate}";
            _ironRatesText.text = _resourceToSell!.Value == ResourceType.Iron ? noneText : 
                ironRate < 1 ? $"1/{math.round(1f / ironRate)}" : $"{ironRate}";
            _moneyRatesText.text = _resourceToSell!.Value == ResourceType.Money ? noneText : 
                moneyRate < 1 ? $"1/{math.round(1f / moneyRate)}" : $"{moneyRate}";
        }

        // The slider is shown only when both sides are chosen and differ; the price lookups below
        // need both to be chosen.
        var showSlider = true;

        if (_resourceToSell is not null)
        {
            _toSellIcon.sprite = GetResourceSprite(_resourceToSell.Value);
        }
        else
        {
            showSlider = false;
        }

        if (_resourceToBuy is not null)
        {
            _toBuyIcon.sprite = GetResourceSprite(_resourceToBuy.Value);
        }
        else
        {
            showSlider = false;
        }

        _sliderPanel.SetActive(showSlider && _resourceToBuy != _resourceToSell);

        if (showSlider)
        {
            if (_resourceToBuy != _resourceToSell)
            {
                UpdateTradeStep();
                
                // UpdateTradeStep sets the new maximum first. The slider then clamps this step
                // count to its range, and if the value changes its listener rewrites _valueToSell
                // to a matching multiple of the step.
                _slider.value = _valueToSell / _tradeStep;

                _toSellText.text = $"{_valueToSell}/{_settings.airshipResourceCapacity}";
                _toBuyText.text = $"{_valueToBuy}/{_settings.airshipResourceCapacity}";
            }
        }
        
        _marketAirshipPanel.UpdateAirshipView();
        UpdateCurrentDealView();

        // When the airship can trade, the panel switches to the trade layout, unless repeating is
        // on and there is no shortage. In any other airship state it switches to the current-deal
        // layout. A switch already running is never interrupted here.
        if (GameState.CommonState.airshipState == AirshipState.ReadyToDeal)
        {
            if (!_inAnimation && (!GameState.CommonState.repeatDeal || _notEnough))
            {
                if (!_inDefaultState)
                {
                    ShowTradeAnimate();
                }
                else
                {
                    ShowTradeImmediate();
                }
            }
        }
        else
        {
            if (!_inAnimation)
            {
                if (_inDefaultState)
                {
                    ShowCurrentDealAnimate();
                }
                else
                {
                    ShowCurrentDealImmediate();
                }
            }
        }
        
        // Clears the shortage flag so it affects only one refresh.
        _notEnough = false;
    }

    /// <summary>
    /// Returns the plain icon, or the storage variant when blackBack is set. Values outside the
    /// five resources give null.
    /// </summary>
    public static Sprite GetResourceSprite(ResourceType resourceType, bool blackBack = false)
    {
        return resourceType switch
        {
            ResourceType.Food => blackBack
                ? GameState.Settings.globalSettings.data.uiSettings.foodStorage
                : GameState.Settings.globalSettings.data.uiSettings.Food,
            ResourceType.Wood => blackBack
                ? GameState.Settings.globalSettings.data.uiSettings.woodStorage
                : GameState.Settings.globalSettings.data.uiSettings.Wood,
            ResourceType.Stone => blackBack
                ? GameState.Settings.globalSettings.data.uiSettings.stoneStorage
                : GameState.Settings.globalSettings.data.uiSettings.Stone,
            ResourceType.Iron => blackBack
                ? GameState.Settings.globalSettings.data.uiSettings.ironStorage
                : GameState.Settings.globalSettings.data.uiSettings.Iron,
            ResourceType.Money => blackBack
                ? GameState.Settings.globalSettings.data.uiSettings.moneyStorage
                : GameState.Settings.globalSettings.data.uiSettings.Money,
            _ => null
        };
    }

    /// <summary>
    /// Checks run in a fixed order: the sell and buy amounts against airship capacity, then whether
    /// the airship is free, then whether the amount is zero. The first check that fails shows its
    /// warning and stops.
    /// </summary>
    public void ApplyDeal()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);

        if (_valueToSell > _settings.airshipResourceCapacity)
        {
            UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_cant_sell"));
            return;
        }
        
        if (_valueToBuy > _settings.airshipResourceCapacity)
        {
            UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_cant_buy"));
            return;
        }

        if (GameState.CommonState.airshipState != AirshipState.ReadyToDeal)
        {
            // While flying, the wait is the remaining flight time, rounded: full 120 and elapsed
            // 45.6 give 74. In other states it is the unloading time. Either way it is clamped so
            // it never shows as negative.
            int timer = (int)math.clamp(GameState.CommonState.airshipState is AirshipState.ForwardFlight
                or AirshipState.BackFlight
                    ? math.round(GameState.AirShipFullFlightTime - GameState.CommonState.airshipFlightTime)
                    : GameState.CommonState.airshipUnloadingTime, 0, int.MaxValue);
            
            UIViewManager.ShowWarningMessage((GameState.CommonState.airshipState is AirshipState.Unloading or AirshipState.WaitingForEmptyStorage 
                ? LocalizationStrings.GetUIString("warning_airship_busy_unload")
                : LocalizationStrings.GetUIString("warning_airship_busy")) + " " + 
                                             $"{timer} {LocalizationStrings.GetUIString("warning_airship_seconds")}");
            return;
        }

        if (_valueToSell == 0)
        {
            UIViewManager.ShowWarningMessage(LocalizationStrings.GetUIString("warning_res_is_null"));
            return;
        }
        
        // The deal is written to UI state for the queued ApplyMarketDeal action to pick up. The
        // panel itself changes no resources.
        GameState.UIState.marketPanelDeal = new() 
        {
            TypeToBuy = _resourceToBuy!.Value,
            ValueToBuy = _valueToBuy,
            TypeToSell = _resourceToSell!.Value,
            ValueToSell = _valueToSell
        };

        UIInputHandler.PlayerActionContainer.Add(new (ApplyMarketDeal, -1));
        
        // The refresh is run three frames later instead of right away.
        UIUpdater.CreateDelayedTaskForFrames(UpdateView, 3);
    }

    /// <summary>
    /// Hides the canvas only. The chosen resources and the amount are kept for the next Show.
    /// </summary>
    public void Hide()
    {
        AudioManager.PlayUISound(UIAudioEvent.CloseClick);

        _canvas.enabled = false;
    }

    /// <summary>
    /// Only a toggle that is turning on changes the chosen resource. The event from the toggle that
    /// turns off still resets the slider and refreshes.
    /// </summary>
    public void ChangeSellToggle(Toggle toggle)
    {
        if (toggle.isOn)
        {
            if (_inited)
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
            }
            _resourceToSell = GetResourceTypeByToggle(toggle);
        }

        // Changing the pair changes the rate and the step, so the amount returns to zero through
        // the slider listener.
        _slider.value = 0;
        
        UpdateView();
    }
    
    public void ChangeBuyToggle(Toggle toggle)
    {
        if (toggle.isOn)
        {
            if (_inited)
            {
                AudioManager.PlayUISound(UIAudioEvent.Click);
            }
            _resourceToBuy = GetResourceTypeByToggle(toggle);
        }

        _slider.value = 0;
        
        UpdateView();
    }

    /// <summary>
    /// Maps both the buy and the sell toggle of a resource to the same type.
    /// </summary>
    private ResourceType GetResourceTypeByToggle(Toggle toggle)
    {
        if (toggle == _foodBuyToggle || toggle == _foodSellToggle)
        {
            return ResourceType.Food;
        }
            
        if (toggle == _woodBuyToggle || toggle == _woodSellToggle)
        {
            return ResourceType.Wood;
        }
            
        if (toggle == _stoneBuyToggle || toggle == _stoneSellToggle)
        {
            return ResourceType.Stone;
        }
            
        if (toggle == _ironBuyToggle || toggle == _ironSellToggle)
        {
            return ResourceType.Iron;
        }
            
        if (toggle == _moneyBuyToggle || toggle == _moneySellToggle)
        {
            return ResourceType.Money;
        }

        // Any toggle that is not recognised maps to Food.
        return ResourceType.Food;
    }

    /// <summary>
    /// Refuses at the slider's maximum, so this button cannot go past the capacity or stock limit.
    /// Otherwise it adds one step, and UpdateView moves the slider to match.
    /// </summary>
    public void IncreaseSellValue()
    {
        if (_slider.value >= _slider.maxValue)
        {
            AudioManager.PlayUISound(UIAudioEvent.DisabledClick);
            return;
        }
        
        AudioManager.PlayUISound(UIAudioEvent.Click);
        
        _valueToSell += _tradeStep;
        UpdateView();
    }

    /// <summary>
    /// Steps down and floors at zero, playing the disabled sound when it had to clamp.
    /// </summary>
    public void DecreaseSellValue()
    {
        _valueToSell -= _tradeStep;

        if (_valueToSell < 0)
        {
            AudioManager.PlayUISound(UIAudioEvent.DisabledClick);
            _valueToSell = 0;
        }
        else
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        
        UpdateView();
    }

    /// <summary>
    /// Moves the slider to its maximum; the slider listener then sets the amount.
    /// </summary>
    public void SellAll()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);

        _slider.value = _slider.maxValue;
        UpdateView();
    }

    public void MinimizeAll()
    {
        AudioManager.PlayUISound(UIAudioEvent.Click);

        _slider.value = 0;
        UpdateView();
    }

    /// <summary>
    /// Resets the selection and the amount without calling any toggle handler.
    /// </summary>
    private void ClearAll()
    {
        _resourceToSell = null;
        _resourceToBuy = null;
        
        // Toggle groups normally keep one toggle on, so switching off has to be allowed while
        // every toggle is cleared.
        _buyToggles.allowSwitchOff = true;
        _sellToggles.allowSwitchOff = true;
        
        // SetIsOnWithoutNotify keeps ChangeSellToggle and ChangeBuyToggle from running during the
        // reset.
        _foodBuyToggle.SetIsOnWithoutNotify(false);
        _woodBuyToggle.SetIsOnWithoutNotify(false);
        _stoneBuyToggle.SetIsOnWithoutNotify(false);
        _ironBuyToggle.SetIsOnWithoutNotify(false);
        _moneyBuyToggle.SetIsOnWithoutNotify(false);
        _foodSellToggle.SetIsOnWithoutNotify(false);
        _woodSellToggle.SetIsOnWithoutNotify(false);
        _stoneSellToggle.SetIsOnWithoutNotify(false);
        _ironSellToggle.SetIsOnWithoutNotify(false);
        _moneySellToggle.SetIsOnWithoutNotify(false);
        
        // Restores the rule of one toggle on per group.
        _buyToggles.allowSwitchOff = false;
        _sellToggles.allowSwitchOff = false;

        _valueToSell = 0;
    }
    
    /// <summary>
    /// Computes _tradeStep and the slider's maximum step count from the current pair, the stockpile
    /// and airship capacity. It needs both resources chosen and _currentResources filled.
    /// </summary>
    private void UpdateTradeStep()
    {
        var exchangeRate = GameState.MarketSettings.resourcesExchangeRates;
        
        float rate = exchangeRate.GetByType(_resourceToSell!.Value)
            .GetByType(_resourceToBuy!.Value);

        // A rate of 0.25 gives a step of 4. A rate of 3 rounds 1/3 to 0, which the clamp raises to
        // 1.
        _tradeStep = math.clamp((int)math.round(1f / rate), 1, int.MaxValue);

        // The player cannot sell more than they hold or more than one airship load.
        float maxSellResources = math.min(_currentResources.GetValueByType(_resourceToSell!.Value), _settings.airshipResourceCapacity);

        // The largest sell amount whose purchase still fits in one airship load.
        float maxBuyingResources = _settings.airshipResourceCapacity / rate;
        
        // Example: capacity 100, 250 held, rate 0.25 gives min(100, 400) = 100 and a step of 4, so
        // 25 steps: selling 100 buys 25. With rate 2 the step is 1 and min(100, 50) = 50, so 50
        // steps buying 100.
        _slider.maxValue = (int)math.min(maxSellResources, maxBuyingResources) / _tradeStep;
    }

    /// <summary>
    /// Queues the repeat switch and does not change state here; UpdateCurrentDealView later syncs
    /// the toggle from GameState.
    /// </summary>
    public void ChangeMarketRepeatToggle()
    {
        if (_inited)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        UIInputHandler.PlayerActionContainer.Add(new(ToggleMarketDealRepeatState, -1));

        // Realigns the layout flags with the airship state and clears the animation flag, so the
        // next UpdateView may start a transition again. That call kills any running sequence
        // first.
        _inDefaultState = GameState.CommonState.airshipState == AirshipState.ReadyToDeal;
        _inAnimation = false;
    }
    
    public void ChangeMarketOpenAfterUnloadToggle(Toggle toggle)
    {
        if (_inited)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        GameState.CommonState.openMarketAfterUnload = toggle.isOn;
    }
    
    public void ChangeMarketOpenNotEnoughToggle(Toggle toggle)
    {
        if (_inited)
        {
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }
        GameState.CommonState.openMarketNotEnough = toggle.isOn;
    }

    /// <summary>
    /// Shows the stored repeat deal and syncs the option toggles. SetIsOnWithoutNotify keeps these
    /// writes from calling the change handlers.
    /// </summary>
    private void UpdateCurrentDealView()
    {
        // Icons and amounts are updated only for a real deal; otherwise the previous content
        // stays.
        if (GameState.CommonState.lastMarketDeal.ValueToSell > 0 &&
            GameState.CommonState.lastMarketDeal.ValueToBuy > 0)
        {
            _repeatDealToSellIcon.sprite = GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToSell);
            _repeatDealToSellText.text = $"{GameState.CommonState.lastMarketDeal.ValueToSell}";
            _repeatDealToBuyIcon.sprite = GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy);
            _repeatDealToBuyText.text = $"{GameState.CommonState.lastMarketDeal.ValueToBuy}";
        }
        
        _repeatDealToggle.SetIsOnWithoutNotify(GameState.CommonState.repeatDeal);
        _openAfterUnloadingToggle.SetIsOnWithoutNotify(GameState.CommonState.openMarketAfterUnload);
        _openNotEnoughToggle.SetIsOnWithoutNotify(GameState.CommonState.openMarketNotEnough);
        
        // The open-after-unloading option is shown only when repeat is off, and the shortage
        // option only when repeat is on.
        _openAfterUnloadingToggle.gameObject.SetActive(!GameState.CommonState.repeatDeal);
        _openNotEnoughToggle.gameObject.SetActive(GameState.CommonState.repeatDeal);
        
        OnLocalizationUpdate();
    }

    /// <summary>
    /// After a rate change, clamps the stored repeat deal to what one airship load allows and
    /// reprices it. The stockpile is not considered here.
    /// </summary>
    private void RecalculateLastDeal()
    {
        if (GameState.CommonState.lastMarketDeal.ValueToSell <= 0)
        {
            return;
        }
        
        var exchangeRate = GameState.MarketSettings.resourcesExchangeRates;
        
        var rate = exchangeRate.GetByType(GameState.CommonState.lastMarketDeal.TypeToSell)
            .GetByType(GameState.CommonState.lastMarketDeal.TypeToBuy);
        
        // Same step rule as UpdateTradeStep.
        int tradeStep = math.clamp((int)math.round(1f / rate), 1, int.MaxValue);
        
        float maxBuyingResources = _settings.airshipResourceCapacity / rate;
        
        // Example: capacity 100 and rate 0.3 give step 3 and min(100, 333.3) = 100, so 33 whole
        // steps and a maximum of 99.
        int maxTrade = (int)(math.min(_settings.airshipResourceCapacity, maxBuyingResources) / tradeStep) * tradeStep;
        
        // Following that example, a stored sale of 120 becomes 99 and the purchase becomes
        // ceil(29.7) = 30, by the same formula as _valueToBuy.
        GameState.CommonState.lastMarketDeal.ValueToSell = math.clamp(GameState.CommonState.lastMarketDeal.ValueToSell, 1, maxTrade);
        
        GameState.CommonState.lastMarketDeal.ValueToBuy = rate < 0 ?
            GameState.CommonState.lastMarketDeal.ValueToSell / tradeStep :
            (int)math.ceil(GameState.CommonState.lastMarketDeal.ValueToSell * rate);
    }

    /// <summary>
    /// Rebuilds the panel's layout so resized texts are arranged again.
    /// </summary>
    public void OnLocalizationUpdate()
    {
        ContentRebuilder.RebuildContent(transform as RectTransform);
    }

    /// <summary>
    /// Moves from the trade layout to the current-deal layout over 0.8 s and then snaps to exact
    /// values through ShowCurrentDealImmediate.
    /// </summary>
    public void ShowCurrentDealAnimate()
    {
        _inAnimation = true;
        
        _sequence?.Kill();

        // Timeline: the trade group fades out from 0 to 0.6 s and the slider from 0.2 to 0.5 s.
        // The deal group fades in from 0.3 to 0.5 s and the airship group from 0.4 to 0.8 s. The
        // size and position targets match the ones ShowCurrentDealImmediate applies.
        _sequence = DOTween.Sequence();
        _sequence.Insert(0.4f, _airshipCanvasGroup.DOFade(1f, 0.4f));
        _sequence.Insert(0.3f, _currentDealCanvasGroup.DOFade(1f, 0.2f));
        _sequence.Insert(0f, _tradeCanvasGroup.DOFade(0f, 0.6f));
        _sequence.Insert(0.2f, _tradeSliderCanvasGroup.DOFade(0f, 0.3f));
        _sequence.Insert(0f, _animation1Transform.DOSizeDelta(new (1036f, 428f), 0.4f));
        _sequence.Insert(0f, _tradeSliderTransform.DOSizeDelta(new (479f, 189f), 0.5f));
        _sequence.Insert(0f, _tradeTransformRight.DOAnchorPosX(555f, 0.6f));
        _sequence.Insert(0f, _tradeTransformLeft.DOAnchorPosX(-555f, 0.6f));
        _sequence.OnComplete(ShowCurrentDealImmediate);

        // Both layouts are activated for the duration of the tween, so fading out and fading in
        // can overlap.
        _animation1Transform.gameObject.SetActive(true);
        _airshipCanvasGroup.gameObject.SetActive(true);
        _currentDealCanvasGroup.gameObject.SetActive(true);
        _tradeCanvasGroup.gameObject.SetActive(true);
        _tradeSliderTransform.gameObject.SetActive(true);
        _chooseText.SetActive(false);
    }

    /// <summary>
    /// Puts the current-deal layout in its final state. It serves as the sequence's completion
    /// callback and also as the instant switch.
    /// </summary>
    public void ShowCurrentDealImmediate()
    {
        _animation1Transform.gameObject.SetActive(false);
        _tradeSliderTransform.gameObject.SetActive(false);
        _tradeCanvasGroup.gameObject.SetActive(false);
        _airshipCanvasGroup.gameObject.SetActive(true);
        _currentDealCanvasGroup.gameObject.SetActive(true);
        _chooseText.SetActive(false);

        _tradeSliderTransform.sizeDelta = new(479f, 189f);
        _animation1Transform.sizeDelta = new(1036f, 428f);
        _tradeTransformRight.anchoredPosition = new(555f, _tradeTransformRight.anchoredPosition.y);
        _tradeTransformLeft.anchoredPosition = new(-555f, _tradeTransformLeft.anchoredPosition.y);
        
        _tradeCanvasGroup.alpha = 0f;
        _airshipCanvasGroup.alpha = 1f;
        _currentDealCanvasGroup.alpha = 1f;
        _tradeSliderCanvasGroup.alpha = 0f;
        
        _inDefaultState = false;
        _inAnimation = false;
        
        // Killing the sequence here also stops any tween still running when this method is called
        // directly.
        _sequence?.Kill();
    }

    /// <summary>
    /// Reverse of ShowCurrentDealAnimate over 0.6 s, collapsing the middle block and sliding both
    /// side panels to x = 0. It ends in ShowTradeImmediate.
    /// </summary>
    public void ShowTradeAnimate()
    {
        _inAnimation = true;
        
        _sequence?.Kill();

        _sequence = DOTween.Sequence();
        _sequence.Insert(0f, _airshipCanvasGroup.DOFade(0f, 0.2f));
        _sequence.Insert(0f, _currentDealCanvasGroup.DOFade(0f, 0.4f));
        _sequence.Insert(0.2f, _tradeCanvasGroup.DOFade(1f, 0.2f));
        _sequence.Insert(0f, _tradeSliderCanvasGroup.DOFade(1f, 0.6f));
        _sequence.Insert(0f, _animation1Transform.DOSizeDelta(new (0, 428f), 0.4f));
        _sequence.Insert(0f, _tradeSliderTransform.DOSizeDelta(new (988.5f, 189f), 0.6f));
        _sequence.Insert(0f, _tradeTransformRight.DOAnchorPosX(0, 0.6f));
        _sequence.Insert(0f, _tradeTransformLeft.DOAnchorPosX(0, 0.6f));
        _sequence.OnComplete(ShowTradeImmediate);

        _animation1Transform.gameObject.SetActive(true);
        _tradeCanvasGroup.gameObject.SetActive(true);
        _currentDealCanvasGroup.gameObject.SetActive(true);
        _airshipCanvasGroup.gameObject.SetActive(true);
        _tradeSliderTransform.gameObject.SetActive(true);
    }

    /// <summary>
    /// Puts the trade layout in its final state and marks it as the layout now shown; StartInit and
    /// Show use it as the starting layout.
    /// </summary>
    public void ShowTradeImmediate()
    {
        _animation1Transform.gameObject.SetActive(false);
        _tradeCanvasGroup.gameObject.SetActive(true);
        _tradeSliderTransform.gameObject.SetActive(true);
        _airshipCanvasGroup.gameObject.SetActive(false);
        _currentDealCanvasGroup.gameObject.SetActive(false);
        _chooseText.SetActive(true);

        _tradeSliderTransform.sizeDelta = new(988.5f, 189f);
        _animation1Transform.sizeDelta = new(0, 428f);
        _tradeTransformRight.anchoredPosition = new(0, _tradeTransformRight.anchoredPosition.y);
        _tradeTransformLeft.anchoredPosition = new(0, _tradeTransformLeft.anchoredPosition.y);
        
        _tradeCanvasGroup.alpha = 1f;
        _tradeSliderCanvasGroup.alpha = 1f;
        _airshipCanvasGroup.alpha = 0f;
        _currentDealCanvasGroup.alpha = 0f;
        
        _inAnimation = false;
        _inDefaultState = true;

        _sequence?.Kill();
    }
}
