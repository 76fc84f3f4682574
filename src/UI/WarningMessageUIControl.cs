/*
 * A single warning toast that fades in, stays for its lifetime and fades out. Show fills the text
 * and icon rows, registers with UIUpdater and starts a fade-in lasting half the lifetime.
 * OnUiUpdate counts unscaled time and calls Hide once the count passes the lifetime; Hide fades
 * out over another half. With a lifetime of 4, the toast is fully visible at 2 s, starts fading
 * just after 4 s and is gone near 6 s.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
	public class WarningMessageUIControl : MonoBehaviour, IUIUpdateHandler
	{
		[SerializeField]
		private TMP_Text _text;

		[SerializeField]
		private CanvasGroup _canvasGroup;

		[SerializeField]
		private RectTransform _rectTransform;

		[SerializeField]
		LayoutGroup _layout;

		[SerializeField]
		private  List<Image> _imagesList;

		[SerializeField]
		private  List<TMP_Text> _textsList;

		private float _messageTimer;

		private float _maxMessageLive;

		private bool _needRebuild;

		public bool Active { get; private set; }

		private Sequence _sequence;

		public void Init(float messageLive)
		{
			_maxMessageLive = messageLive;
			_sequence = DOTween.Sequence();
			gameObject.SetActive(false);
			_canvasGroup.alpha = 0;
		}

		public bool Equal(string text)
		{
			return text == _text.text;
		}

		public void Show(string text, IEnumerable<(Sprite sprite, string text)> tuples, float? overrideLifetime = null)
		{
			// Completing the running sequence snaps any earlier fade to its end before the new one
			// starts from alpha 0.
			_sequence.Complete();
			_sequence = DOTween.Sequence();
			_canvasGroup.alpha = 0;
			gameObject.SetActive(false);
			UIUpdater.AddElementToUpdate(this);
			if (overrideLifetime.HasValue)
			{
				// The override stays in _maxMessageLive, so later Show calls that pass none keep
				// using it.
				_maxMessageLive = overrideLifetime.Value;
			}

			_messageTimer = 0;

			int count = 0;
			if (tuples != null)
			{
				// Each tuple fills the row at its index, the row being the image's parent; tuples
				// must not outnumber _imagesList, and rows past the last tuple are hidden.
				foreach ((var sprite, var text1) in tuples)
				{
					_imagesList[count].sprite = sprite;
					_textsList[count].text = text1;
					_imagesList[count].transform.parent.gameObject.SetActive(true);
					count++;
				}
			}

			for (int i = count; i < _imagesList.Count; i++)
			{
				_imagesList[i].transform.parent.gameObject.SetActive(false);

			}

			_text.text = text;
			gameObject.SetActive(true);
			
			ContentRebuilder.RebuildContent(_rectTransform);
			_sequence.Append(_canvasGroup.DOFade(1, _maxMessageLive * 0.5f));
			Active = true;
		}

		public void Hide()
		{
			UIUpdater.RemoveElementFromUpdate(this);
			// Active stays true until the fade-out finishes, so a singleAtTime check still sees a
			// message that is fading away. The fade-in's sequence has started by now, so the fade-out
			// gets a sequence of its own.
			_sequence.Kill();
			_sequence = DOTween.Sequence();
			_sequence.Append(_canvasGroup.DOFade(0, _maxMessageLive * 0.5f).OnComplete(() =>
			{
				gameObject.SetActive(false);
				Active = false;
			}));
		}

		public void OnUiUpdate()
		{
			_messageTimer += Time.unscaledDeltaTime;
			if (_messageTimer > _maxMessageLive)
			{
				Hide();
			}
		}

		public void DisableMessage()
		{
			gameObject.SetActive(false);
		}
	}
}
