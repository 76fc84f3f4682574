/*
 * Grid of tower slot elements for the selected tower. Init caches the canvas and each element's
 * world position, then initializes the elements. Show marks which cells are usable and fills them
 * from GameState according to the tower size. Drags from an element come back through
 * Swap(Vector2, Vector2), which maps both points to the nearest cells and queues a
 * TowerSwitchPlace player action with the two slots' data indices packed together, while clicks
 * queue other player actions. Every change to the tower is queued on
 * UIInputHandler.PlayerActionContainer rather than applied here.
 */
using System;
using System.Linq;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using Systems.InputSystems.PlayerActionGroups;
using Unity.Mathematics;
using UnityEngine;

namespace UI.New
{
    public class TowerPlacesPanel : MonoBehaviour, IResolutionUpdateHandler, ITowerPanel
    {
        [SerializeField] private Canvas _canvas;
        [SerializeField] private TowerPlaceElement[] _placeElements;
        [SerializeField] private int _rowCount;
        [SerializeField] private int _colCount;
        /// <summary>
        /// World positions of the elements, in the same order, used for nearest-cell lookups.
        /// </summary>
        private Vector2[] _cellPositions;
        /// <summary>
        /// Which cells may take part in a swap; each Show rewrites it.
        /// </summary>
        private bool[] _cellAvailableStatuses;


        /// <summary>
        /// False makes the elements clamp drags to the area below the panel's position rather than
        /// around it.
        /// </summary>
        public bool IsCustomPlaces => false;

        public void Init()
        {
            _canvas = GetComponent<Canvas>();
            _cellPositions = new Vector2[_placeElements.Length];
            // Positions are read here once, then again after each resolution change.
            FillCellPositions();
            _cellAvailableStatuses = new bool[_placeElements.Length];
            foreach (var placeElement in _placeElements)
            {
                placeElement.Init();
            }
        }

