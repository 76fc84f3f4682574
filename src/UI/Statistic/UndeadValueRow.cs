/*
 * Shows one row of an undead value panel: an icon, a count written as x plus the number, a value,
 * and a hint. Init keeps the hint's locale keys so OnLocalizationUpdate can rebuild the hint texts
 * from them whenever the language changes.
 */
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.UI;
using Utility;

namespace UI.Statistic
{
    public class UndeadValueRow : MonoBehaviour, ILocalizationUpdateHandler
    {
        [SerializeField] private TMP_Text _countText;
        [SerializeField] private TMP_Text _valueText;
        [SerializeField] private HintableElement _hintable;
        [SerializeField] private Image _icon;
        
        private string _hintTittleLocaleKey;
        private string _hintDescriptionLocaleKey;
        
        public void Init(Sprite icon, string hintTittleLocale, string hintDescriptionLocale)
        {
            _icon.sprite = icon;
            _hintTittleLocaleKey = hintTittleLocale;
            _hintDescriptionLocaleKey = hintDescriptionLocale;
            _hintable._constValue = false;

            // The hint text is filled right away, so the row has it before any language change.
            OnLocalizationUpdate();
        }
        
        public void SetData(UndeadValueData data)
        {
            _valueText.text = data.value.ToString();
            // For example, a count of 3 shows "x3".
            _countText.text = $"x{data.count}";
        }
        
        public void OnLocalizationUpdate()
        {
            // A new HintData is built on each call from the stored keys, replacing the previous
            // texts.
            _hintable.data = new HintData
            {
                Tittle = LocalizationStrings.GetObjectString(_hintTittleLocaleKey),
                Description = LocalizationStrings.GetObjectString(_hintDescriptionLocaleKey)
            };
        }
    }
}
