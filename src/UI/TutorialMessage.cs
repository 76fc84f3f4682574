/*
 * Shows tutorial or campaign steps in a message panel. Each step can have text, an optional video,
 * and up to two progress checks that have image sequences and object hints. ShowNewStep stores the
 * step and fills the panel at once on the first step or when a campaign panel is inactive. In
 * other cases it hides the current panel and leaves the filling to the callback it passes to the
 * base Init. UpdateStep writes check progress only once that filling has finished. On steps
 * without checks or video, an OK button advances the tutorial, pressed by the player or
 * automatically after _hideTime unscaled seconds. GetFullHeight feeds the panel height to the
 * chain's alignment.
 */
using System.Collections.Generic;
using System.Linq;
using Audio;
using Components.SingletonComponents;
using DG.Tweening;
using Systems.GameStateSystems;
using Systems.InputSystems.PlayerActionGroups;
using TMPro;
using UI.HelpersStorage;
using UI.InterfacesStorage;
using UI.New;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using UnityEngine.Video;

namespace UI
{
	public class TutorialMessage : CharacterMessagePanel, IUIUpdateHandler
	{
		[SerializeField] private LayoutGroup _checksLayout;
		[SerializeField] private ToggleCheck _check1;
		[SerializeField] private ToggleCheck _check2;
		[SerializeField] private HintableElement _check1Hint;
		[SerializeField] private HintableElement _check2Hint;
		[SerializeField] private Image[] _check1Images;
		[SerializeField] private GameObject[] _check1Arrows;
		[SerializeField] private Image[] _check2Images;
		[SerializeField] private GameObject[] _check2Arrows;
		[SerializeField] private float _hideTime;
		[SerializeField] private float _checkOffset;
		[SerializeField] private GameObject _okButton;
		[SerializeField] private TMP_Text _checksText;
		[SerializeField] private VideoPlayer _videoPlayer;
		[SerializeField] private TutorialAndMessageChain _chain;
		[SerializeField] private GameObject _campainStepDivider;
		[SerializeField] private LocalizeStringEvent _nameLocale;
		[SerializeField] private GameObject _line;

		private float _counter;
		private int _check1MaxValue;
		private int _check2MaxValue;
		private HelpersStorage.DelayedTask _task;
		private bool _seted;
		private TutorialMessageData _data;

		private bool _initialShow = true;
		private bool _isCampaign;
		
		public void SetCharacter(Sprite charIcon, UnityEngine.Localization.LocalizedString charLocale)
		{
			_nameLocale.StringReference = charLocale;
			_icon.sprite = charIcon;
		}

		/// <summary>
		/// Campaign mode moves the video to its grandparent at y -1250 and hides the line; it also
		/// changes SetupData and GetFullHeight.
		/// </summary>
		public void SetAsCampaign()
		{
			_isCampaign = true;
			_videoPlayer.transform.SetParent(_videoPlayer.transform.parent.parent);

			RectTransform rect = _videoPlayer.GetComponent<RectTransform>();
			rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -1250f);
			_line.SetActive(false);
		}

