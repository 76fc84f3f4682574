/*
 * Shows population and worker statistics from GameState and keeps a reorderable list of
 * citizen-type rows in step with the WorkersPriorityBuffer on a singleton ECS entity. StartInit
 * has to run first: it finds that entity, builds one row per buffer element and copies the buffer
 * into _priority. Game-state updates and language changes go through UpdateStatistic, which
 * refreshes texts and row counts, moves rows between the visible and hidden wrappers as citizen
 * types become available or unavailable, and rewrites the priorities when that changed. Rows call
 * ProcessRowElementDragReorder while dragged and FinishRowElementDrag when dropped, which writes
 * the row order back to the entity buffer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using TMPro;
using UI;
using UI.InterfacesStorage;
using UnityEngine;
using UnityEngine.EventSystems;
using Utility;
using Utility.EnumsStorage;
using Unity.Collections;
using Unity.Entities;

namespace DefaultNamespace
{
    public class WorkPriorityPanel : SnapablePanel, IGameStateUpdateConsumer, IPointerDownHandler, ILocalizationUpdateHandler
    {
        /// <summary>
        /// Vertical step between row slots: row i sits at anchored Y of -i * 43, and half of it is
        /// the distance a dragged row must travel before it changes slot.
        /// </summary>
        public const float STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN = 43f;
        public const float STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN_HALF = 21.5f;
        
        /// <summary>
        /// Every Type found in the priority buffer needs an entry here, or the dictionary lookup in
        /// StartInit throws.
        /// </summary>
        private static readonly Dictionary<CitizenType, string> _citizenTypeLocaleKeys = new Dictionary<CitizenType, string>()
        {
            {CitizenType.Unemployed, "citizen_type_unemployed" },
            {CitizenType.Forester, "citizen_type_forester" },
            {CitizenType.Builder, "citizen_type_builder" },
            {CitizenType.Gravedigger, "citizen_type_gravedigger" },
            {CitizenType.Woodcutter, "citizen_type_woodcutter" },
            {CitizenType.Steelmaker, "citizen_type_steelmaker" },
            {CitizenType.SoulBlacksmith, "citizen_type_soulblacksmith" },
            {CitizenType.Farmer, "citizen_type_farmer" },
            {CitizenType.Fisher, "citizen_type_fisher" },
            {CitizenType.InnKeeper, "citizen_type_innkeeper" },
            {CitizenType.WorkShopWorker, "citizen_type_workshopworker" },
            {CitizenType.StoneCutter, "citizen_type_stonecutter" },
            {CitizenType.Doctor, "citizen_type_doctor" },
            {CitizenType.Researcher, "citizen_type_researcher" },
            {CitizenType.BerryPicker, "citizen_type_berrypicker" },
        };
        
        [SerializeField] private TMP_Text _unemployedCount;
        [SerializeField] private TMP_Text _population;
        [SerializeField] private TMP_Text _populationMax;
        [SerializeField] private TMP_Text _populationGrowth;
        [SerializeField] private TMP_Text _armyUnitsCount;
        [SerializeField] private TMP_Text _workerCount;
        [SerializeField] private TMP_Text _inTrainingCount;
        [SerializeField] private GameObject _draggableRowsWrapper;
        [SerializeField] private GameObject _hiddenRowsWrapper;
        [SerializeField] private StatisticDraggableRow _draggableRowItemPrefab;

        private Dictionary<CitizenType, StatisticDraggableRow> _draggableRowsItems;
        /// <summary>
        /// Last availability seen per citizen type, so rows are moved only when it flips.
        /// </summary>
        private Dictionary<CitizenType, bool> _lastState;
        /// <summary>
        /// Managed copy of the priority buffer; its slot order is the priority order that
        /// SetPriorityBufferData writes back.
        /// </summary>
        private WorkersPriorityBuffer[] _priority;
        private List<CitizenType> _types;
        private EntityQuery _workerPriorityQuery;
        private Entity _workerPriorityEntity;
        private int _activeCount;
        private bool _hasChanges;
        
        public int ActiveCount => _activeCount;

        private DynamicBuffer<WorkersPriorityBuffer> GetPriorityBufferData()
        {
            return World.DefaultGameObjectInjectionWorld.EntityManager.GetBuffer<WorkersPriorityBuffer>(_workerPriorityEntity, false);
        }

        private void SetPriorityBufferData()
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var priorityBuffer = entityManager.GetBuffer<WorkersPriorityBuffer>(_workerPriorityEntity, false);
            // Replaces the whole entity buffer with _priority so its element order matches the
            // rows.
            priorityBuffer.Clear();
            priorityBuffer.CopyFrom(_priority);
        }

        public void StartInit()
        {
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            _workerPriorityEntity = Utility.ManualQueryCache.GetOrCacheQuery(entityManager, typeof(WorkersPriorityBuffer))
                .GetSingletonEntity();
            _draggableRowsItems = new Dictionary<CitizenType, StatisticDraggableRow>();
            _lastState = new Dictionary<CitizenType, bool>();
            
            // Enum.GetValues returns values sorted by their numeric value, so RemoveAt(0) drops
            // the lowest one; UpdateStatistic looks each remaining type up in _draggableRowsItems,
            // so each needs a row built from the buffer.
            _types = ((CitizenType[])Enum.GetValues(typeof(CitizenType))).Cast<CitizenType>().ToList();
            _types.RemoveAt(0);
            
            var draggableWrapperRect = _draggableRowsWrapper.GetComponent<RectTransform>();
            var i = 0;
            var priorityBuffer = GetPriorityBufferData();
            foreach (var element in priorityBuffer)
            {
                var obj = Instantiate(_draggableRowItemPrefab, _draggableRowsWrapper.transform);
                obj.Init(_citizenTypeLocaleKeys[element.Type], 0, this, draggableWrapperRect);
                // Rows are stacked top-down in buffer order, so the third element lands at Y -86.
                obj.GetComponent<RectTransform>().anchoredPosition = new Vector2(obj.GetComponent<RectTransform>().anchoredPosition.x, -i * STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN);
                _draggableRowsItems.Add(element.Type, obj);
                // All rows start as visible; CheckRowShowHide later moves those whose type is not
                // available.
                _lastState.Add(element.Type, true);
                i++;
            }
            
            _activeCount = _draggableRowsItems.Count;
            _priority = priorityBuffer.ToNativeArray(Allocator.Temp).ToArray();
            
            UpdateStatistic();
        }

        private void UpdateStatistic()
        {
            _unemployedCount.text = GameState.CommonState.unemployedValue.ToString();
            _population.text = $"{GameState.CommonState.populationValue}/{GameState.CommonState.populationMaxValue}";
            _populationMax.text = GameState.CommonState.populationMaxValue.ToString();
            _populationGrowth.text = $"{Math.Round(GameState.CommonState.totalBirthRate,2)} {LocalizationStrings.GetUIString("statistic_panel_per_day")}";
            
            _armyUnitsCount.text = GameState.CommonState.armyUnitsCount.ToString();
            _workerCount.text = GameState.CommonState.workerCount.ToString();
            _inTrainingCount.text = GameState.CommonState.inTrainingCount.ToString();
            
            // Before StartInit has run, only the text fields are refreshed.
            if (_types == null) return;
            foreach (var type in _types)
            {
                _draggableRowsItems[type].UpdateValue(GameState.WorkersCountByTypes[(byte)type]);
            }
            
            CheckPriorityList();
            
            // Relayout and a priority write happen only when CheckPriorityList moved a row between
            // wrappers.
            if (!_hasChanges) return;
            
            _hasChanges = false;
            ProcessRowElementDragReorder();
            RefreshRowElementPriority();
        }

        public void FinishRowElementDrag()
        {
            ProcessRowElementDragReorder();
            RefreshRowElementPriority();
        }

        public void ProcessRowElementDragReorder()
        {
            // Snaps each row not being dragged to the slot of its current sibling index, so rows
            // that a dragged row passes make room for it; hidden rows are laid out the same way
            // inside their own wrapper.
            foreach (var pair in _draggableRowsItems.Values)
            {
                if (pair.InDrag) continue;
                var newsiblingIndex = pair.SiblingIndex;
                pair.RectTransform.anchoredPosition = new Vector2(pair.RectTransform.anchoredPosition.x, -newsiblingIndex * STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN);
            }
        }

        private void RefreshRowElementPriority()
        {
            var count = 0;
            _activeCount = 0;
            // Visible rows write their type into _priority at their sibling index and count toward
            // ActiveCount, which bounds how far a row can be dragged.
            foreach (var pair in _draggableRowsItems)
            {
                if (pair.Value.Visible)
                {
                    var index = pair.Value.SiblingIndex;
                    var priority = _priority[index];
                    priority.Type = pair.Key;
                    _priority[index] = priority;
                    pair.Value.RectTransform.anchoredPosition = new Vector2(pair.Value.RectTransform.anchoredPosition.x, -index * STATISTIC_DRAGGABLE_ROW_HEIGHT_WITH_MARGIN);
                    _activeCount++;
                    count++;
                }
            }
            foreach (var pair in _draggableRowsItems)
            {
                if (!pair.Value.Visible)
                {
                    // Hidden rows follow all visible ones: with 3 visible rows and hidden rows at
                    // sibling indices 0 and 1, the hidden types land in slots 3 and 4. This relies
                    // on the rows in each wrapper having indices 0 to n-1 and on _priority holding
                    // a slot for every row.
                    var index = count + pair.Value.SiblingIndex;
                    var priority = _priority[index];
                    priority.Type = pair.Key;
                    _priority[index] = priority;
                }
            }
            
            SetPriorityBufferData();
        }
        
        public void GameStateUpdateConsume()
        {
            // Only unit, building or population changes refresh the panel.
            if (GameState.UpdateFlag.HasAnyFlags(GameStateUpdateFlag.Units | GameStateUpdateFlag.Buildings |
                                                 GameStateUpdateFlag.Population))
            {
                UpdateStatistic();
                
            }
        }

        private void CheckPriorityList()
        {
            if (_lastState == null) return;
            foreach (var pair in _types)
            {
                CheckRowShowHide(pair);
            }
        }
        
        private void CheckRowShowHide(CitizenType type)
        {
            // Availability is read by the type's byte value and compared with the last value seen.
            var isShow = GameState.WorkersTypesAvailability[(byte)type];
            if (_lastState[type] == isShow) return;
            
            _hasChanges = true;
            _lastState[type] = isShow;
            
            if (!isShow)
            {
                HideRow(type);
            }
            else
            {
                ShowRow(type);
            }
        }

        private void HideRow(CitizenType type)
        {
            var item = _draggableRowsItems[type];
            // Hidden rows move under a separate wrapper, so the sibling indices in the draggable
            // wrapper count only visible rows.
            item.transform.SetParent(_hiddenRowsWrapper.transform);
            item.Hide();
        }

        private void ShowRow(CitizenType type)
        {
            var item = _draggableRowsItems[type];
            // SetParent places the row after the wrapper's existing children, so a row shown again
            // joins the end of the visible list.
            item.transform.SetParent(_draggableRowsWrapper.transform);
            item.Show();
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            base.OnBeginDrag(eventData);
            
            // Sets the inherited _dragBlocked flag whenever any row is hovered or being dragged;
            // OnPointerDown sets it the same way when the press starts.
            _dragBlocked = _draggableRowsItems.Values.Any(a => a.Hovered || a.InDrag);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            _dragBlocked = _draggableRowsItems.Values.Any(a => a.Hovered || a.InDrag);
        }

        public void OnLocalizationUpdate()
        {
            // Refreshes the localized per-day text along with the others; row labels update
            // through their own handler.
            UpdateStatistic();
        }
    }
}
