/*
 * Routes warnings to toasts. General messages cycle through the pooled _messagesList, and each new
 * one moves to first sibling so it shows on top. The ritual and drought events each have a
 * dedicated toast with a fixed 5 second lifetime. Init must run before any warning, since it gives
 * the pool its lifetime from the global UI settings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utility.EnumsStorage;

namespace UI
{
	public class WarningsManager : MonoBehaviour
	{
		[SerializeField]
		private List<WarningMessageUIControl> _messagesList;

		[SerializeField]
		private WarningMessageUIControl _ritualMessage;

		[SerializeField]
		private WarningMessageUIControl _droughtMessage;

		[SerializeField]
		private WarningMessageUIControl _droughtEndMessage;

		private int _currentMessage;

		public void Init()
		{
			foreach (var warningMessageUIControl in _messagesList)
			{
				warningMessageUIControl.Init(Systems.GameStateSystems.GameState.Settings.globalSettings.data.uiSettings.warningMessageLifeTime);
			}
			
			_ritualMessage.Init(5);
			_droughtMessage.Init(5);
			_droughtEndMessage.Init(5);
		}
		
		public void SetWarning(string message, IEnumerable<(Sprite sprite, string text)> tuples = null, bool singleAtTime = false, float? overrideLifetime = null)
		{
			// With singleAtTime the warning is dropped when a pooled toast already shows the same
			// text and is still Active, which includes one still fading out.
			if (singleAtTime && _messagesList.Any(m => m.Equal(message) && m.Active))
			{
				return;
			}
			// Slots are reused round-robin: with three toasts the fourth warning restarts slot 0,
			// whatever it is showing.
			if (_currentMessage >= _messagesList.Count)
			{
				_currentMessage = 0;
			}
			
			_messagesList[_currentMessage].transform.SetAsFirstSibling();
			_messagesList[_currentMessage].Show(message, tuples, overrideLifetime);
			_currentMessage++;
		}

		public void ShowDisasterWarning(PredefinedWarningMessageType type)
		{
			// Types without a case here show nothing.
			switch (type)
			{
				case PredefinedWarningMessageType.RitualStarted:
					ShowRitualWarning();
					break;
				case PredefinedWarningMessageType.DroughtStarted:
					ShowDroughtWarning();
					break;
				case PredefinedWarningMessageType.DroughtEnded:
					ShowDroughtEndWarning();
					break;
			}
		}

		private void ShowRitualWarning()
		{
			_ritualMessage.Show(LocalizationStrings.GetUIString("warning_saranga_ritual_start"), null);
			_ritualMessage.transform.SetAsFirstSibling();
		}

		private void ShowDroughtWarning()
		{
			_droughtMessage.Show(LocalizationStrings.GetUIString("warning_saranga_drought_start"), null);
			_droughtMessage.transform.SetAsFirstSibling();
		}
		
		private void ShowDroughtEndWarning()
		{
			_droughtEndMessage.Show(LocalizationStrings.GetUIString("warning_saranga_drought_end"), null);
			_droughtEndMessage.transform.SetAsFirstSibling();
		}
	}
}
