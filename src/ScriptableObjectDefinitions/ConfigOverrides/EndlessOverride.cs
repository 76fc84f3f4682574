/*
 * Adjusts the current endless mission's settings when the override is applied, and round-trips its
 * one flag through a save struct. OverrideMissionConfig checks the mission type, picks load hints
 * for the chosen difficulty and stores itself in the settings. Unless it is loading from a save,
 * it then swaps in a cloned mission config whose waves no longer grow health without limit. Save
 * and Load carry only waveUnitsHealthIncrease, so hints are rebuilt each time the override is
 * applied.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Components.SingletonComponents;
using Unity.Collections;
using UnityEngine;
using Utility.InterfacesStorage;

namespace ScriptableObjectDefinitions.ConfigOverrides
{
	[Serializable]
	public struct EndlessOverride : IConfigOverride
	{
		public bool waveUnitsHealthIncrease;
		
		public LoadHintsSettings.LoadHintData[] hints;

		public void OverrideMissionConfig(ref CurrentSettingsSingleton currentSettings, bool fromSave)
		{
			// When the flag is set, nothing is checked or changed, and endlessOverride in the
			// settings keeps its previous value.
			if (waveUnitsHealthIncrease)
				return;
			if (currentSettings.missionConfiguration.type != MissionConfiguration.MissionType.Endless)
				throw new ArgumentException(
					"Invalid override! Only MissionType.Endless allowed for this override!");

			var difficulty = currentSettings.missionConfiguration.difficulties[currentSettings.difficultyIndex];
			// Keeps only hints whose supportedMissions contain the current difficulty, then
			// shuffles them by sorting on fresh GUIDs.
			hints = currentSettings.globalSettings.data.loadHintsSettings.hints
				.Where(h => h.supportedMissions.Contains(difficulty)).OrderBy(_ => Guid.NewGuid()).ToArray();
			currentSettings.endlessOverride = this;
			// A loaded mission keeps its config as it is; only the hints and the stored override
			// are set.
			if (fromSave)
			{
				Debug.Log("<color=orange> Endless override applied </color>");
				return;
			}

			var newMissionConfig = currentSettings.missionConfiguration.Clone() as MissionConfiguration;
			difficulty = newMissionConfig.difficulties[currentSettings.difficultyIndex];
			// Edits go to an instantiated copy of the waves asset, not to the asset the original
			// config points at.
			difficulty.wavesSettings = UnityEngine.Object.Instantiate(difficulty.wavesSettings);
			for (var i = 0; i < difficulty.wavesSettings.waves.Length; i++)
			{
				var wave = difficulty.wavesSettings.waves[i];
				if (wave.increaseHealthMode == HealthIncreaseMode.Infinite)
					wave.increaseHealthMode = HealthIncreaseMode.None;
			}
			newMissionConfig.difficulties[currentSettings.difficultyIndex] = difficulty;
			currentSettings.missionConfiguration = newMissionConfig;
			Debug.Log("<color=orange> Endless override applied </color>");
		}

		public EndlessOverrideSaveData Save()
		{
			return new EndlessOverrideSaveData {waveUnitsHealthIncrease = waveUnitsHealthIncrease};
		}
	}

	[Serializable]
	public struct EndlessOverrideSaveData
	{
		public bool waveUnitsHealthIncrease;

		public EndlessOverride Load()
		{
			return new EndlessOverride {waveUnitsHealthIncrease = waveUnitsHealthIncrease};
		}
	}
}
