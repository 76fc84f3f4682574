/*
 * Wraps a TMP_InputField so its background sprite follows focus and the mouse wheel steps its
 * integer text up or down. Wheel input arrives through ScrollHandler. The handler starts disabled
 * when it must wait for focus or for the pointer to hover _hoverTimeForScroll seconds. Hover time
 * is counted in OnUiUpdate while UIUpdater holds this element, from pointer enter to pointer exit.
 */
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.Utility
{
	public class CustomInputField :  MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IUIUpdateHandler
	{
		[SerializeField]
		private TMP_InputField _field;

		[SerializeField]
		private Image _image;

		[SerializeField]
		private Sprite _focusSprite;
		[SerializeField]
		private Sprite _unfocusSprite;

		[SerializeField]
		private bool _scrollOnlyFocus;

		[SerializeField]
		private float _hoverTimeForScroll;

		[SerializeField]
		private ScrollHandler _scrollHandler;

		private float _focusTimer;

		private void Awake()
		{
			if (_field == null)
			{
				_field = GetComponent<TMP_InputField>();
			}

			if (_image == null)
			{
				_image = GetComponent<Image>();
			}

			_field.onSelect.AddListener(s =>
			{
				UpdateGraphic();

			});

			_field.onDeselect.AddListener(s =>
			{
				_field.ReleaseSelection();
				UpdateGraphic();
			});

			_field.onEndEdit.AddListener(s =>
			{
				// The EventSystem rejects selecting null while a selection change is already under
				// way, so the field is deselected only when none is in progress.
				if (!EventSystem.current.alreadySelecting)
				{
					EventSystem.current.SetSelectedGameObject(null);
				}
			});

			if (_scrollHandler != null)
			{
				_scrollHandler.SetAction(OnScroll);

				if (_hoverTimeForScroll > 0 || _scrollOnlyFocus)
				{
					_scrollHandler.SetEnabled(false);
				}

				if (_scrollOnlyFocus)
				{
					_field.onSelect.AddListener(s => { _scrollHandler.SetEnabled(true); });
					_field.onDeselect.AddListener(s => { _scrollHandler.SetEnabled(false); });
				}
			}
		}

		private void UpdateGraphic()
		{
			// isFocused is read inside the task handed to UIUpdater with a count of 2 frames, not
			// at the moment the select or deselect event fires.
			UIUpdater.CreateDelayedTaskForFrames(() =>
			{
				if (_image != null)
				{
					_image.sprite = _field.isFocused ? _focusSprite : _unfocusSprite;
				}
			}, 2);
		}
		
		public void OnScroll(PointerEventData data)
		{
			if (!isActiveAndEnabled || (_scrollOnlyFocus && !_field.isFocused))
			{
				return;
			}
			
			Vector2 scroll = data.scrollDelta;
			
			if (!data.IsScrolling())
			{
				return;
			}
			
			// Text that fails to parse leaves val at 0, so a step up on empty text writes "1".
			// When the field is not being edited, onEndEdit is raised too so its listeners take
			// the new value.
			int.TryParse(_field.text, out int val);
			
			if (scroll.y > 0)
			{
				_field.text = $"{val + 1}";
				
			}
			else if (scroll.y < 0)
			{
				_field.text = $"{val - 1}";
			}

			if (!_field.isFocused)
			{
				_field.onEndEdit?.Invoke(_field.text);
			}
			
			_field.onValueChanged?.Invoke(_field.text);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			if (_scrollHandler != null && _hoverTimeForScroll > 0)
			{
				UIUpdater.AddElementToUpdate(this);
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (_scrollHandler != null && _hoverTimeForScroll > 0)
			{
				UIUpdater.RemoveElementFromUpdate(this);
				_focusTimer = 0;
				_scrollHandler.SetEnabled(false);
			}
		}
		
		public void OnUiUpdate()
		{
			if (_focusTimer < _hoverTimeForScroll)
			{
				_focusTimer += Time.unscaledDeltaTime;
				
				// With _hoverTimeForScroll of 0.5, scrolling switches on after half a second of
				// unscaled hover; the timer then stops growing until pointer exit resets it.
				if (_hoverTimeForScroll > 0 && _focusTimer >= _hoverTimeForScroll)
				{
					_scrollHandler.SetEnabled(true);
				}
			}
		}
	}
}
