/*
 * Shows a preset's waves in a read-only popup. It builds one non-interactive wave row per wave
 * component and sums their unit and special-unit counts against the global sandbox limits. A Show
 * call for the definition already on view while the canvas is enabled does nothing; any other call
 * first destroys the old rows. Hide only disables the canvas, so the rows stay until the next
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UnityEngine;

namespace UI.Sandbox
{
    public class SandboxWavePresetInfo : MonoBehaviour
    {
        [SerializeField] 
        private Canvas _canvas;
        [SerializeField]
        private TMP_Text _name;
        [SerializeField]
        private TMP_Text _totalUnitText;
        [SerializeField]
        private TMP_Text _totalSpecialUnitText;
        [SerializeField]
        private Transform _itemsContainer;
        [SerializeField]
        private SandboxWaveItem _itemPrefab;
        [SerializeField]
        private Color _redColor;
        [SerializeField]
        private Color _normalColor;
        [SerializeField]
        private RectTransform _rectTransform;

        private List<SandboxWaveItem> _items = new List<SandboxWaveItem>();
        /// <summary>
        /// Holds the definition now on view; it is empty until the first Show.
        /// </summary>
        private SandboxPresetDefinition? _currentDefinition;

        private SandboxGlobalConfig sandboxGlobalConfig => GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;

        public void Show(SandboxPresetDefinition presetDefinition)
        {
            // The value comparison skips rebuilding when the same preset is shown again. After
            // Hide, the disabled canvas forces a rebuild.
            if (this._canvas.enabled && this._currentDefinition.HasValue &&
                this._currentDefinition.Value.Equals(presetDefinition))
            {
                return;
            }

            this.Clear();
            this._items = new List<SandboxWaveItem>();
            foreach (var waveComponent in presetDefinition.waveComponents)
            {
                var item = Instantiate(this._itemPrefab, this._itemsContainer);
                item.InitNotInteractable(waveComponent, this._redColor, this._normalColor);
                this._items.Add(item);
            }

            this._canvas.enabled = true;
            this._name.text = LocalizationStrings.GetUIString(presetDefinition.presetName);
            int totalEnemies = this.GetTotalNumberOfEnemies();
            int totalSpecialEnemies = this.GetTotalNumberOfSpecialEnemies();
            // The check uses >=, so a total exactly at the limit is already shown in red, as in
            // 30/30.
            bool reachedLimitTotal = totalEnemies >= sandboxGlobalConfig.maxEnemyUnits;
            bool reachedLimitSpecials = totalSpecialEnemies >= sandboxGlobalConfig.maxEnemySpecialsUnits;
            this._totalUnitText.text = $"{totalEnemies}/{sandboxGlobalConfig.maxEnemyUnits}";
            this._totalSpecialUnitText.text = $"{totalSpecialEnemies}/{sandboxGlobalConfig.maxEnemySpecialsUnits}";
            this._totalUnitText.color = reachedLimitTotal ? this._redColor : this._normalColor;
            this._totalSpecialUnitText.color = reachedLimitSpecials ? this._redColor : this._normalColor;
            ContentRebuilder.RebuildContent(this._rectTransform);
            ContentRebuilder.RedrawGraphics(this.transform);
            this._currentDefinition = presetDefinition;
        }

        private int GetTotalNumberOfEnemies()
        {
            return this._items.Sum(i => i.GetUnitCount());
        }

        private int GetTotalNumberOfSpecialEnemies()
        {
            return this._items.Sum(i => i.GetSpecialUnitCount());
        }
        
        public void Hide()
        {
            _canvas.enabled = false;
        }

        private void Clear()
        {
            foreach (var sandboxWaveItem in this._items)
            {
                sandboxWaveItem.Clear();
                // Destroy only takes effect at the end of the frame, so each row is moved out of
                // the container first. That way the old rows are gone from the layout before the
                // new rows are built in the same frame.
                sandboxWaveItem.transform.SetParent(this.transform.root);
                Destroy(sandboxWaveItem.gameObject);
            }

            this._items.Clear();
        }
    }
}
