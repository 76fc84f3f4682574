/*
 * Displays the places of the selected tower as a row of elements, each showing its occupant's icon
 * or an empty slot. Nothing is changed here directly: swaps and clicks are queued as player
 * actions in UIInputHandler.PlayerActionContainer. Init must run first, since it caches the canvas
 * and the element positions that Swap(Vector2, Vector2) uses to map points to the nearest cell.
 * Update closes the panel on any non-mouse key press. It also closes the panel when a mouse click
 * is pressed and released while the pointer is outside the panel, which the pointer enter and exit
 * handlers track.
 */
using System.Linq;
using Systems.GameStateSystems;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using Systems.InputSystems.PlayerActionGroups;

namespace UI
{
	public class TowerCustomPlacePanel : MonoBehaviour, IResolutionUpdateHandler, ITowerPanel, IPointerEnterHandler, IPointerExitHandler
	{
		[SerializeField] private TowerPlaceElement[] placeElements;
		private Canvas _canvas;
		private Vector2[] _cellPositions;
		private bool _hasMouseInRect;
		private bool _hasMouseDown;

		public bool IsCustomPlaces => true;

		/// <summary>
		/// Reads _canvas, so it is only valid after Init.
		/// </summary>
		public bool IsShow => _canvas.enabled;

		public void Init()
		{
			_canvas = GetComponent<Canvas>();
			_cellPositions = new Vector2[placeElements.Length];
			FillCellPositions();
			foreach (TowerPlaceElement element in placeElements)
				element.Init();
		}

		public void UpdateViewState(bool isShow)
		{
			if (isShow && !_canvas.enabled)
			{
				Show();
			}
			else if (!isShow && _canvas.enabled)
			{
				Hide();
			}
		}

		/// <summary>
		/// Redraws only while visible; a hidden panel stays hidden.
		/// </summary>
		public void UpdateView()
		{
			if(!_canvas.enabled)
				return;
			
			Show();
		}
		
		private void Show()
		{
			_hasMouseDown = false;
			_canvas.enabled = true;
			// Each element index i is matched against placeIndex; occupied places get their icon
			// from ObjectsUIDataMap by objectId, and the others are emptied but keep index i.
			TowerPlaceData[] placesData =  GameState.SelectedTowerPlacesData.ToArray();
			for (int i = 0; i < placeElements.Length; i++)
			{
				if (placesData.Any(a => a.placeIndex == i))
				{
					TowerPlaceData data = placesData.First(a => a.placeIndex == i);
					placeElements[i].Show(GameState.ObjectsUIDataMap[data.objectId].Icon, data.placeIndex, true);
				}
				else
				{
					placeElements[i].SetEmpty();
					placeElements[i].SetIndex(i);
				}
			}
		}

		/// <summary>
		/// Chooses the nearest cell by squared distance; with no cells it returns 0.
		/// </summary>
		private int CellIndexByPos(Vector2 pos)
		{
			float minDist = float.MaxValue;
			int index = 0;
			for (int i = 0; i < _cellPositions.Length; i++)
			{
				float distance = (pos - (_cellPositions[i])).sqrMagnitude;
				if (distance < minDist)
				{
					minDist = distance;
					index = i;
				}
			}

			return index;
		}

		private bool Swap(int index1, int index2)
		{
			// Dropping onto the same cell queues nothing and reports false.
			if(index1 == index2)
				return false;
			
			int data1 = placeElements[index1].DataIndex;
			// Both data indices are packed into one int, the first shifted 8 bits, e.g. 3 and 5
			// give 3*256+5 = 773, so the second must stay below 256 to be separable.
			int data2 = placeElements[index2].DataIndex + (data1 << 8) ;
			UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.TowerSwitchPlace, data2));

			return true;
		}

		public bool Swap(Vector2 a, Vector2 b)
		{
			return Swap(CellIndexByPos(a), CellIndexByPos(b));
		}

		public void Hide()
		{
			_hasMouseDown = false;
			_canvas.enabled = false;
			foreach (TowerPlaceElement element in placeElements)
			{
				element.SetEmpty();
			}
		}

		public void OnResolutionUpdate()
		{
			// Positions are re-read two frames after a resolution change instead of immediately.
			UIUpdater.CreateDelayedTaskForFrames(FillCellPositions, 2);
		}

		public void OnPlaceLeftClick(int index)
		{
			UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.TowerOutSwitchState, index));
		}

		public void OnPlaceRightClick(int index)
		{
			UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.UnitTowerOut, index));
		}

		private void FillCellPositions()
		{
			for (int i = 0; i < placeElements.Length; i++)
			{
				_cellPositions[i] = placeElements[i].transform.position;
			}
		}

		private void Update()
		{
			// _canvas is null before Init.
			if (_canvas == null || !_canvas.enabled)
				return;
			
			bool getMouseDown = Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1);
			
			// anyKeyDown also fires for mouse buttons, so buttons 0 and 1 are excluded and only
			// other keys close the panel.
			if (Input.anyKeyDown && !getMouseDown)
				Hide();

			if (getMouseDown)
			{
				_hasMouseDown = true;
				return;
			}

			bool getMouseUp = Input.GetMouseButtonUp(0) || Input.GetMouseButtonUp(1);

			// Only a release that follows a press seen while visible counts; Show and Hide reset
			// the flag so a press from before showing is ignored.
			if (!_hasMouseDown || !getMouseUp)
				return;
			
			_hasMouseDown = false;

			// A click ending inside the panel, such as a drag between cells, keeps it open.
			if (!_hasMouseInRect)
				Hide();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			_hasMouseInRect = true;
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			_hasMouseInRect = false;
		}
	}
}
