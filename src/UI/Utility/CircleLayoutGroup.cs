/*
 * Arranges the active, non-ignored child RectTransforms around a circle of _radius about this
 * object's local origin. OnEnable and each layout callback rerun the same pass. The pass collects
 * the children, then drives each child's anchors, pivot and anchored position through m_Tracker
 * and places it at successive angles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace UI.Utility
{
	public class CircleLayoutGroup : LayoutGroup
	{
		[SerializeField] public float _radius;
		[SerializeField][Range(0, 360)] private float _minAngle;
		[SerializeField][Range(0, 360)] private float _maxAngle;
		[SerializeField][Range(0, 360)] private float _startAngle;
		[SerializeField] private bool _lookAtCenter;
		[SerializeField] private float _lookAtCenterOffsetAngle;
		[SerializeField] private bool _clockwise;

		[NonSerialized] private List<RectTransform> _rectChildren = new List<RectTransform>();

		protected override void OnEnable()
		{
			base.OnEnable();
			CalculateCircleLayout();
		}

		public override void CalculateLayoutInputVertical()
		{
			CalculateCircleLayout();
		}

		public override void SetLayoutHorizontal()
		{
			CalculateCircleLayout();
		}

		public override void SetLayoutVertical()
		{
			CalculateCircleLayout();
		}

		private void CalculateCircleLayout()
		{
			// Get all non-ignored children
			_rectChildren.Clear();
			// A child is skipped only when every ILayoutIgnorer on it reports ignoreLayout; one
			// ignorer with ignoreLayout false keeps it, and a child with no ignorer is always
			// kept.
			List<Component> componentsToIgnore = CollectionPool<List<Component>, Component>.Get();
			for (var i = 0; i < rectTransform.childCount; i++)
			{
				if (!(rectTransform.GetChild(i) is RectTransform rect) || rect == null)
				{
					continue;
				}

				if (!rect.gameObject.activeInHierarchy)
				{
					continue;
				}

				rect.GetComponents(typeof(ILayoutIgnorer), componentsToIgnore);
				if (componentsToIgnore.Count == 0)
				{
					_rectChildren.Add(rect);
					continue;
				}

				for (int j = 0; j < componentsToIgnore.Count; j++)
				{
					if (!((ILayoutIgnorer) componentsToIgnore[j]).ignoreLayout)
					{
						_rectChildren.Add(rect);
						break;
					}
				}
			}
			CollectionPool<List<Component>, Component>.Release(componentsToIgnore);
			// Clearing the tracker first releases the driven properties of children that dropped
			// out; with no children left the method stops there.
			m_Tracker.Clear();
			if (_rectChildren.Count == 0)
				return;
			// The spread (_maxAngle - _minAngle) is shared evenly from _startAngle: with 0 and
			// 180, three children and a start of 90, the step is 60, giving 90, 150, 210, or 90,
			// 30, -30 when _clockwise.
			var anglePerChild = (_maxAngle - _minAngle) / _rectChildren.Count;
			var currentAngle = _startAngle;
			foreach (var child in _rectChildren)
			{
				m_Tracker.Add(this, child,
					DrivenTransformProperties.Anchors | DrivenTransformProperties.AnchoredPosition |
					DrivenTransformProperties.Pivot);
				var circlePos = new Vector3(Mathf.Cos(currentAngle * Mathf.Deg2Rad), Mathf.Sin(currentAngle * Mathf.Deg2Rad), 0);

				child.localPosition = circlePos * _radius;
				child.anchorMin = child.anchorMax = child.pivot = new Vector2(0.5f, 0.5f);

				// Look at center
				if (_lookAtCenter)
				{
					child.rotation = Quaternion.Euler(0, 0, currentAngle + _lookAtCenterOffsetAngle);
				}

				currentAngle += (_clockwise ? -1 : 1) * anglePerChild;
			}
		}
	}
}
