/*
 * Builds one editable or read-only row of a sandbox enemy wave: an attack side plus a grid of unit
 * items, each holding a prefab id and a count. Init wires the row to its waves panel and faction
 * picker. The picker hands chosen ids to TryCreateGroupOfUnitItems, which adds items within the
 * limits worked out by GetMaxCountForID. Item callbacks report count changes and removals back to
 * the waves panel, which calls UpdateItemsView to recolour rows that hit their cap.
 * InitNotInteractable instead fills a read-only copy from preset data and never sets the waves
 * panel, so the editing methods need Init first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Audio;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.ConfigOverrides;
using Systems;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;

namespace UI.Sandbox
{
    public class SandboxWaveItem : MonoBehaviour, ILocalizationUpdateHandler
    {
        [SerializeField] 
        private SandboxUnitUIItem _unitUIItemPrefab;
        [SerializeField] 
        private SandBoxOption _sideOption;
        [SerializeField]
        private Transform _unitItemsGrid;
        [SerializeField]
        private Button _addUnitButton;
        [SerializeField]
        private TMP_Text _side;

        private SandboxUnitFactionPanel _unitFactionPanel;
        private SandboxWavesPanel _wavesPanel;
        private List<SandboxUnitUIItem> _unitItems = new List<SandboxUnitUIItem>();
        private Color _redColor, _normalColor;

        private bool _noEdit;

        /// <summary>
        /// Option index 0 maps to side value 0 and index n maps to the bit 1 &lt;&lt; n, so index 2
        /// gives 4; the order of the option keys in Init must match these bits.
        /// </summary>
        public WaveSide WaveSide => (WaveSide)(byte)(_sideOption.value > 0 ? 1 << _sideOption.value : 0);

        public void Init(WaveSide side, SandboxWavesPanel wavesPanel, SandboxUnitFactionPanel armyPanel, Color redColor, Color normalColor)
        {
            _redColor = redColor;
            _normalColor = normalColor;
            _sideOption.Init(new List<string>
            {
                "menu_sandbox_wavewindow_attack_side_option_random",
                "menu_sandbox_wavewindow_attack_side_option_north",
                "menu_sandbox_wavewindow_attack_side_option_east",
                "menu_sandbox_wavewindow_attack_side_option_west",
                "menu_sandbox_wavewindow_attack_side_option_south",
            });
            // Inverse of WaveSide: the base-2 log turns the side bit back into an option index, so
            // a side value of 8 selects option 3.
            _sideOption.value = (int)Mathf.Log((int) side,2);

            _wavesPanel = wavesPanel;
            _unitFactionPanel = armyPanel;
            // Rebuilt at once so the panel's layout takes in the newly added row.
            ContentRebuilder.RebuildContent(_wavesPanel.transform as RectTransform);
        }

        public void InitNotInteractable(SandboxPresetWaveComponent data, Color redColor, Color normalColor)
        {
            // Stays empty when data.side matches none of the cases, so the label then shows only
            // its prefix.
            var side = "";
            _redColor = redColor;
            _normalColor = normalColor;
            switch (data.side)
            {
                case WaveSide.Random:
                    side = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side_option_random");
                    break;
                case WaveSide.North:
                    side = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side_option_north");
                    break;
                case WaveSide.East:
                    side = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side_option_east");
                    break;
                case WaveSide.West:
                    side = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side_option_west");
                    break;
                case WaveSide.South:
                    side = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side_option_south");
                    break;
            }

            _side.text = LocalizationStrings.GetUIString("menu_sandbox_wavewindow_attack_side") + side;
            foreach (var item in data.units)
            {
                // Read-only items get no callbacks, so they never reach the waves panel, which
                // stays unset on this path.
                var unitWaveItem = Instantiate(_unitUIItemPrefab, _unitItemsGrid);
                unitWaveItem.InitNotInteractable(item.prefabId, item.count);
                _unitItems.Add(unitWaveItem);
            }
        }

        public int GetUnitsInWaveCount()
        {
            return _unitItems.Count;
        }

        public WaveUnitsData[] GetUnitsInWave()
        {
            var waveData = new WaveUnitsData[_unitItems.Count];
            for (int i = 0; i < waveData.Length; i++)
            {
                waveData[i] = new WaveUnitsData
                {
                    prefab = _unitItems[i].prefabId,
                    count = _unitItems[i].Count
                };
            }
            return waveData;
        }

        private void CreateUnitItem(SandboxInitialArmyItem data, int sibling = 1, bool withUpdate = true)
        {
            var item = Instantiate(_unitUIItemPrefab, _unitItemsGrid);
            // The remove, cap and change callbacks let the item delete itself, bound its own count
            // by GetMaxCountForID, and tell the panel about edits.
            item.Init(data.prefabId, data.count, RemoveUnitWithId, GetMaxCountForID,
                () =>
                {
                    _wavesPanel.UpdateView();
                    _wavesPanel.OnChange();
                });
            _unitItems.Add(item);
            // Sibling indices start at 1, so new items are placed after whatever child holds index
            // 0.
            item.transform.SetSiblingIndex(sibling);
            // Batch callers pass false and call UpdateView once after the loop.
            if (withUpdate)
            {
                _wavesPanel.UpdateView();
            }
        }

        /// <summary>
        /// Works out the largest count item id may hold. Take the panel's free enemy total for this
        /// wave, less the units of all other ids here (GetUnitCount leaves id out), clamped at 0:
        /// with 20 free and 15 of other ids, the cap is 5. For special units, the same is done with
        /// the special pool, and the smaller result wins.
        /// </summary>
        private int GetMaxCountForID(int id)
        {
            int count = _wavesPanel.GetAvailableNumberOfEnemiesForItem(this);
            count = Mathf.Clamp(count - GetUnitCount(id), 0, count);
            if (GameState.IsUnitSpecial(id))
            {
                int specialCount = _wavesPanel.GetAvailableNumberOfSpecialEnemiesForItem(this);
                specialCount = Mathf.Clamp(specialCount - GetSpecialUnitCount(id), 0, specialCount);
                count = Math.Min(count, specialCount);
            }

            return count;
        }
        public void RemoveUnitWithId(int id)
        {
            // First throws if no item has this id, so callers must pass an id that is in the wave.
            var unit = _unitItems.First(i => i.prefabId == id);
            _unitItems.Remove(unit);
            unit.Clear();
            Destroy(unit.gameObject);
            _wavesPanel.UpdateView();
            _wavesPanel.OnChange();
        } 

        public void SetAddButtonInteractableState(bool value)
        {
            _addUnitButton.interactable = value;
        }

        public void AddUnit()
        {
            _unitFactionPanel.Show(GetDisabledAndUsedUnits(), TryCreateGroupOfUnitItems);
            AudioManager.PlayUISound(UIAudioEvent.Click);
        }

        /// <summary>
        /// Used ids are appended without removing duplicates, so an id can appear twice when it is
        /// both used and at its cap.
        /// </summary>
        public int[] GetDisabledAndUsedUnits()
        {
            var disabledUnits = GetDisabledUnits().ToList();
            disabledUnits.AddRange(_unitItems.Select(i => i.prefabId));
            return disabledUnits.ToArray();
        }

        /// <summary>
        /// Collects ids that can take no more units, from this wave's items and from every
        /// configured enemy army set, so the picker can grey them out.
        /// </summary>
        public int[] GetDisabledUnits()
        {
            var disabledUnits = _unitItems
                .Select(i => i.prefabId)
                .Where(id => GetMaxCountForID(id) == 0)
                .ToList();

            var globalConfig = GameState.DefaultSettings.сommonConfiguration.globalSandboxConfig;
            var armySets = globalConfig.availableEnemyArmy;
            for (int i = 0; i < armySets.Length; i++)
            {
                var units = armySets[i].units;
                for (var j = 0; j < units.Length; j++)
                {
                    var unit = units[j];
                    if (GetMaxCountForID(unit.prefabId) == 0 && !disabledUnits.Contains(unit.prefabId))
                    {
                        disabledUnits.Add(unit.prefabId);
                    }
                }
            }

            return disabledUnits.Distinct().ToArray();
        }
       
        /// <summary>
        /// Each id with room gets a new item of count 1, placed in order. Every new item raises
        /// GetUnitCount, so later ids in the same call may find no room left and be skipped. A wave
        /// that ends up with no units removes itself from the panel.
        /// </summary>
        public void TryCreateGroupOfUnitItems(int[] ids)
        {
            int sibling = 1;
            for (int i = 0; i < ids.Length; i++)
            {
                int id = ids[i];
                if (GetMaxCountForID(id) > 0)
                {
                    CreateUnitItem(new SandboxInitialArmyItem{prefabId = id, count = 1}, sibling, false);
                    sibling++;
                }
            }

            if (GetUnitCount() == 0)
            {
                Remove();
            }
            else
            {
                _wavesPanel.UpdateView();
            }
            _wavesPanel.OnChange();
        }

        /// <summary>
        /// Like the id overload, but each count is cut down to its cap, so a preset asking for 10
        /// with a cap of 4 gets 4. It does not update or notify the panel, and it returns true if
        /// the wave holds any items, including ones that were already there.
        /// </summary>
        public bool TryCreateGroupOfUnitItems(SandboxPresetWaveUnit[] presetWaveUnits)
        {
            int sibling = 1;
            for (int i = 0; i < presetWaveUnits.Length; i++)
            {
                var item = presetWaveUnits[i];
                int id = item.prefabId;
                int maxCount = GetMaxCountForID(id);
                if (maxCount > 0)
                {
                    int count = Math.Min(maxCount, item.count);
                    CreateUnitItem(new SandboxInitialArmyItem{prefabId = id, count = count}, sibling, false);
                    sibling++;
                }
            }

            return  _unitItems.Count > 0;
        }
      
        public void Clear()
        {
            foreach (var unitItem in _unitItems)
            {
                unitItem.Clear();
                Destroy(unitItem.gameObject);
            }
            _unitItems.Clear();
        }

        public void Remove()
        {
            _wavesPanel.RemoveItem(this);
        }

        public void UpdateItemsView()
        {
            foreach (SandboxUnitUIItem unitItem in _unitItems)
            {
                int maxCountForID = GetMaxCountForID(unitItem.prefabId);
                // An item turns red once its count reaches its cap, so a count of 5 against a cap
                // of 5 is red.
                unitItem.SetColor((maxCountForID - unitItem.Count <= 0) ? _redColor : _normalColor);
            }

            // The rebuild is delayed five frames. The null check uses Unity's destroyed-object
            // equality, so a row destroyed in the meantime is skipped.
            UIUpdater.CreateDelayedTaskForFrames(delegate
            {
                if (this != null)
                {
                    ContentRebuilder.RebuildContent(base.transform as RectTransform);
                }
            }, 5);
        }
        /// <summary>
        /// Sums item counts, leaving out items whose prefab id equals exeptId; GetMaxCountForID
        /// passes the id it is checking.
        /// </summary>
        public int GetUnitCount(int exeptId = -1)
        {
            return _unitItems.Where(i => i.prefabId != exeptId).Sum(i => i.Count);
        }

        public int GetSpecialUnitCount(int exeptId = -1)
        {
            return _unitItems.Where(i => i.prefabId != exeptId && GameState.IsUnitSpecial(i.prefabId)).Sum(i => i.Count);
        }

        public void UnselectInputFields()
        {
            foreach (SandboxUnitUIItem unitItem in _unitItems)
            {
                unitItem.StopEdit();
            }
        }
        
        public void OnLocalizationUpdate()
        {
        }
    }
}