		public void ShowNewStep(TutorialMessageData data)
		{
			_data = data;
			_seted = false;
			Dictionary<int, ObjectUiData> objectsUiDataMap = GameState.ObjectsUIDataMap;
			bool activeAtInit = Active;
			Init(null, () =>
			{
				// The callback fills the panel outside campaigns, or in a campaign only if the
				// panel was active when the step arrived; it always realigns the chain.
				if (!_isCampaign | activeAtInit)
				{
					SetupData();
				}
				_chain.AlignAllPanels();
			});

			// Taken from the previous step's maximum, so it must be read before the new values
			// overwrite it.
			bool alreadyShowedChecks = _check1MaxValue > 0;

			_check1MaxValue = data.check1MaxValue;
			_check2MaxValue = data.check2MaxValue;

			_campainStepDivider.SetActive(_isCampaign && _check1MaxValue > 0);

			// In the hide branch, the content is filled later by the Init callback rather than
			// here.
			if (_initialShow || (_isCampaign && !Active))
			{
				SetupData();
			}
			else
			{
				// A pending delayed Hide from an earlier step is cancelled first so only one hide
				// is scheduled.
				UIUpdater.RemoveDelayedTask(_task);

				// If the previous step had checks, the hide waits 1 second; otherwise it happens
				// at once.
				if (alreadyShowedChecks)
					_task = UIUpdater.CreateDelayedTask(Hide, 1f);
				else
					Hide();
			}

			_initialShow = false;
			return;

			void SetupData()
			{
				if (_isCampaign)
				{
					SetCharacter(data.charIcon, data.charLocale);
				}
				_text.text = LocalizationStrings.GetTutorialString(data.message);
				_title.text = LocalizationStrings.GetTutorialString(data.tittle);
				_videoPlayer.clip = data.video;
				_videoPlayer.gameObject.SetActive(data.video != null);

				if (data.video != null)
					_videoPlayer.Play();

				_check1Images[0].transform.parent.gameObject.SetActive(data.check1Sprites is {Length: > 0});
				_check2Images[0].transform.parent.gameObject.SetActive(data.check2Sprites is {Length: > 0});

				// Each check has three image slots, and any further sprites are ignored; arrow i
				// is shown when slot i is filled and another sprite follows, e.g. two sprites show
				// arrow 0 but not arrow 1.
				for (int i = 0; i < 3; i++)
				{
					bool needActive = data.check1Sprites != null && data.check1Sprites.Length > i;
					_check1Images[i].gameObject.SetActive(needActive);
					if(i == 0 || i == 1)
						_check1Arrows[i / 1].SetActive(needActive && i < data.check1Sprites.Length - 1);
					if (needActive)
					{
						_check1Images[i].sprite = data.check1Sprites[i];
						// A single sprite keeps its native size, while sequences are forced to 112
						// by 112.
						if (data.check1Sprites.Length == 1)
						{
							_check1Images[i].SetNativeSize();
						}
						else
						{
							_check1Images[i].rectTransform.sizeDelta = new Vector2(112, 112);
						}
					}

					needActive = data.check2Sprites != null && data.check2Sprites.Length > i;
					_check2Images[i].gameObject.SetActive(needActive);
					if(i == 0 || i == 1)
						_check2Arrows[i / 1].SetActive(needActive && i < data.check2Sprites.Length - 1);
					if (needActive)
					{
						_check2Images[i].sprite = data.check2Sprites[i];
						if (data.check2Sprites.Length == 1)
						{
							_check2Images[i].SetNativeSize();
						}
						else
						{
							_check2Images[i].rectTransform.sizeDelta = new Vector2(112, 112);
						}
					}
				}

				// Re-enables the button that OkButton disabled on the previous step.
				_okButton.GetComponent<UnityEngine.UI.Button>().enabled = true;
				bool hasChecks = data.check1MaxValue > 0;
				// OK appears only for steps with neither checks nor a video, so only those steps
				// auto-advance.
				_okButton.SetActive(!hasChecks && !_videoPlayer.gameObject.activeSelf);
				_checksLayout.gameObject.SetActive(hasChecks);
				if (!string.IsNullOrEmpty(data.check1Text))
				{
					// A "0/N" counter is shown only when the maximum is above 1.
					_check1.InitialSet("Tutorial", data.check1Text, false, data.check1MaxValue > 1 ? "0/" + _check1MaxValue : null);
					if (!string.IsNullOrEmpty(data.check1ObjectName))
					{
						_check1Hint.enabled = true;
						_check1Hint.data = new HintData()
						{
							type = HintType.Image,
							sprite = objectsUiDataMap.First(a => a.Value.Name == data.check1ObjectName).Value.Icon
						};
					}
					else
					{
						_check1Hint.enabled = false;
					}
				}
				else
				{
					_check1.Hide();
					_check1Hint.enabled = false;
				}
				
				if (!string.IsNullOrEmpty(data.check2Text))
				{
					_check2.InitialSet("Tutorial", data.check2Text, false, data.check2MaxValue > 1 ? "0/" + _check2MaxValue : null);
					
					if (!string.IsNullOrEmpty(data.check2ObjectName))
					{
						_check2Hint.enabled = true;
						_check2Hint.data = new HintData()
						{
							type = HintType.Image,
							sprite = objectsUiDataMap.First(a => a.Value.Name == data.check2ObjectName).Value.Icon
						};
					}
					else
					{
						_check2Hint.enabled = false;
					}
				}
				else
				{
					_check2.Hide();
					_check2Hint.enabled = false;
				}

				if (hasChecks)
				{
					_checksText.text = LocalizationStrings.GetTutorialString(data.checkText);
				}
				
				// The layout is rebuilt before AlignAllPanels so that heights are current.
				ContentRebuilder.RebuildContent(rectTransform);
				_counter = 0;
				
				Active = true;
				ShowAnimate();
				
				_chain.AlignAllPanels();
				// Set last so UpdateStep ignores progress until the step is fully displayed.
				_seted = true;
			}
		}

		public void UpdateStep(int check1Value, int check2Value)
		{
			if (!_seted)
				return;
			// A check counts as done once its value reaches the maximum, e.g. 2 of 3 shows "2/3"
			// undone; a maximum of 0 is done at once.
			_check1.SetValues(check1Value >= _check1MaxValue, _check1MaxValue > 1 ? check1Value + "/" + _check1MaxValue : null);
			_check2.SetValues(check2Value >= _check2MaxValue, _check2MaxValue > 1 ? check2Value + "/" + _check2MaxValue : null);
		}

		public void OnUiUpdate()
		{
			// The timer pauses when timeScale is 0 but uses unscaled time otherwise, so slow
			// motion does not stretch it.
			if (canvas.enabled && _okButton.activeSelf && Time.timeScale != 0)
			{
				_counter += Time.unscaledDeltaTime;
				
				if (_counter >= _hideTime)
				{
					OkButton();
					_counter = 0;
				}
			}
		}

		public void OkButton()
		{
			AudioManager.PlayUISound(UIAudioEvent.CloseClick);
			UIInputHandler.PlayerActionContainer.Add(new PlayerActionCallback(PlayerActionType.NextTutorialStep, -1));
			// Disabled to stop repeated presses until the next step re-enables it.
			_okButton.GetComponent<UnityEngine.UI.Button>().enabled = false;
		}

		public override float GetFullHeight()
		{
			if (_isCampaign && _videoPlayer.gameObject.activeSelf)
			{
				// A campaign panel with video reports a fixed height.
				return 1310;
			}
			
			// Otherwise it adds the checks layout plus _checkOffset when checks exist, and 817
			// when a video is showing.
			return base.GetFullHeight() + (_check1MaxValue > 0 ? _checksLayout.preferredHeight + _checkOffset : 0f) + (_videoPlayer.gameObject.activeSelf ? 817f : 0f);
		}

		protected override void UpdateTexts()
		{
			// Re-localizes from the stored keys, skipping empty ones.
			if (!string.IsNullOrEmpty(_data.tittle))
			{
				_title.text = LocalizationStrings.GetTutorialString(_data.tittle);
			}
			
			if (!string.IsNullOrEmpty(_data.message))
			{
				_text.text = LocalizationStrings.GetTutorialString(_data.message);
			}
			if (_data.check1MaxValue > 0)
			{
				_checksText.text = LocalizationStrings.GetTutorialString(_data.checkText);
			}
		}
	}
}
