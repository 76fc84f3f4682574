/*
 * Shows a hint for this UI element through whichever hint manager exists, preferring UIViewManager
 * and falling back to the main menu, while the pointer is over it. ShowHint registers the element
 * with UIUpdater and HideHint unregisters it, with IsShowing recording which state it is in. While
 * registered, each UI update moves the hint and hides it if the object has gone inactive. Init and
 * Refresh re-show a visible hint at once with new data. AlignOnScreen is a standalone helper that
 * places a rect at a screen point and flips it to stay inside the UI area.
 */
using System;
using Audio;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using HintData = UI.HelpersStorage.HintData;

namespace UI
{
	public class HintableElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, InterfacesStorage.IUIUpdateHandler
	{
		/// <summary>
		/// When true, each non-empty title, description and additional title is treated as a key
		/// and localized at show time, while data keeps the keys.
		/// </summary>
		[SerializeField] public bool _constValue;
		public HintData data;
		private IHintManager Manager => UIViewManager.Exist ? UIViewManager.Instance : MainMenuScripts.MainMenu.Instance;
		public bool IsShowing { get; private set; }

		public void Init(HintData data)
		{
			// Compared before the assignment so a visible hint is re-shown only when the data
			// actually changed.
			bool isNotEqual = !this.data.Equals(data);
			this.data = data;
			if (isNotEqual)
				Refresh();
		}

		private void ShowHint(bool withoutDelay = false)
		{
			HintData newData = data;

			if (_constValue)
			{
				newData.Tittle = string.IsNullOrEmpty(data.Tittle) 
					? data.Tittle 
					: LocalizationStrings.GetHintsString(data.Tittle); 
				newData.Description = string.IsNullOrEmpty(data.Description) 
					? data.Description 
					: LocalizationStrings.GetHintsString(data.Description);
				newData.TitleAdditional = string.IsNullOrEmpty(data.TitleAdditional) 
					? data.TitleAdditional 
					: LocalizationStrings.GetHintsString(data.TitleAdditional);
			}
				
			Manager.ShowHint(newData, withoutDelay);
			
			// Only the first show adds the element to the updater; repeated shows from Refresh do
			// not add it again.
			if (!IsShowing)
				UIUpdater.AddElementToUpdate(this);
			
			IsShowing = true;
		}
		
		private void HideHint()
		{
			Manager.HideHint();
			UIUpdater.RemoveElementFromUpdate(this);
			IsShowing = false;
		}

		public void Refresh()
		{
			if(IsShowing)
				ShowHint(true);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			ShowHint();
			PointerEnter(eventData);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			// fullyExited stays false when the pointer only moves onto a child element, so the
			// hint stays up over children.
			if(eventData.fullyExited)				
				HideHint();
			
			PointerExit(eventData);
		}
		
		public virtual void PointerEnter(PointerEventData eventData) {}
		public virtual void PointerExit(PointerEventData eventData) {}
		
		public void HintCleanup()
		{
			if (!IsShowing)
				return;

			UIUpdater.RemoveElementFromUpdateImmediate(this);
			HideHint();
		}

		public void OnUiUpdate()
		{
			Manager.MoveHint(data.type);

			// Pointer exit may never arrive for a deactivated object, so the update tick hides the
			// hint itself.
			if (!gameObject.activeInHierarchy)
				HideHint();
		}
		
		public static void AlignOnScreen(RectTransform rect, Vector2 screenPosition, Rect uiRect)
		{
			// Screen pixels are scaled by the UI-to-screen width ratio, e.g. screen width 1920 and
			// UI width 960 turn (800, 600) into (400, 300).
			Vector2 scaledPosition = screenPosition * uiRect.width / Screen.width;
			rect.anchoredPosition = scaledPosition;

			bool aligned = false;
			
			// If the rect would cross the top of the UI area, it is moved down by its own height.
			if (scaledPosition.y + rect.sizeDelta.y >= uiRect.height)
			{
				rect.anchoredPosition -= new Vector2(0, rect.sizeDelta.y);
				aligned = true;
			}

			// Moves left when it would overflow the right edge, or when already flipped down and
			// there is room on both sides; otherwise a flipped rect is nudged 100 units right.
			if (scaledPosition.x + rect.sizeDelta.x >= uiRect.width  || 
			    (aligned && scaledPosition.x - rect.sizeDelta.x > 0 && 
			    scaledPosition.x + rect.sizeDelta.x < uiRect.width))
			{
				rect.anchoredPosition -= new Vector2(rect.sizeDelta.x, 0);
			}
			else
			{
				if(aligned)
					rect.anchoredPosition += new Vector2(100, 0);
			}
		}
	}
}