        public void Show()
        {
            _canvas.enabled = true;
            var towerPlacesData = GameState.SelectedTowerPlacesData.ToArray();
            switch (GameState.SelectedBuildingsState.unitTowerSize)
            {
                // Non and Small: every cell is usable, and cell i shows the tower placed at
                // placeIndex i. Empty cells still get index i for clicks.
                case global::Utility.EnumsStorage.UnitTowerSize.Non:
                case global::Utility.EnumsStorage.UnitTowerSize.Small:
                    for (int i = 0; i < _placeElements.Length; i++)
                    {
                        _cellAvailableStatuses[i] = true;
                        if (towerPlacesData.Any(a => a.placeIndex == i))
                        {
                            var towerPlaceData = towerPlacesData.First(a => a.placeIndex == i);
                            _placeElements[i].Show(GameState.ObjectsUIDataMap[towerPlaceData.objectId].Icon,
                                towerPlaceData.placeIndex);
                        }
                        else
                        {
                            _placeElements[i].SetEmpty();
                            _placeElements[i].SetIndex(i);
                        }
                    }

                    break;
                // Middle: only cells in columns 1 or 3 of rows 1 or 3 are usable, numbered from 0
                // upward in scan order. With both counts at 5, cells 6, 8, 16 and 18 get indices 0
                // to 3. The other cells show the unavailable icon and ignore input.
                case global::Utility.EnumsStorage.UnitTowerSize.Middle:
                {
                    var index = 0;
                    for (int i = 0; i < _placeElements.Length; i++)
                    {
                        var column = i % _colCount;
                        var row = i / _rowCount;
                        var availablePlace = (column == 1 || column == 3) && (row == 1 || row == 3);
                        var icon = GameState.Settings.globalSettings.data.uiSettings.towerUnavailablePlaces;
                        _cellAvailableStatuses[i] = availablePlace;
                        if (availablePlace)
                        {
                            if (towerPlacesData.Any(a => a.placeIndex == index))
                            {
                                icon = GameState.ObjectsUIDataMap[
                                    towerPlacesData.First(a => a.placeIndex == index).objectId].Icon;
                                // The counter is already past this cell by the time Show runs,
                                // hence index - 1.
                                index++;
                            }
                            else
                            {
                                _placeElements[i].SetEmpty();
                                _placeElements[i].SetIndex(index);
                                index++;
                                continue;
                            }
                        }

                        _placeElements[i].Show(icon, index - 1, availablePlace);
                    }

                    break;
                }
                // Big: only cell 12 is usable, and only while a tower is placed; it shows the
                // first entry with index 0. Every other cell shows the unavailable icon.
                case global::Utility.EnumsStorage.UnitTowerSize.Big:
                    for (int i = 0; i < _placeElements.Length; i++)
                    {
                        var availablePlace = i == 12;
                        var icon = GameState.Settings.globalSettings.data.uiSettings.towerUnavailablePlaces;
                        _cellAvailableStatuses[i] = availablePlace;
                        if (availablePlace && towerPlacesData.Length > 0)
                            icon = GameState.ObjectsUIDataMap[towerPlacesData[0].objectId].Icon;
                        _placeElements[i].Show(icon, 0, availablePlace && towerPlacesData.Length > 0);
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException("size",
                        GameState.SelectedBuildingsState.unitTowerSize, null);
            }
        }

        /// <summary>
        /// Finds the nearest cell by squared distance; a tie keeps the lower index, and an empty
        /// grid gives 0.
        /// </summary>
        private int CellIndexByPos(Vector2 pos)
        {
            var distance = float.MaxValue;
            var index = 0;
            for (int i = 0; i < _cellPositions.Length; i++)
            {
                var currentDistance = (pos - _cellPositions[i]).sqrMagnitude;
                if (currentDistance < distance)
                {
                    distance = currentDistance;
                    index = i;
                }
            }

            return index;
        }

        /// <summary>
        /// Refuses the same cell or any unusable cell. Packs the first cell's DataIndex from bit 8
        /// upward and the second's into the low bits, so 2 and 5 give 5 + 512 = 517. Second indices
        /// from 0 to 255 keep the two fields apart. A true result means the action was queued, not
        /// that it was carried out.
        /// </summary>
        private bool Swap(int index1, int index2)
        {
            if (index1 == index2 || !_cellAvailableStatuses[index1] || !_cellAvailableStatuses[index2])
            {
                return false;
            }

            var placeIndex = _placeElements[index1].DataIndex;
            var nearestPlaceIndex = _placeElements[index2].DataIndex;
            var packedData = nearestPlaceIndex + (placeIndex << 8);
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.TowerSwitchPlace,
                packedData));
            return true;
        }

        /// <summary>
        /// The element passes its drop point first and its starting point second, so the drop
        /// cell's index lands in the high bits.
        /// </summary>
        public bool Swap(Vector2 a, Vector2 b)
        {
            return Swap(CellIndexByPos(a), CellIndexByPos(b));
        }

        public void Swap(int2 a, int2 b)
        {
            // x is the column and y the row, so with _colCount 5 the coordinate (2, 1) is cell 7.
            var aIndex = math.mad(_colCount, a.y, a.x);
            var bIndex = math.mad(_colCount, b.y, b.x);
            Swap(aIndex, bIndex);
        }

        private void RefreshSiblings()
        {
            for (int i = 0; i < _placeElements.Length; i++)
            {
                _placeElements[i].transform.SetSiblingIndex(i);
            }
        }

        private void FillCellPositions()
        {
            for (int i = 0; i < _placeElements.Length; i++)
            {
                _cellPositions[i] = _placeElements[i].transform.position;
            }
        }

        /// <summary>
        /// Emptying every element also makes each one ignore input until it is shown again.
        /// </summary>
        public void Hide()
        {
            _canvas.enabled = false;
            foreach (var placeElement in _placeElements)
            {
                placeElement.SetEmpty();
            }
        }

        public void OnResolutionUpdate()
        {
            // Positions are re-read two frames later through UIUpdater; until then, lookups use
            // the old positions.
            UIUpdater.CreateDelayedTaskForFrames(FillCellPositions, 2);
        }

        /// <summary>
        /// A left click queues TowerOutSwitchState for the slot's data index, while a right click
        /// queues UnitTowerOut.
        /// </summary>
        public void OnPlaceLeftClick(int index)
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.TowerOutSwitchState,
                index));
        }

        public void OnPlaceRightClick(int index)
        {
            UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.UnitTowerOut,
                index));
        }
    }
}
