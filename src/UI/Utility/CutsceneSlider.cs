/*
 * Records through pointerOn whether the pointer is held on this slider and raises action on
 * release, so listeners react once the drag ends.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Utility
{
	public class CutsceneSlider : MonoBehaviour, IPointerUpHandler, IPointerDownHandler
	{
		Slider _slider;
		public bool pointerOn = false;

		public event Action action;

		void Awake()
		{
			_slider = GetComponent<Slider>();
		}

		public void OnPointerDown(PointerEventData eventData)
		{
			pointerOn = true;
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			pointerOn = false;
			action?.Invoke();
		}
	}
}
