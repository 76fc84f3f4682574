/*
 * Shows a hover hint with a title, optional comment, description and restrictions lines, and a row
 * of resource prices colored against the player's current stock. Show stores the price, fills the
 * price row through UpdatePrice, moves the hint under one of two containers by hint type, fills
 * the texts, enables the canvas and queues a layout rebuild. In non-undead views Show also sets up
 * the repeat-deal row for market hints. UpdatePrice can be called again to recolor prices as
 * resources change, and Hide only disables the canvas, keeping the stored price.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Components.Structs;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Math =  Unity.Mathematics.math;

public class PriceHint : MonoBehaviour
{
    /// <summary>
    /// Used for a cost greater than the matching stock; normalColor marks an affordable cost and
    /// positiveColor a zero or negative price, which UpdatePrice shows as a gain.
    /// </summary>
    public Color negativeColor;
    public Color normalColor;
    public Color positiveColor;

    /// <summary>
    /// Price shown by the hint; null hides the price elements UpdatePrice touches and the whole
    /// price container.
    /// </summary>
    private PriceBaseData? _price;
    
    [SerializeField]
    private Canvas _canvas;
    
    [SerializeField]
    private RectTransform _rectTransform;
    
    [SerializeField]
    private GameObject _priceContainer;
    [SerializeField]
    private TMPro.TMP_Text _tittle;
    [SerializeField] 
    private TMPro.TMP_Text _comment;
    [SerializeField]
    private TMPro.TMP_Text _description;
    [SerializeField] 
    private TMPro.TMP_Text _restrictionsText;
    
    [SerializeField]
    private TMPro.TMP_Text woodPriceText;
    [SerializeField]
    private TMPro.TMP_Text stonePriceText;
    [SerializeField]
    private TMPro.TMP_Text ironPriceText;
    [SerializeField]
    private TMPro.TMP_Text foodPriceText;
    [SerializeField]
    private TMPro.TMP_Text moneyPriceText;
    [SerializeField]
    private TMPro.TMP_Text peoplePriceText;
    [SerializeField]
    private TMPro.TMP_Text soulsPriceText;
    [SerializeField]
    private TMPro.TMP_Text spiritPriceText;
    [SerializeField]
    private TMPro.TMP_Text bonesPriceText;
    [SerializeField]
    private TMPro.TMP_Text allowancePriceText;
    [SerializeField]
    private TMPro.TMP_Text spreaderPriceText;
    
    [SerializeField]
    private GameObject woodPriceElement;
    [SerializeField]
    private GameObject stonePriceElement;
    [SerializeField]
    private GameObject ironPriceElement;
    [SerializeField]
    private GameObject foodPriceElement;
    [SerializeField]
    private GameObject moneyPriceElement;
    [SerializeField]
    private GameObject peoplePriceElement;
    [SerializeField]
    private GameObject soulsPriceElement;
    [SerializeField]
    private GameObject spiritPriceElement;
    [SerializeField]
    private GameObject bonesPriceElement;
    [SerializeField]
    private GameObject allowancePriceElement;
    [SerializeField]
    private GameObject spreaderPriceElement;

    /// <summary>
    /// Show puts HintType.MainButtonsFull and HintType.MarketMain hints under _magicHintContainer
    /// and every other type under _priceHintContainer.
    /// </summary>
    [SerializeField] 
    private RectTransform _priceHintContainer;
    [SerializeField] 
    private RectTransform _magicHintContainer;
    [SerializeField]
    private GameObject _market;
    [SerializeField]
    private Image _repeatDealToSellIcon;
    [SerializeField]
    private TMPro.TMP_Text _repeatDealToSellText;
    [SerializeField]
    private Image _repeatDealToBuyIcon;
    [SerializeField]
    private TMPro.TMP_Text _repeatDealToBuyText;

    public bool IsShowing => _canvas.enabled;

    public void Show(HintData hintData, ResourcesContainer resources)
    {
        _price = hintData.price;
        // Runs with isInnerUpdate left true, so the price row is filled even though the canvas is
        // still disabled at this point; passing false here would return early.
        UpdatePrice(resources);
        
        RectTransform container = hintData.type == HintType.MainButtonsFull || hintData.type == HintType.MarketMain ? _magicHintContainer : _priceHintContainer;
        // Reparenting happens only when the container changes; size and positions are then reset
        // to zero so the hint sits on its new parent's anchors instead of keeping offsets from the
        // old one.
        if (transform.parent != container)
        {
            transform.SetParent(container);
            _rectTransform.sizeDelta = Vector2.zero;
            _rectTransform.localPosition = Vector3.zero;
            _rectTransform.anchoredPosition = Vector2.zero;
        }
        
        // The title width follows the chosen container minus 60: a container 400 wide gives a
        // title 340 wide, with the height unchanged.
        _tittle.rectTransform.sizeDelta = new Vector2(container.sizeDelta.x - 60, _tittle.rectTransform.sizeDelta.y);
        _tittle.text = GetTitle(hintData);
        _comment.text = hintData.Comment;
        // Each optional line is turned off when its text is null or empty, and turned on again by
        // a later Show that supplies text.
        _comment.gameObject.SetActive(!string.IsNullOrEmpty(_comment.text));
        _description.text = hintData.Description;
        _description.gameObject.SetActive(!string.IsNullOrEmpty(_description.text));
        _restrictionsText.text = hintData.Restrictions;
        _restrictionsText.gameObject.SetActive(!string.IsNullOrEmpty(_restrictionsText.text));
        
        _canvas.enabled = true;
        
        // The rebuild is queued through UIUpdater rather than run here, and covers only this
        // hint's rect after all texts and active states are set.
        UIUpdater.CreateDelayedTaskForNextLateUpdate(() =>
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        });

        // In undead views the repeat-deal row is not touched, so it keeps whatever state it had.
        if (!UIViewManager.IsUndead)
        {
            // The repeat-deal row appears only for MarketMain hints whose last deal has both a
            // sell and a buy amount above zero.
            bool marketStatus = hintData.type == HintType.MarketMain &&
                                GameState.CommonState.lastMarketDeal is { ValueToSell: > 0, ValueToBuy: > 0 };
            _market.SetActive(marketStatus);
            if (marketStatus)
            {
                _repeatDealToSellIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToSell, true);
                _repeatDealToSellText.text = GameState.CommonState.lastMarketDeal.ValueToSell.ToString();
                _repeatDealToBuyIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);
                _repeatDealToBuyText.text = GameState.CommonState.lastMarketDeal.ValueToBuy.ToString();
            }
        }
    }

    /// <summary>
    /// False marks a refresh that is skipped while the hint is hidden; Show relies on the default
    /// true because it runs before the canvas is enabled.
    /// </summary>
    public void UpdatePrice(ResourcesContainer resources, bool isInnerUpdate = true)
    {
        if (!isInnerUpdate && !_canvas.enabled)
            return;
        
        // Every resource follows this pattern: the element shows only for a stored, non-zero
        // price; the text is the abbreviated absolute value; a positive price is a cost, colored
        // negativeColor when it exceeds the stock and normalColor otherwise, while a negative
        // price gets positiveColor. Example: woodPrice 150 with 100 wood shows 150 in
        // negativeColor, 100 with 100 wood is normalColor, and -20 shows 20 in positiveColor.
        woodPriceElement.SetActive(_price is {woodPrice: not 0});
        if (_price.HasValue)
        {
            woodPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.woodPrice));
            woodPriceText.color = _price.Value.woodPrice > 0 ? (_price.Value.woodPrice > resources.Wood ? negativeColor : normalColor) : positiveColor;
        }
        
        stonePriceElement.SetActive(_price is {stonePrice: not 0});
        if (_price.HasValue)
        {
            stonePriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.stonePrice));
            stonePriceText.color = _price.Value.stonePrice > 0 ? (_price.Value.stonePrice > resources.Stone ? negativeColor : normalColor) : positiveColor;
        }
        
        ironPriceElement.SetActive(_price is {ironPrice: not 0});
        if (_price.HasValue)
        {
            ironPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.ironPrice));
            ironPriceText.color = _price.Value.ironPrice > 0 ? (_price.Value.ironPrice > resources.Iron ? negativeColor : normalColor) : positiveColor;
        }
        
        foodPriceElement.SetActive(_price is {foodPrice: not 0});
        if (_price.HasValue)
        {
            foodPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.foodPrice));
            foodPriceText.color = _price.Value.foodPrice > 0 ? (_price.Value.foodPrice > resources.Food ? negativeColor : normalColor) : positiveColor;
        }
        
        moneyPriceElement.SetActive(_price is {moneyPrice: not 0});
        if (_price.HasValue)
        {
            moneyPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.moneyPrice));
            moneyPriceText.color = _price.Value.moneyPrice > 0 ? (_price.Value.moneyPrice > resources.Money ? negativeColor : normalColor) : positiveColor;
        }
        
        peoplePriceElement.SetActive(_price is {peoplePrice: not 0});
        if (_price.HasValue)
        {
            peoplePriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.peoplePrice));
            // The people cost is checked against UnemployedCitizens.
            peoplePriceText.color = _price.Value.peoplePrice > 0 ? (_price.Value.peoplePrice > resources.UnemployedCitizens ? negativeColor : normalColor) : positiveColor;
        }
        
        soulsPriceElement.SetActive(_price is {soulsPrice: not 0});
        if (_price.HasValue)
        {
            soulsPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.soulsPrice));
            soulsPriceText.color = _price.Value.soulsPrice > 0 ? (_price.Value.soulsPrice > resources.Souls ? negativeColor : normalColor) : positiveColor;
        }
        
        // The four undead resources are refreshed only in an Undead faction mission and only for
        // assigned elements; otherwise those elements keep their previous state.
        if (GameState.Settings.missionConfiguration.faction == ScriptableObjectDefinitions.MissionConfiguration.GameFaction.Undead)
        {
            if (spiritPriceElement != null)
            {
                spiritPriceElement.SetActive(_price is
                    { spiritPrice: not 0 });
                if (_price.HasValue)
                {
                    spiritPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.spiritPrice));
                    spiritPriceText.color = _price.Value.spiritPrice > 0
                        ? (_price.Value.spiritPrice > resources.Spirit ? negativeColor : normalColor)
                        : positiveColor;
                }
            }
            
            if (bonesPriceElement != null)
            {
                bonesPriceElement.SetActive(_price is {bonesPrice: not 0});
                if (_price.HasValue)
                {
                    bonesPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.bonesPrice));
                    bonesPriceText.color = _price.Value.bonesPrice > 0
                        ? (_price.Value.bonesPrice > resources.Bones ? negativeColor : normalColor)
                        : positiveColor;
                }
            }
            
            if (allowancePriceElement != null)
            {
                allowancePriceElement.SetActive(_price is {allowancePrice: not 0});
                if (_price.HasValue)
                {
                    allowancePriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.allowancePrice));
                    allowancePriceText.color = _price.Value.allowancePrice > 0
                        ? (_price.Value.allowancePrice > resources.Allowance ? negativeColor : normalColor)
                        : positiveColor;
                }
            }

            if (spreaderPriceElement != null)
            {
                spreaderPriceElement.SetActive(_price is {spreaderPrice: not 0});
                if (_price.HasValue)
                {
                    spreaderPriceText.text = UtilityMethods.GetAbbreviatedNumber(Math.abs(_price.Value.spreaderPrice));
                    spreaderPriceText.color = _price.Value.spreaderPrice > 0
                        ? (_price.Value.spreaderPrice > resources.Spreader ? negativeColor : normalColor)
                        : positiveColor;
                }
            }
        }

        // Shown only when a price is stored and IsEmpty returns false; the single elements were
        // already toggled above.
        _priceContainer.gameObject.SetActive(_price.HasValue && !_price.Value.IsEmpty());
    }

    /// <summary>
    /// The stored price, texts and parent stay; IsShowing turns false, so refreshes with
    /// isInnerUpdate false are skipped.
    /// </summary>
    public void Hide()
    {
        _canvas.enabled = false;
    }

    /// <summary>
    /// Key labels come from PlayerInputManager.Instance.HotkeyStrings, indexed by each hotkey's
    /// HotkeyId.
    /// </summary>
    private string GetTitle(HintData hintData)
    {
        // Without a hotkey, or when its label is blank or whitespace, the plain title is returned.
        if (hintData.hotKey == null)
            return hintData.Tittle;
        
        string inputText =
            Systems.InputSystems.PlayerInputManager.Instance.HotkeyStrings[hintData.hotKey.HotkeyId];

        if (string.IsNullOrWhiteSpace(inputText))
            return hintData.Tittle;
        
        StringBuilder stringBuilder = new StringBuilder();

        stringBuilder.Append(hintData.Tittle);
        // The key label follows the title after a space, wrapped in a TextMeshPro color tag.
        stringBuilder.Append("<color=#BE756C> " + inputText + "</color>");
        
        if (hintData.hotKeyAdditional == null)
            return stringBuilder.ToString();
        
        inputText = Systems.InputSystems.PlayerInputManager.Instance.HotkeyStrings[hintData.hotKeyAdditional.HotkeyId];
        if (string.IsNullOrWhiteSpace(inputText))
            return stringBuilder.ToString();
        
        // The additional hotkey adds a second line with TitleAdditional and its own colored label;
        // if that label is blank, only the first line is returned and TitleAdditional is dropped.
        stringBuilder.AppendLine();
        stringBuilder.Append(hintData.TitleAdditional);
        stringBuilder.Append("<color=#BE756C> " + inputText + "</color>");

        return stringBuilder.ToString();
    }
}
