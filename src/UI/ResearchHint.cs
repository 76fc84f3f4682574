/*
 * Shows a tooltip for research items and shortcuts, positioned at the mouse. ShowShortcut fills
 * only the title, description and restrictions and hides the cost and time rows. ShowFull stores
 * the hint's price, fills the cost rows through UpdatePrice and formats the research time.
 * UpdatePrice can also be called from outside with isInnerUpdate false to recolor costs when
 * resources change, and it does nothing then while the tooltip is hidden. Each cost row appears
 * only for a nonzero amount, shows its absolute value, and is colored by sign and by whether the
 * available amount covers it. Both show methods rebuild the layout before aligning the tooltip, so
 * alignment uses the final size.
 */
using System;
using System.Linq;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UI.New;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI
{
    public class ResearchHint : MonoBehaviour
    {
        [SerializeField] private Canvas canvas;
        [SerializeField] private TMP_Text tittle;
        [SerializeField] private TMP_Text description;
        [SerializeField] private TMP_Text restrictionsText;
        [SerializeField] private TMP_Text woodPriceText;
        [SerializeField] private TMP_Text stonePriceText;
        [SerializeField] private TMP_Text ironPriceText;
        [SerializeField] private TMP_Text foodPriceText;
        [SerializeField] private TMP_Text moneyPriceText;
        [SerializeField] private TMP_Text peoplePriceText;
        [SerializeField] private TMP_Text soulsPriceText;
        [SerializeField] private TMP_Text spiritPriceText;
        [SerializeField] private TMP_Text bonesPriceText;
        [SerializeField] private TMP_Text timeText;
        [SerializeField] private GameObject woodPriceElement;
        [SerializeField] private GameObject stonePriceElement;
        [SerializeField] private GameObject ironPriceElement;
        [SerializeField] private GameObject foodPriceElement;
        [SerializeField] private GameObject moneyPriceElement;
        [SerializeField] private GameObject peoplePriceElement;
        [SerializeField] private GameObject soulsPriceElement;
        [SerializeField] private GameObject spiritPriceElement;
        [SerializeField] private GameObject bonesPriceElement;
        [SerializeField] private GameObject costPanelElement;
        [SerializeField] private GameObject timeElement;
        [SerializeField]public RectTransform rectTransform;

        /// <summary>
        /// negativeColor marks a cost larger than the amount available, normalColor an affordable
        /// cost, and positiveColor a negative price amount.
        /// </summary>
        public Color negativeColor;
        public Color normalColor;
        public Color positiveColor;

        /// <summary>
        /// Null means no price. It is set only by ShowFull and survives Hide, so a later
        /// UpdatePrice call uses the last full hint shown.
        /// </summary>
        private PriceBaseData? _price;

        /// <summary>
        /// Hides the cost and time rows but leaves _price as it was.
        /// </summary>
        public void ShowShortcut(HintData hintData)
        {
            woodPriceElement.SetActive(false);
            stonePriceElement.SetActive(false);
            ironPriceElement.SetActive(false);
            foodPriceElement.SetActive(false);
            moneyPriceElement.SetActive(false);
            peoplePriceElement.SetActive(false);
            soulsPriceElement.SetActive(false);
            costPanelElement.SetActive(false);
            timeElement.SetActive(false);

            tittle.text = hintData.Tittle;
            description.text = hintData.Description;
            restrictionsText.gameObject.SetActive(!string.IsNullOrEmpty(hintData.Restrictions));
            restrictionsText.text = hintData.Restrictions;
            canvas.enabled = true;

            // Rebuilt first so the size passed to AlignOnScreen matches the new text.
            ContentRebuilder.RebuildContent(rectTransform);

            UIViewManager.AlignOnScreen(rectTransform, Input.mousePosition);
        }

        public void ShowFull(HintData hintData, ResourcesContainer resources)
        {
            _price = hintData.price;
            
            UpdatePrice(resources, true);

            // Minutes is the minutes component of the span; for example, 754 seconds gives "12m
            // 34s", and any minutes component of 30 or more shows "~".
            var time = TimeSpan.FromSeconds(hintData.time);
            timeText.text = time.Minutes >= 30 ? "~" : string.Format("{0:00}m {1:00}s", time.Minutes, time.Seconds);

            // A time of zero or less hides the time row.
            timeElement.SetActive(hintData.time > 0);
            // The cost panel needs a price that is not just the default value with every field at
            // its default.
            costPanelElement.SetActive(_price.HasValue && !_price.Value.Equals(default(PriceBaseData)));
            
            tittle.text = hintData.Tittle;
            description.text = hintData.Description;
            restrictionsText.gameObject.SetActive(!string.IsNullOrEmpty(hintData.Restrictions));
            restrictionsText.text = hintData.Restrictions;
            canvas.enabled = true;

            ContentRebuilder.RebuildContent(rectTransform);

            UIViewManager.AlignOnScreen(rectTransform, Input.mousePosition);
        }

        public void Hide()
        {
            canvas.enabled = false;
        }

        /// <summary>
        /// The default of true lets ShowFull update while the canvas is still disabled; outside
        /// callers pass false so a hidden tooltip is left untouched.
        /// </summary>
        public void UpdatePrice(ResourcesContainer resources, bool isInnerUpdate = true)
        {
            if (!isInnerUpdate && !canvas.enabled)
            {
                return;
            }
            
            var researchState = GameState.ResearchesState;
            // When a research is selected (id 0 or above) but has made no progress, its configured
            // price is added to the resources compared below. For example, 50 wood plus a current
            // research price of 30 wood means a 70-wood cost shows as affordable.
            if (researchState.currentResearchId >= 0 && researchState.researchProgress <= 0f)
            {
                var researchItem = GameState.Settings.missionDifficultyConfiguration.researchConfig.researches.FirstOrDefault(setting => setting.researchSetting.id == researchState.currentResearchId);
                // A research id missing from the settings is logged, and the check goes on with
                // the resources unadjusted.
                if (researchItem == null)
                {
                    Debug.LogError($"Missing research item '{researchState.currentResearchId}' in settings");
                }
                else
                {
                    resources = resources.Increment(researchItem.researchSetting.price);
                }
            }

            // Each resource row follows the same pattern. The row is shown only for a nonzero
            // price; for example, woodPrice 40 with 25 wood shows "40" in negativeColor, and
            // woodPrice -10 shows "10" in positiveColor.
            woodPriceElement.SetActive(_price.HasValue && _price.Value.woodPrice != 0);
            if (_price.HasValue)
            {
                woodPriceText.text = math.abs(_price.Value.woodPrice).ToString();
                if (_price.Value.woodPrice > 0)
                {
                    woodPriceText.color = _price.Value.woodPrice > resources.Wood ? negativeColor : normalColor;
                }
                else
                {
                    woodPriceText.color = positiveColor;
                }
            }

            stonePriceElement.SetActive(_price.HasValue && _price.Value.stonePrice != 0);
            if (_price.HasValue)
            {
                stonePriceText.text = math.abs(_price.Value.stonePrice).ToString();
                if (_price.Value.stonePrice > 0)
                {
                    stonePriceText.color = _price.Value.stonePrice > resources.Stone ? negativeColor : normalColor;
                }
                else
                {
                    stonePriceText.color = positiveColor;
                }
            }

            ironPriceElement.SetActive(_price.HasValue && _price.Value.ironPrice != 0);
            if (_price.HasValue)
            {
                ironPriceText.text = math.abs(_price.Value.ironPrice).ToString();
                if (_price.Value.ironPrice > 0)
                {
                    ironPriceText.color = _price.Value.ironPrice > resources.Iron ? negativeColor : normalColor;
                }
                else
                {
                    ironPriceText.color = positiveColor;
                }
            }

            foodPriceElement.SetActive(_price.HasValue && _price.Value.foodPrice != 0);
            if (_price.HasValue)
            {
                foodPriceText.text = math.abs(_price.Value.foodPrice).ToString();
                if (_price.Value.foodPrice > 0)
                {
                    foodPriceText.color = _price.Value.foodPrice > resources.Food ? negativeColor : normalColor;
                }
                else
                {
                    foodPriceText.color = positiveColor;
                }
            }
            
            moneyPriceElement.SetActive(_price.HasValue && _price.Value.moneyPrice != 0);
            if (_price.HasValue)
            {
                moneyPriceText.text = math.abs(_price.Value.moneyPrice).ToString();
                if (_price.Value.moneyPrice > 0)
                {
                    moneyPriceText.color = _price.Value.moneyPrice > resources.Money ? negativeColor : normalColor;
                }
                else
                {
                    moneyPriceText.color = positiveColor;
                }
            }
            
            // The people cost is compared against unemployed citizens, not the whole population.
            peoplePriceElement.SetActive(_price.HasValue && _price.Value.peoplePrice != 0);
            if (_price.HasValue)
            {
                peoplePriceText.text = math.abs(_price.Value.peoplePrice).ToString();
                if (_price.Value.peoplePrice > 0)
                {
                    peoplePriceText.color = _price.Value.peoplePrice > resources.UnemployedCitizens ? negativeColor : normalColor;
                }
                else
                {
                    peoplePriceText.color = positiveColor;
                }
            }

            soulsPriceElement.SetActive(_price.HasValue && _price.Value.soulsPrice != 0);
            if (_price.HasValue)
            {
                soulsPriceText.text = math.abs(_price.Value.soulsPrice).ToString();
                if (_price.Value.soulsPrice > 0)
                {
                    soulsPriceText.color = _price.Value.soulsPrice > resources.Souls ? negativeColor : normalColor;
                }
                else
                {
                    soulsPriceText.color = positiveColor;
                }
            }

            // Spirit and bones rows are set only for the Undead faction; for other factions they
            // keep whatever state they already had.
            if (GameState.Settings.missionConfiguration.faction == MissionConfiguration.GameFaction.Undead)
            {
                spiritPriceElement.SetActive(_price.HasValue && _price.Value.spiritPrice != 0);
                if (_price.HasValue)
                {
                    spiritPriceText.text = math.abs(_price.Value.spiritPrice).ToString();
                    if (_price.Value.spiritPrice > 0)
                    {
                        spiritPriceText.color = _price.Value.spiritPrice > resources.Spirit ? negativeColor : normalColor;
                    }
                    else
                    {
                        spiritPriceText.color = positiveColor;
                    }
                }

                bonesPriceElement.SetActive(_price.HasValue && _price.Value.bonesPrice != 0);
                if (_price.HasValue)
                {
                    bonesPriceText.text = math.abs(_price.Value.bonesPrice).ToString();
                    if (_price.Value.bonesPrice > 0)
                    {
                        bonesPriceText.color = _price.Value.bonesPrice > resources.Bones ? negativeColor : normalColor;
                    }
                    else
                    {
                        bonesPriceText.color = positiveColor;
                    }
                }
            }
        }
    }
}
