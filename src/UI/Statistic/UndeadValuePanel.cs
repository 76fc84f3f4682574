/*
 * Lists undead units, and the buildings they spread, with their share of one undead value: the
 * army allowance when _isAllowance is set, the spreader value otherwise. StartInit walks every
 * shop item in the mission's unit shop chains. It makes a row for each unit prefab whose matching
 * price is nonzero, and on spreader panels an extra row for the building a cursed-ground spreader
 * creates. GameStateUpdateConsume refreshes the totals and every row when the units flag is
 * raised. StartInit must run first, since it creates the row map.
 */
using System.Collections.Generic;
using System.Linq;
using DefaultNamespace;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Utility;

namespace UI.Statistic
{
    public class UndeadValuePanel : SnapablePanel, IGameStateUpdateConsumer, IPointerDownHandler, ILocalizationUpdateHandler
    {
        [SerializeField] private TMP_Text _valueText;
        [SerializeField] private TMP_Text _currentValueText;
        [SerializeField] private TMP_Text _maxValueText;
        [SerializeField] private UndeadValueRow _rowItemPrefab;
        [SerializeField] private Transform _rowItemsContainer;
        [SerializeField] private bool _isAllowance;

        /// <summary>
        /// Keys are unit ids, plus spread building ids on spreader panels; Add throws if the same
        /// id comes up twice across the shops.
        /// </summary>
        private Dictionary<int, UndeadValueRow> _rowItemsById;


        public void StartInit()
        {
            _rowItemsById = new Dictionary<int, UndeadValueRow>();

            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            foreach (UnitsShopChain unitsShopChain in GameState.Settings.missionDifficultyConfiguration.unitsShopConfig
                         .unitShopChains)
            foreach (UnitsShop unitsShop in unitsShopChain.unitShops)
            foreach (global::Components.Structs.UnitsShopItemData unitsShopItemData in unitsShop.unitShopItems)
            {
                Entity unitPrefab = GameState.PrefabsMap[unitsShopItemData.UnitId];
                // Units without a PriceBase component get no row.
                if (entityManager.HasComponent<global::Components.PriceBase>(unitPrefab))
                {
                    if (_isAllowance)
                    {
                        // An allowance panel skips units whose allowance price is zero; a spreader
                        // panel skips units whose spreader price is zero.
                        if (entityManager.GetComponentData<global::Components.PriceBase>(unitPrefab)
                                .Value().allowancePrice == 0) continue;
                    }

                    if (!_isAllowance)
                    {
                        if (entityManager.GetComponentData<global::Components.PriceBase>(unitPrefab)
                                .Value().spreaderPrice == 0) continue;
                    }

                    UndeadValueRow item = Instantiate(_rowItemPrefab, _rowItemsContainer);
                    item.Init(
                        GameState.ObjectsUIDataMap[unitsShopItemData.UnitId].Icon,
                        GameState.ObjectsUIDataMap[unitsShopItemData.UnitId].Name,
                        GameState.ObjectsUIDataMap[unitsShopItemData.UnitId].Description);
                    _rowItemsById.Add(unitsShopItemData.UnitId, item);

                    // Spreading units also list their spread building, and only on the spreader
                    // panel.
                    if (!_isAllowance && entityManager.HasComponent<global::Components.CursedGroundSpreader>(unitPrefab))
                    {
                        int buildingId;
                        global::Components.CursedGroundSpreader componentData = entityManager
                            .GetComponentData<global::Components.CursedGroundSpreader>(unitPrefab);
                        buildingId = componentData.Value.Value.spreadBuilding;

                        item = Instantiate(_rowItemPrefab, _rowItemsContainer);
                        item.Init(
                            GameState.ObjectsUIDataMap[buildingId].Icon,
                            GameState.ObjectsUIDataMap[buildingId].Name,
                            GameState.ObjectsUIDataMap[buildingId].Description);
                        _rowItemsById.Add(buildingId, item);
                    }
                }
            }

            if (!_isAllowance)
            {
                // After five frames, this shifts the spreader panel down by the preferred height
                // of the first other UndeadValuePanel found, so it sits below the allowance panel.
                UI.New.UIUpdater.CreateDelayedTaskForFrames(() =>
                {
                    UndeadValuePanel allowancePanel = Object.FindObjectsOfType<UndeadValuePanel>().First(p => p != this);
                    LayoutGroup layout = allowancePanel.GetComponent<LayoutGroup>();
                    RectTransform rt = gameObject.GetComponent<RectTransform>();
                    rt.anchoredPosition += ((Vector2.down * layout.preferredHeight));
                }, 5);
            }

            // The container is rebuilt so the new rows are laid out immediately.
            ContentRebuilder.RebuildContent(transform);
        }

        public void GameStateUpdateConsume()
        {
            // Refreshes happen only on updates that carry the units flag.
            if (GameStateUpdateTasksUtility.HasAnyFlags(GameState.UpdateFlag, GameStateUpdateFlag.Units))
            {
                UpdateStatistic();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnLocalizationUpdate()
        {
        }

        private void UpdateStatistic()
        {
            int value = _isAllowance ? GameState.CommonState.undeadArmyAllowance : GameState.CommonState.undeadSpreader;
            int maxValue = _isAllowance ? GameState.CommonState.undeadArmyMaxAllowance : GameState.CommonState.undeadMaxSpreader;
            // The current value, the maximum and the per-id data all come from the allowance or
            // the spreader source, chosen by the same flag.
            NativeParallelHashMap<int, UndeadValueData> dataById = _isAllowance ? GameState.AllowanceDataByIdMap : GameState.SpreaderDataByIdMap;
            
            // For example, a value of 7 with a maximum of 20 shows "7/20".
            _valueText.text = $"{value}/{maxValue}";
            _maxValueText.text = $"{maxValue}";
            _currentValueText.text = $"{value}";

            foreach (var rowPair in _rowItemsById)
            {
                UndeadValueRow row = rowPair.Value;
                // A row with no entry gets a new UndeadValueData, so it shows that object's
                // defaults instead of its previous numbers.
                UndeadValueData data = dataById.ContainsKey(rowPair.Key) ? dataById[rowPair.Key] : new UndeadValueData();
                row.SetData(data);
            }
        }
    }
}
