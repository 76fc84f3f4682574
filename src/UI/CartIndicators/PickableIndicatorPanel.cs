/*
 * Keeps a pool of pickup indicators and drives the ones currently on screen. ShowIndicator reuses
 * or creates an item, starts it, and places it at once. Update advances each active item using
 * unscaled time, then moves expired items back to the pool. Each frame, an item's world point
 * rises with elapsed time and is projected into this panel's local space.
 */
using System.Collections.Generic;
using Components.RawComponents;
using Systems.GameStateSystems;
using Unity.Mathematics;
using UnityEngine;
using Utility;

namespace UI.CartIndicators
{
	[System.Serializable]
	public class PickableIndicatorPanel : MonoBehaviour
	{
		[SerializeField] private RectTransform rectTransform;
		[SerializeField] private PickableIndicatorItem defaultIndicatorItem;
		[SerializeField] private float startOffset;
		[SerializeField] private float totalOffset;

		private List<PickableIndicatorItem> _indicatorPool = new List<PickableIndicatorItem>();
		private List<PickableIndicatorItem> _activeIndicators = new List<PickableIndicatorItem>();
		private List<PickableIndicatorItem> _activeIndicatorsTemp = new List<PickableIndicatorItem>();

		public void ShowIndicator(PickableViewEvent viewEvent)
		{
			var indicatorItem = GetIndicator();

			if (!indicatorItem.Show(viewEvent))
			{
				_indicatorPool.Add(indicatorItem);
				return;
			}
			
			// Placing the item with zero delta puts it at its start point before its first frame
			// update.
			UpdateIndicator(indicatorItem, 0.0f);
			_activeIndicators.Add(indicatorItem);
		}

		public void Update()
		{
			// While the main menu is open, updates stop, so timers and positions freeze.
			if(GameState.UIState.mainMenuOpened)
				return;
			
			// Survivors are collected in a separate list because _activeIndicators cannot be
			// changed during its own foreach.
			_activeIndicatorsTemp.Clear();
			foreach (var indicatorItem in _activeIndicators)
			{
				if (UpdateIndicator(indicatorItem, Time.unscaledDeltaTime))
				{
					indicatorItem.Hide();
					_indicatorPool.Add(indicatorItem);
				}
				else
				{
					_activeIndicatorsTemp.Add(indicatorItem);
				}
			}

			_activeIndicators.Clear();
			_activeIndicators.AddRange(_activeIndicatorsTemp);
		}

		private PickableIndicatorItem GetIndicator()
		{
			if (_indicatorPool.Count > 0)
			{
				// Takes from the end of the list so removal does not shift the other items.
				var indicatorItem = _indicatorPool[^1];
				_indicatorPool.RemoveAt(_indicatorPool.Count - 1);
				return indicatorItem;
			}
			else
			{
				return Instantiate(defaultIndicatorItem, transform);
			}
		}

		private bool UpdateIndicator(PickableIndicatorItem indicatorItem, float deltaTime)
		{
			// math.mad(a, b, c) computes a * b + c. A full Timer gives startOffset, and a Timer of
			// 0 gives startOffset + totalOffset, so the label rises as it ages.
			var startY = math.mad(1.0f - indicatorItem.Timer / indicatorItem.ShowTimer, totalOffset, startOffset);
			// Position.y is used as the world z coordinate.
			var localPoint = Extensions.ConvertWorldToScreenCoordinates(
				new float3(indicatorItem.Position.x, startY, indicatorItem.Position.y),
				GameState.CommonState.worldToScreen);
			var position = ((Vector2) localPoint);
			var anchoredPosition = rectTransform.InverseTransformPoint(position);
			
			indicatorItem.UpdateView(anchoredPosition, deltaTime);
			
			// True means expired; Update then hides the item and returns it to the pool.
			return indicatorItem.Timer < 0.0f;
		}
	}
}
