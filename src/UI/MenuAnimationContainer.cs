/*
 * Holds one menu element's tweens. Init records its current local position as the start point. The
 * forward animation moves it to _endPosition and tints the optional image to _endColor, and the
 * back animation returns it to the start point and to white. Every tween is inserted at time 0, so
 * all elements sharing a Sequence play at once.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
	[Serializable]
	public class MenuAnimationContainer
	{
		private Vector3 _startPosition;
		[SerializeField]
		private Vector3 _endPosition;
		[SerializeField]
		private Ease _ease;
		[SerializeField]
		private float _time;
		[SerializeField]
		private RectTransform _rectTransform;
		[SerializeField]
		private Image _image;
		[SerializeField]
		private Color _endColor;

		public void Init()
		{
			// Init has to run before any back animation or SetDefault, or the start point stays
			// Vector3.zero.
			_startPosition = _rectTransform.localPosition;
		}

		public void StartForwardAnimation(Sequence sequence)
		{
			sequence.Insert(0, _rectTransform.DOLocalMove(_endPosition, _time).SetEase(_ease));
			
			if (_image != null)
				sequence.Insert(0, _image.DOColor(_endColor,_time).SetEase(_ease));
		}

		public void StartBackAnimation(Sequence sequence)
		{
			sequence.Insert(0, _rectTransform.DOLocalMove(_startPosition, _time).SetEase(_ease));

			if(_image != null)
				sequence.Insert(0, _image.DOColor(Color.white, _time).SetEase(_ease));
		}

		public void SetDefault()
		{
			_rectTransform.localPosition = _startPosition;

			if(_image != null)
				_image.color = Color.white;
		}
	}
}
