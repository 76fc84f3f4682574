/*
 * Fills a mouse tooltip from a HintData: a title with hotkey labels appended as colored rich text,
 * an optional description, and for market-mouse hints a row repeating the last market deal.
 * UpdateData only sets content, while Show and Hide only switch the canvas on and off, so a caller
 * refreshes content and visibility separately. After the content changes, the layout is rebuilt at
 * once so the description's preferred width is current before it decides whether the description's
 * layout element applies.
 */
using System;
using System.Text;
using TMPro;
using UI.HelpersStorage;
using UnityEngine;
using Utility;
using UI.New;
using Systems.GameStateSystems;
using Systems.InputSystems;
using Unity.Mathematics;
using UnityEngine.UI;

namespace UI
{
    public class MouseHint : MonoBehaviour
    {
        [SerializeField] private TMP_Text tittleText;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private LayoutElement _descriptionLayout;
        [SerializeField] private GameObject _market;
        [SerializeField] private Image _repeatDealToSellIcon;
        [SerializeField] private TMP_Text _repeatDealToSellText;
        [SerializeField] private Image _repeatDealToBuyIcon;
        [SerializeField] private TMP_Text _repeatDealToBuyText;
        public RectTransform rectTransform;

        /// <summary>
        /// True while the canvas is enabled, which only Show and Hide change here.
        /// </summary>
        public bool IsShowing => _canvas.enabled;
        
        /// <summary>
        /// Rewrites every text field and the market row but leaves visibility alone.
        /// </summary>
        public void UpdateData(HintData hintData)
        {
            tittleText.text = GetTitle(hintData);
            descriptionText.text = hintData.Description;
            // Empty description or title objects are deactivated so they take no space in the
            // rebuilt layout; the title check reads the text GetTitle produced, not the raw title.
            descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(hintData.Description));
            tittleText.gameObject.SetActive(!string.IsNullOrEmpty(tittleText.text));

            // When there is no market object or UIViewManager.IsUndead is set, this whole block is
            // skipped and the market row keeps whatever active state it had before.
            if (_market != null && !UIViewManager.IsUndead)
            {
                var isMarketMouseHint = hintData.type == HelpersStorage.HintType.MarketMouse;
                // A deal counts only when both amounts are positive; for example, sell 0 and buy 5
                // keeps the row hidden.
                var marketDealExist = GameState.CommonState.lastMarketDeal is { ValueToSell: > 0, ValueToBuy: > 0 };
                var showMarketRepeat = isMarketMouseHint && marketDealExist;
                if (_market != null)
                {
                    _market.SetActive(showMarketRepeat);
                }

                if (showMarketRepeat)
                {
                    _repeatDealToSellIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToSell, true);
                    _repeatDealToSellText.text = GameState.CommonState.lastMarketDeal.ValueToSell.ToString();
                    _repeatDealToBuyIcon.sprite = MarketPanel.GetResourceSprite(GameState.CommonState.lastMarketDeal.TypeToBuy, true);
                    _repeatDealToBuyText.text = GameState.CommonState.lastMarketDeal.ValueToBuy.ToString();
                }
            }
            
            // Forces the layout pass now so preferredWidth below reflects the text just assigned
            // rather than the previous frame's.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rectTransform);
            // The layout element is enabled only when the text's natural width exceeds the
            // element's preferred width (for example 420 against 300); for shorter text it is
            // disabled and its width setting stops applying.
            _descriptionLayout.enabled = descriptionText.preferredWidth > _descriptionLayout.preferredWidth;
        }

        public void Show(HintData hintData)
        {
            _canvas.enabled = true;
        }

        public void Hide()
        {
            _canvas.enabled = false;
        }

        /// <summary>
        /// Returns the plain title when there is no hotkey or its label is blank. A second line is
        /// added only when hotKeyAdditional is set, TitleAdditional is not blank and that label is
        /// not blank. A third label follows on the same line after a slash, for example "Build B"
        /// then a new line "Rotate R/T".
        /// </summary>
        private string GetTitle(HintData hintData)
        {
            if(hintData.hotKey == null) return hintData.Tittle;
            // HotkeyStrings is indexed by the hotkey's id, and the label comes back as the text
            // shown after the title.
            var text = PlayerInputManager.Instance.HotkeyStrings[hintData.hotKey.HotkeyId];
            if (String.IsNullOrWhiteSpace(text)) return hintData.Tittle;
            
            StringBuilder fullString = new StringBuilder();
            fullString.Append(hintData.Tittle);
            fullString.Append("<color=#A23615> " + text + "</color>");
            
            if (hintData.hotKeyAdditional == null || string.IsNullOrWhiteSpace(hintData.TitleAdditional))
            {
                return fullString.ToString();
            }
            
            text = PlayerInputManager.Instance.HotkeyStrings[hintData.hotKeyAdditional.HotkeyId];
            if (String.IsNullOrWhiteSpace(text)) return fullString.ToString();
            
            fullString.AppendLine();
            fullString.Append(hintData.TitleAdditional);
            fullString.Append("<color=#A23615> " + text + "</color>");
            
            if (hintData.hotKeySecondAdditional != null)
            {
                text = PlayerInputManager.Instance.HotkeyStrings[hintData.hotKeySecondAdditional.HotkeyId];
                fullString.Append("/");
                // Unlike the two earlier labels, this one gets no leading space, so it sits
                // directly after the slash.
                fullString.Append("<color=#A23615>" + text + "</color>");
            }

            return fullString.ToString();
        }
    }
}
