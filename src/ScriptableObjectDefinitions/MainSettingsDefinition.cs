/*
 * Stores the player-facing options as one MainSettings value: volume levels, gameplay and display
 * toggles, stream-event switches and video settings. The value sits inside an editor asset, so a
 * preset can be created from the menu. MainSettings adds a one-line text dump through ToString and
 * a field-by-field Equals, which callers can use to tell whether two settings snapshots differ.
 */
using System;
using Attributes;
using Options;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "mainSettingsData", menuName = "DNO/Settings/Main Settings Data", order = 0)]
    public class MainSettingsDefinition : ScriptableObject
    {
        public MainSettings data;
    }

    [Serializable]
    public class MainSettings : IEquatable<MainSettings>
    {
        /// <summary>
        /// Not printed by ToString and not compared by Equals.
        /// </summary>
        public int version;
        
        [Header("Sound settings")]
        [Space(10)]
        public float commonVolumeLevel;
        public float musicVolumeLevel;
        public float effectVolumeLevel;
        public float notificationsVolumeLevel;
        public float interfaceVolumeLevel;
        public float unitResponseVolumeLevel;
        public float ambienceVolumeLevel;
        public float cutscenesVolumeLevel;
        public bool hasAttackNotificationsSound;
        public bool soundUnfocus;
        
        [Header("Game settings")]
        [Space(10)]
        public int languageIndex;
        public EnumsStorage.AutoSaveState autoSaveState;
        [Range(0, 4)]
        public int autoSaveCount;
        public bool showControlTips;
        public bool showMissionInfo;
        public bool alwaysEnableDamagedBars;
        public bool alwaysShowSilhouettes;
        public bool alwaysShowAttackRadius;
        public bool showGrass;
        public EnumsStorage.BarShowMode barsShowMode;
        public int diplomacyOption;
        /// <summary>
        /// Printed by ToString but not compared by Equals, so two settings that differ only here
        /// count as equal.
        /// </summary>
        public EnumsStorage.InputPresetType inputPresetType;
        public bool twitchWaves;
        public bool twitchVotes;
        public bool twitchUnits;
        
        [Header("Video settings")]
        [Space(10)]
        public Options.Options.VideoSettings videoSettings;

        /// <summary>
        /// Joins each field as a label and value with bar separators and ends with the video
        /// settings text. For example, a common volume of 0.5 yields a string starting "| common
        /// Volume Level: 0.5".
        /// </summary>
        public override string ToString()
        {
            return "| common Volume Level: " + commonVolumeLevel +
                   " | music Volume Level: " + musicVolumeLevel +
                   " | effect Volume Level: " + effectVolumeLevel +
                   " | notifications Volume Level: " + notificationsVolumeLevel +
                   " | interface Volume Level:" + interfaceVolumeLevel +
                   " | unitResponse Volume Level:" + unitResponseVolumeLevel +
                   " | ambience Volume Level:" + ambienceVolumeLevel +
                   " | cutscenes Volume Level:" + cutscenesVolumeLevel +
                   " | play sound unfocus: " + soundUnfocus +
                   " | hasAttackNotificationsSound: " + hasAttackNotificationsSound +
                   " | language Index: " + languageIndex +
                   " | autoSave State: " + autoSaveState +
                   " | autoSave Count: " + autoSaveCount +
                   " | show Control Tips: " + showControlTips +
                   " | input preset type: " + inputPresetType +
                   " | show Mission Info: " + showMissionInfo +
                   " | always Enable Damaged Bars: " + alwaysEnableDamagedBars +
                   " | alwaysShowAttackRadius: " + alwaysShowAttackRadius +
                   " | always Show Silhouettes: " + alwaysShowSilhouettes +
                   " | showGrass: " + showGrass +
                   " | barsShowMode: " + barsShowMode +
                   " | diplomacyOption: " + diplomacyOption +
                   " | twitchWaves: " + twitchWaves +
                   " | twitchVotes: " + twitchVotes +
                   " | twitchUnits: " + twitchUnits +
                   " " + videoSettings;
        }

        /// <summary>
        /// Compares floats exactly with float.Equals, so 0.5 and 0.50001 differ, while two NaN
        /// values compare equal. The other parameter must not be null, because the first comparison
        /// reads its field. Only this typed overload exists; object.Equals and GetHashCode keep
        /// their inherited behaviour.
        /// </summary>
        public bool Equals(MainSettings other)
        {
            return commonVolumeLevel.Equals(other.commonVolumeLevel) && 
                   musicVolumeLevel.Equals(other.musicVolumeLevel) &&
                   effectVolumeLevel.Equals(other.effectVolumeLevel) && 
                   notificationsVolumeLevel.Equals(other.notificationsVolumeLevel) &&
                   interfaceVolumeLevel.Equals(other.interfaceVolumeLevel) && 
                   unitResponseVolumeLevel.Equals(other.unitResponseVolumeLevel) &&
                   ambienceVolumeLevel.Equals(other.ambienceVolumeLevel) && 
                   cutscenesVolumeLevel.Equals(other.cutscenesVolumeLevel) &&
                   hasAttackNotificationsSound == other.hasAttackNotificationsSound && 
                   soundUnfocus == other.soundUnfocus &&
                   languageIndex == other.languageIndex && 
                   autoSaveState == other.autoSaveState && 
                   autoSaveCount == other.autoSaveCount && 
                   showMissionInfo == other.showMissionInfo &&
                   showControlTips == other.showControlTips && 
                   alwaysEnableDamagedBars == other.alwaysEnableDamagedBars &&
                   alwaysShowSilhouettes == other.alwaysShowSilhouettes && 
                   alwaysShowAttackRadius == other.alwaysShowAttackRadius &&
                   showGrass == other.showGrass && 
                   barsShowMode == other.barsShowMode && 
                   diplomacyOption == other.diplomacyOption &&
                   videoSettings.Equals(other.videoSettings) &&
                   twitchWaves == other.twitchWaves &&
                   twitchVotes == other.twitchVotes &&
                   twitchUnits == other.twitchUnits;
        }
    }
}
