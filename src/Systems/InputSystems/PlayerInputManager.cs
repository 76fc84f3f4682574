/*
 * Keeps one persistent input component that builds hotkey bindings from the current preset's
 * settings, layers the user's saved key overrides on top, and publishes lookup tables of key
 * codes, display names and display strings. Awake and SetPresetType run Initialize, which picks
 * the preset's settings and override file, recreates the tables, resets bindings to defaults, then
 * applies the saved overrides. UpdateKeyMaps then derives current key codes and display strings
 * from the binding map. ApplyChangeSettings merges edits with the saved overrides and rewrites the
 * file, while ResetSettingsDefault deletes it. A nested tracker, polled from Update, captures one
 * key press for rebinding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Systems.GameStateSystems;
using Systems.InputSystems.Interactions;
using Systems.InputSystems.Raw;
using UnityEngine;
using UnityEngine.Events;
using Utility;
using Object = UnityEngine.Object;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.InputSystems
{
	[Serializable]
	public class PlayerInputManager : MonoBehaviour
	{
		/// <summary>
		/// One-shot key capture: TrackKeyCode arms it with a callback and Update polls the keyboard
		/// until a listed key sets Result, or Escape or Cancel ends it with Result null.
		/// </summary>
		public class KeyboardBindingTracker
		{
			private List<KeyCode> _trackKeyCodes;
			
			private Action _complete;
			
			public bool IsActive { get; private set; }
			public KeyCode? Result { get; private set; }
			
			
			public KeyboardBindingTracker()
			{
				InitializeKeyCodes();
			}
			
			/// <summary>
			/// A second request while a capture is running is refused and keeps the first callback;
			/// otherwise the previous Result is cleared so a stale key is never reported.
			/// </summary>
			public bool TrackKeyCode(Action complete)
			{
				if (IsActive)
				{
					return false;
				}

				_complete = complete;
				Result = null;
				IsActive = true;

				return true;
			}
			
			
			/// <summary>
			/// The callback runs only if a capture was in progress, so calling Cancel twice
			/// notifies once.
			/// </summary>
			public void Cancel()
			{
				bool wasActive = IsActive;
				IsActive = false;
				Result = null;

				if (wasActive)
				{
					_complete?.Invoke();
				}
			}
			
			// WARNING: put into MonoBehaviour 'Update'.
			public void Update()
			{
				if (!IsActive || !Input.anyKey)
				{
					return;
				}
				
				// Escape ends the capture with Result still null, as TrackKeyCode left it, so the
				// callback can tell an abort from a chosen key.
				if (Input.GetKey(KeyCode.Escape))
				{
					IsActive = false;
					
					_complete?.Invoke();
					return;
				}
				
				// Keys are tested in list order, so with several held the earliest wins; for
				// example, holding A and Space yields Space, which is listed before A.
				foreach (var keyCode in _trackKeyCodes)
				{
					if (Input.GetKey(keyCode))
					{
						// Both right-side Alt codes are stored as LeftAlt, so any Alt key produces
						// the same binding.
						if ((keyCode == KeyCode.RightAlt) || (keyCode == KeyCode.AltGr))
						{
							Result = KeyCode.LeftAlt;
						}
						else
						{
							Result = keyCode;
						}

						IsActive = false;
						
						_complete?.Invoke();
						return;
					}
				}
			}
			
			
			private void InitializeKeyCodes()
			{
				_trackKeyCodes = new()
				{
					KeyCode.Backspace,
					KeyCode.Tab,
					KeyCode.Return,
					KeyCode.Space,
					KeyCode.Quote,
					KeyCode.Comma,
					KeyCode.Minus,
					KeyCode.Period,
					KeyCode.Slash,
					KeyCode.Alpha0,
					KeyCode.Alpha1,
					KeyCode.Alpha2,
					KeyCode.Alpha3,
					KeyCode.Alpha4,
					KeyCode.Alpha5,
					KeyCode.Alpha6,
					KeyCode.Alpha7,
					KeyCode.Alpha8,
					KeyCode.Alpha9,
					KeyCode.Semicolon,
					KeyCode.Equals,
					KeyCode.LeftBracket,
					KeyCode.Backslash,
					KeyCode.RightBracket,
					KeyCode.BackQuote,
					KeyCode.A,
					KeyCode.B,
					KeyCode.C,
					KeyCode.D,
					KeyCode.E,
					KeyCode.F,
					KeyCode.G,
					KeyCode.H,
					KeyCode.I,
					KeyCode.J,
					KeyCode.K,
					KeyCode.L,
					KeyCode.M,
					KeyCode.N,
					KeyCode.O,
					KeyCode.P,
					KeyCode.Q,
					KeyCode.R,
					KeyCode.S,
					KeyCode.T,
					KeyCode.U,
					KeyCode.V,
					KeyCode.W,
					KeyCode.X,
					KeyCode.Y,
					KeyCode.Z,
					KeyCode.Delete,
					KeyCode.Keypad0,
					KeyCode.Keypad1,
					KeyCode.Keypad2,
					KeyCode.Keypad3,
					KeyCode.Keypad4,
					KeyCode.Keypad5,
					KeyCode.Keypad6,
					KeyCode.Keypad7,
					KeyCode.Keypad8,
					KeyCode.Keypad9,
					KeyCode.KeypadPeriod,
					KeyCode.KeypadDivide,
					KeyCode.KeypadMultiply,
					KeyCode.KeypadMinus,
					KeyCode.KeypadPlus,
					KeyCode.KeypadEnter,
					KeyCode.UpArrow,
					KeyCode.DownArrow,
					KeyCode.RightArrow,
					KeyCode.LeftArrow,
					KeyCode.Insert,
					KeyCode.Home,
					KeyCode.End,
					KeyCode.PageUp,
					KeyCode.PageDown,
					KeyCode.F1,
					KeyCode.F2,
					KeyCode.F3,
					KeyCode.F4,
					KeyCode.F5,
					KeyCode.F6,
					KeyCode.F7,
					KeyCode.F8,
					KeyCode.F9,
					KeyCode.F10,
					KeyCode.F11,
					KeyCode.F12,
					KeyCode.Numlock,
					KeyCode.CapsLock,
					KeyCode.LeftAlt,
					KeyCode.RightAlt,
					KeyCode.AltGr,
				};

			}
		}

		/// <summary>
		/// JsonUtility cannot serialize a bare array at the top level, so the override list is
		/// wrapped in an object.
		/// </summary>
		[Serializable]
		public class HotkeyOverrides
		{
			public HotkeyOverride[] overrides;
		}
		
		[Serializable]
		public class HotkeyOverride
		{
			/// <summary>
			/// Ids are kept as text because JsonUtility does not serialize Guid; readers convert
			/// them back with Guid.Parse, which throws on malformed text.
			/// </summary>
			public string hotkeyIdStore;
			public KeyCode keyCode;
		}

		
		/// <summary>
		/// Set by the first Awake; any later instance destroys itself.
		/// </summary>
		private static PlayerInputManager _instance;
		
		public static PlayerInputManager Instance => _instance;

		
		private EnumsStorage.InputPresetType _inputPresetType;
		
		public EnumsStorage.InputPresetType PresetType => _inputPresetType;


		private ScriptableObjectDefinitions.Input.PlayerInputSettings _defaultConfig;
		
		public ScriptableObjectDefinitions.Input.PlayerInputSettings DefaultConfig => _defaultConfig;
		
		/// <summary>
		/// Hotkeys as defined in the preset settings, without the user's overrides.
		/// </summary>
		public List<ScriptableObjectDefinitions.Input.PlayerHotkey> PlayerHotkeys => _defaultConfig.playerHotkeys;
		
		
		private string _overridePath;

		
		private ScriptableObjectDefinitions.Input.PlayerHotkey[] _gridHotkeys;
		
		private ScriptableObjectDefinitions.Input.PlayerHotkey[] _gridAlternativeHotkeys;

		/// <summary>
		/// Hotkey id to its effective binding: preset defaults first, then replaced by saved
		/// overrides.
		/// </summary>
		private Dictionary<Guid, HotkeyBinding> _hotkeyBindingMap;

		public IReadOnlyDictionary<Guid, HotkeyBinding> RawBindings => _hotkeyBindingMap;
		
		
		/// <summary>
		/// Initialize creates each of these with a function of the key (for KeyCodeName, the enum's
		/// name) and fills their Source dictionaries.
		/// </summary>
		public DictionaryProperty<KeyCode, string> KeyCodeName;
		
		public DictionaryProperty<Guid, KeyCode> DefaultKeyCodes, CurrentKeyCodes;

		public DictionaryProperty<Guid, string> HotkeyStrings;
		
		public DictionaryProperty<Guid, string> HotkeyNames;

		
		public KeyboardBindingTracker BindingTracker { get; private set; }
		
		public UnityEvent onInputChange;
		
		/// <summary>
		/// Raised when the binding tables are rebuilt, so dependents can detect that their cached
		/// bindings are out of date.
		/// </summary>
		public int BindingVersion { get; private set; }

		
		/// <summary>
		/// A duplicate is destroyed before it touches any shared state; the preset comes from the
		/// saved main settings before the first Initialize.
		/// </summary>
		public void Awake()
		{
			if (_instance != null)
			{
				DestroyImmediate(gameObject);
				return;
			}

			_instance = this;
			DontDestroyOnLoad(gameObject);

			_inputPresetType = GameState.DefaultSettings.сommonConfiguration.currentMainSettings.data.inputPresetType;
			
			Initialize();
		}

		/// <summary>
		/// Any other preset triggers a full rebuild; this also replaces BindingTracker, so a
		/// capture in progress is dropped without its callback.
		/// </summary>
		public void SetPresetType(EnumsStorage.InputPresetType presetType)
		{
			if (presetType == _inputPresetType)
			{
				return;
			}
			
			_inputPresetType = presetType;

			Initialize();
			
			onInputChange?.Invoke();
		}
		
		public void Update()
		{
			BindingTracker.Update();
		}
		
		/// <summary>
		/// Only the three listed modification types produce text; an unknown id or any other type
		/// gives an empty string.
		/// </summary>
		public string GetHotkeyModifier(Guid hotkeyId)
		{
			if (!_hotkeyBindingMap.ContainsKey(hotkeyId))
			{
				return string.Empty;
			}
			
			switch (_hotkeyBindingMap[hotkeyId].modificationType)
			{
				case InteractionModificationType.Ctrl:
					return "Ctrl";
				case InteractionModificationType.Shift:
					return "Shift";
				case InteractionModificationType.CtrlShift:
					return "Ctrl + Shift";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// The index is not checked, so an out-of-range value throws; the array is a copy made in
		/// Initialize.
		/// </summary>
		public ScriptableObjectDefinitions.Input.PlayerHotkey GetGridHotkey(int index)
		{
			return _gridHotkeys[index];
		}

		public ScriptableObjectDefinitions.Input.PlayerHotkey GetGridAlternativeHotkey(int index)
		{
			return _gridAlternativeHotkeys[index];
		}
		
		/// <summary>
		/// With no saved file the tables are rebuilt from defaults but BindingVersion stays
		/// unchanged; neither path raises onInputChange.
		/// </summary>
		public void ResetSettingsDefault()
		{
			if (!File.Exists(_overridePath))
			{
				InitializeBinding();
				
				UpdateKeyMaps();
				
				return;
			}
			
			File.Delete(_overridePath);
			
			InitializeBinding();

			UpdateKeyMaps();
			
			BindingVersion++;
		}
		
		/// <summary>
		/// Only entries that differ from the defaults are saved, and previously saved overrides
		/// survive unless changeMap names their id. Example: saved {A→F}, changeMap {A→default,
		/// B→G} gives [B→G], so A returns to its default.
		/// </summary>
		public void ApplyChangeSettings(Dictionary<Guid, KeyCode> changeMap)
		{
			var overrides = new List<HotkeyOverride>();
			
			foreach (var pair in changeMap)
			{
				// A hotkey with no keyboard default reads as None here, so any real key chosen for
				// it is saved as an override.
				if (DefaultKeyCodes[pair.Key] != pair.Value)
				{
					overrides.Add(new()
						{
							hotkeyIdStore = pair.Key.ToString(), 
							keyCode = pair.Value
						});
				}
			}
			
			if (File.Exists(_overridePath))
			{
				var existingJson = File.ReadAllText(_overridePath);
				var existingOverrides = (HotkeyOverrides)JsonUtility.FromJson(existingJson, typeof(HotkeyOverrides));

				foreach (var existingOverride in existingOverrides.overrides)
				{
					if (!changeMap.ContainsKey(Guid.Parse(existingOverride.hotkeyIdStore)))
					{
						overrides.Add(existingOverride);
					}
				}
			}
			
			// When nothing differs from the defaults, the file is deleted instead of writing an
			// empty list.
			if (overrides.Count <= 0)
			{
				ResetSettingsDefault();
				
				return;
			}
			
			var json = JsonUtility.ToJson(new HotkeyOverrides()
			{
				overrides = overrides.ToArray()
			}, true);

			File.WriteAllText(_overridePath, json);
			
			// Bindings are reset first so that overrides dropped from the file fall back to their
			// defaults before the new list is applied.
			InitializeBinding();

			UpdateBindings(new()
			{
				overrides = overrides.ToArray()
			});
			
			BindingVersion++;
			
			onInputChange?.Invoke();
		}
		
		/// <summary>
		/// Each preset has its own settings asset and override file, so the two presets keep
		/// separate saved keys; an unknown preset throws.
		/// </summary>
		private void Initialize()
		{
			string pathSuffix;

			switch (_inputPresetType)
			{
				case EnumsStorage.InputPresetType.Default:
				{
					pathSuffix = "/inputOverrides.json";
				
					_defaultConfig = GameState.DefaultSettings.сommonConfiguration.playerInputSettings;
					break;
				}
				case EnumsStorage.InputPresetType.Alternative:
				{
					pathSuffix = "/inputAlternativeOverrides.json";
				
					_defaultConfig = GameState.DefaultSettings.сommonConfiguration.playerAlternativeInputSettings;
					break;
				}
				default:
				{
					throw new NotImplementedException($"Input type '{_inputPresetType}' is not implemented.");
				}
			}
		
			_overridePath = $"{Application.persistentDataPath}{pathSuffix}";
			
			_hotkeyBindingMap = new();

			_gridHotkeys = _defaultConfig.gridHotkeys.ToArray();
			
			_gridAlternativeHotkeys = _defaultConfig.gridAlternativeHotkeys.ToArray();

			// Names default to the enum's name, and the settings' overwrites replace the names of
			// the keys they list.
			KeyCodeName = new(key => key.ToString());

			foreach (var overwrite in _defaultConfig.keyOverwrites)
			{
				KeyCodeName.Source[overwrite.keyCode] = overwrite.overwrite;
			}

			HotkeyNames = new(MissingHotkeyCallback);
			
			HotkeyStrings = new(_ => string.Empty);
			
			DefaultKeyCodes = new(_ => KeyCode.None);
			
			CurrentKeyCodes = new(MissingKeyCallback);
			
			// Order matters: InitializeBinding fills the tables created just above, and
			// LoadOverrides must follow so that saved keys replace the defaults.
			InitializeBinding();
			
			LoadOverrides();

			BindingTracker = new();
			
			BindingVersion++;
		}
		
		/// <summary>
		/// Every hotkey gets a name, but a default key code is recorded only for keyboard hotkeys
		/// whose buttonId is above zero; a repeated HotkeyId keeps the last entry.
		/// </summary>
		private void InitializeBinding()
		{
			_hotkeyBindingMap.Clear();
			
			HotkeyNames.Source.Clear();
			
			DefaultKeyCodes.Source.Clear();

			foreach (var hotkey in _defaultConfig.playerHotkeys)
			{
				_hotkeyBindingMap[hotkey.HotkeyId] = new(hotkey.GetRawBinding(), hotkey.modificationType);

				var hotkeyId = hotkey.HotkeyId;
				HotkeyNames.Source[hotkeyId] = hotkey.name;
				
				if ((hotkey.sourceType == RawSourceType.Keyboard) && (hotkey.buttonId > 0))
				{
					DefaultKeyCodes.Source[hotkey.HotkeyId] = (KeyCode)hotkey.buttonId;
				}
			}
		}
		
		
		private void LoadOverrides()
		{
			if (!File.Exists(_overridePath))
			{
				UpdateKeyMaps();
				
				return;
			}
			
			var json = File.ReadAllText(_overridePath);
			var overrides = (HotkeyOverrides)JsonUtility.FromJson(json, typeof(HotkeyOverrides));
			
			UpdateBindings(overrides);
		}
		
		/// <summary>
		/// Overrides whose id is no longer in the settings are skipped, so a stale file does not
		/// add bindings.
		/// </summary>
		private void UpdateBindings(HotkeyOverrides overrides)
		{
			foreach (var hotkeyOverride in overrides.overrides)
			{
				var hotkeyId = Guid.Parse(hotkeyOverride.hotkeyIdStore);
			
				if (_hotkeyBindingMap.ContainsKey(hotkeyId))
				{
					_hotkeyBindingMap[hotkeyId] = _hotkeyBindingMap[hotkeyId].Rebinding((int)hotkeyOverride.keyCode);
				}
			}
			
			UpdateKeyMaps();
		}
		
		/// <summary>
		/// Only keyboard bindings appear; an unbound key (None) gets a key-code entry but no
		/// display string. Example: a type with Ctrl and Shift flags and key S gives
		/// "&lt;nobr&gt;[Ctrl] + [Shift] + [S]&lt;/nobr&gt;".
		/// </summary>
		private void UpdateKeyMaps()
		{
			var stringBuilder = new StringBuilder();
			
			HotkeyStrings.Source.Clear();
			
			CurrentKeyCodes.Source.Clear();
			
			foreach (var pair in _hotkeyBindingMap)
			{
				if (pair.Value.binding.sourceType == RawSourceType.Keyboard)
				{
					var keyCode = (KeyCode)pair.Value.binding.buttonId;
			
					CurrentKeyCodes.Source[pair.Key] = keyCode;
					
					if (keyCode == KeyCode.None)
					{
						continue;
					}

					stringBuilder.Clear();
					stringBuilder.Append("<nobr>");
					
					if (pair.Value.modificationType.HasFlag(InteractionModificationType.Ctrl))
					{
						stringBuilder.Append("[Ctrl] + ");
					}
			
					if (pair.Value.modificationType.HasFlag(InteractionModificationType.Shift))
					{
						stringBuilder.Append("[Shift] + ");
					}
					
					stringBuilder.Append($"[{KeyCodeName[keyCode]}]");
					stringBuilder.Append("</nobr>");

					HotkeyStrings.Source[pair.Key] = stringBuilder.ToString();
				}
			}
		}
		
		
		private string MissingHotkeyCallback(Guid hotkeyId)
		{
			Debug.LogError($"Missing '{hotkeyId}' hotkey in settings.");
			
			return string.Empty;
		}

		/// <summary>
		/// The name comes from HotkeyNames, so an id that is also unknown there logs a second error
		/// before None is returned.
		/// </summary>
		private KeyCode MissingKeyCallback(Guid hotkeyId)
		{
			var name = HotkeyNames[hotkeyId];
			
			Debug.LogError($"Hotkey '{name}' is not keyboard binding.");
			
			return KeyCode.None;
		}
		
		
		
	}
}
