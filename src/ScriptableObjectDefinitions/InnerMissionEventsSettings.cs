/*
 * One editor asset holds per-mission scripted-event tuning for the campaign: branch-choice panel
 * data, cutscenes, trigger distances, camera timings, character messages, spawn positions and boss
 * display data, grouped under inspector headers by mission. Alongside it sit the serializable
 * helper types it embeds: pickable-resource definitions per mission, camera move data and tutorial
 * step timings. CameraCustomMoveData is the only type with behaviour. Its Init turns the editor
 * AnimationCurve array into blittable curves and its Dispose releases them, so Init must run
 * before the blittable array is read, and Dispose once the curves are no longer needed. Prefab
 * fields are integer identifiers marked with UniqueIdentifierReference.
 */
using UnityEngine;
using UI;
using Unity.Mathematics;
using System.Collections.Generic;
using Attributes;
using static UI.ChangeMissionBranchPanel;
using Unity.Properties;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using Utility;
using FMODUnity;             
using UnityEngine.Localization; 

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "InnerMissionEventsSettings", menuName = "DNO/Settings/create InnerMissionEventsSettings")]

    public class InnerMissionEventsSettings : ScriptableObject
    {
        [Header("Mission 0")] 
        public ChangeMissionPanelData mission0ChangeMissionBranchData;
        public float mission0ChangeBranchTriggerBomjDistance;
        public CutScenesDefinition mission0ChangeMissionBranchCutsceneStart;
        
        [Header("Mission 1")] 
        public ChangeMissionPanelData mission1ChangeMissionBranchData;
        
        
        [Header("Mission 3 (-2001413388)")] 
        public float mission3WinPanelTime;
        public ChangeMissionPanelData mission3ChangeMissionBranchData;
        public float mission3ChangeBranchEnemyDistance;
        public CutScenesDefinition mission3ChangeMissionBranchCutsceneStart;
        
        [Header("Mission 3a (-1686517888)")]
        public ChangeMissionPanelData mission3aChangeMissionBranchData;
        public float mission3aChangeBranchEnemyDistance;
        public CutScenesDefinition mission3aChangeMissionBranchCutsceneStart;
        
        [Header("Mission 4a (1171731732)")]
        public CharacterMessageContainer mission4aScottMessage;
        /// <summary>
        /// An array field, so an empty array is a valid serialized value.
        /// </summary>
        public CharacterMessageContainer[] scottInBattleMessages;
        
        [Header("Mission 5 (all variation)")]
        public string mission5ChangeBranchSaveName;
        public float mission5CameraTransitionTime;
        public float mission5ToPanelOpenTime;

        public Sprite mission5BossIcon;
        /// <summary>
        /// LocalizedString resolves the boss name through the localization tables, not from a fixed
        /// string.
        /// </summary>
        public LocalizedString mission5BossLocale;
        public float mission5BossHPLineHideTime;
        public ChangeMissionPanelData mission5ChangeMissionBranchData;
        public ChangeMissionPanelData mission5bChangeMissionBranchData;
        public ChangeMissionPanelData mission5aChangeMissionBranchData;
        public CutScenesDefinition mission5ChangeMissionBranchCutsceneStart;
        public CutScenesDefinition mission5bChangeMissionBranchCutsceneStart;
        public CutScenesDefinition mission5aChangeMissionBranchCutsceneStart;
        
        [Header("Mission 6 (-1286678774)")]
        public float mission6WinPanelTime;
        public CameraCustomMoveData mission6CameraMoveData;
        /// <summary>
        /// An FMOD EventReference that names the sound event to play, not an audio clip.
        /// </summary>
        public EventReference mission6EndSound;
        
        [UniqueIdentifierReference(false)]
        public int mission6TempleGlowEffect;
        
        [UniqueIdentifierReference(false)]
        public int[] mission6TempleEffects;
        /// <summary>
        /// Edited separately from mission6TempleEffects; nothing in this type keeps the two array
        /// lengths equal.
        /// </summary>
        public float[] mission6TempleTimings;
        
        public CameraCustomMoveData mission6CameraMoveDataToEnemies;
        public CameraCustomMoveData mission6CameraMoveDataToTempleInEnd;
        
        [UniqueIdentifierReference(false)]
        public int mission6EnemyEffect;
        [UniqueIdentifierReference(false)]
        public int mission6EnemyForSpawn;
        public int mission6CountForSpawn;
        /// <summary>
        /// Three-component positions, unlike the float2 caravan and message positions of the 6a and
        /// 6b variants below.
        /// </summary>
        public float3 mission6PositionForSpawn;
        public float3 mission6PositionForSpawnCamera;
        public float3 mission6PositionForWave;
        public float mission6TimeToSpawn;
        public float mission6WaveEffectOffset;
        public float mission6WaveSpeed;
        public float mission6ReturnToTempleTime;
        
        [Header("Mission 6b (-1473307584)")]
        public float mission6bTriggerCaravanDistance;
        /// <summary>
        /// A float2 holds only x and y, so no height is stored for this target.
        /// </summary>
        public float2 mission6bCaravanTargetPosition;
        
        [Header("Mission 6a (428870644)")]
        public float mission6aTriggerCaravanDistance;
        public float2 mission6aCaravanTargetPosition;
        public float mission6aLabirintMessageDistance;
        public float2 mission6aLabirintMessagePosition;
        public CharacterMessageContainer mission6aLabirintMessage;
        public CharacterMessageContainer mission6aWaveMessage;
        
        
        [Header("Mission 7x (-265554580)")]
        public float mission7xEnemyAttackTime;
        public CutScenesDefinition mission7xAltewrnativeCutscene;
        
        
        [Header("Mission 8b (1212891547)")] 
        public Sprite mission8bBossIcon;
        public LocalizedString mission8bBossLocale;
        public float mission8bBossHPLineHideTime;
        public CharacterMessageContainer mission8bBossDeathMessage;
        public CharacterMessageContainer mission8bStartMissionWithBossMessage;
        public float mission8bStartMissionWithBossMessageTime;
        
        
        [Header("Mission 8c (13673588)")]
        public float3 mission8cWinCameraPosition;
        public float mission8cWinCameraZoom;
        
        
        [Header("Mission 9 (57808652)")]
        public float mission9CameraTransitionTime;
        public float mission9StartNewMissionTime;
        public float mission9WinPanelTime;
        public float3 mission9ShanharOnGiantPosition;
        
        [UniqueIdentifierReference(false)]
        public int mission9ShanharOnGiantPrefab;
        public CharacterMessageContainer mission9KingTownHallVisibleMessage;
        public CharacterMessageContainer mission9aKingTownHallVisibleMessage;
        
        
        [Header("Mission 9bx (975078832)")]
        public float mission9bxWinUiHideDelay;

        
        [Header("Mission 10 (891890970)")]
        public float mission10CameraTransitionTime;
        public float mission10OpenPanelTime;
        public string mission10ChooseLeftText;
        public string mission10ChooseRightText;
        public CutScenesDefinition mission10RightCutscene;
        /// <summary>
        /// An Addressables reference, so the video is loaded through Addressables when requested
        /// instead of being stored inside this asset.
        /// </summary>
        public AssetReference Mission10CustomСhoiceVideoClipReference;
            
        [Header("Mission 10a (-18442317)")]
        public string mission10aChooseLeftText;
        public string mission10aChooseRightText;
        public CutScenesDefinition mission10aRightCutscene;
        public AssetReference Mission10aCustomСhoiceVideoClipReference;
        
        
        [Header("Mission 1aa (669943558)")]
        public float2 mission1aaTargetPosition;
        public float mission1aaTargetRange;
        [UniqueIdentifierReference(false)]
        public int[] mission1aaEscortTypes;
        
        
        [Header("Mission 9bx (975078832)")]
        public CharacterMessageContainer[] mission9bxCitizenMessages;
        public CharacterMessageContainer[] mission9bxDoubleCitizenMessages;
        /// <summary>
        /// Edited separately from mission9bxUniqueHPValueMessages; nothing here keeps the two array
        /// lengths equal.
        /// </summary>
        public float[] mission9bxUniqueEnemyHPValues;
        public CharacterMessageContainer[] mission9bxUniqueHPValueMessages;
        public Sprite mission9bxBossIcon;
        public LocalizedString mission9bxBossLocale;
        public float mission9bxBossIHPHideTime;
        
        [Header("Campaign tutorial data")]
        public AssetReference[] customTutorialVideos;
        public TutorialMissionData mission1atData;
        public TutorialMissionData mission1xData;
        
        [Header("Mission Pickable")]
        public List<MissionPickableDefinition> missionPickable;
        
        [Header("Alternative win lose camera move")]
        public float winloseZoom;
        public float winloseSlope;
        public float winloseRotatingSpeed;
        public float winloseToStartPositionTime;
        
        [Header("Ritual camera move")]
        public float ritualZoom;
        public float ritualSlope;
        public float ritualRotatingSpeed;
        public float ritualToStartPositionTime;
        public float ritualEndTime;

        [Header("Shanhar character missions")]
        [FormerlySerializedAs("sarrangaMissionsIds")] 
        public int[] shanharCharacterMissionsIds;
        
        [Header("Rebel Snut character missions")]
        public int[] rebelSnutCharacterMissionsIds;
        
        [Header("Saranga Snut character missions")]
        public int[] sarangaSnutCharacterMissionsIds;

        public EndCampaignChoiceWindow endCampaignCustomСhoiceWindow;
    }

    [System.Serializable]
    public class MissionPickableDefinition
    {
        public int missionId;
        
        public Sprite resourceIco;
        public Sprite resourceParameterIco;
        public string resourceName;
        public string resourceDescription;
        public string resourceLeftHint;
        
        public MissionPickable totalEnemyBuilding;
        public List<MissionPickable> pickable;
    }

    [System.Serializable]
    public class MissionPickable
    {
        [UniqueIdentifierReference(false)]
        public int objectId;
        public Structs.PickableSpawnData spawnData;
    }

    [System.Serializable]
    public class CameraCustomMoveData
    {
        /// <summary>
        /// Source curves edited in the inspector. Init reads curves.Length, so it throws if this
        /// array is null.
        /// </summary>
        public AnimationCurve[] curves;

        [HideInInspector]
        public Utility.BlittableAnimationCurve.AnimationCurve[] blittableCurves;
        
        public float3 startPosition;
        public float toStartPositionDuration;

        /// <summary>
        /// Rebuilds blittableCurves from curves, one converted curve per index. With three curves
        /// it allocates an array of three and converts curves[0], curves[1] and curves[2] in order.
        /// </summary>
        public void Init()
        {
            // Disposing first releases the curves from an earlier Init call, so a second Init does
            // not leave the previous set unreleased.
            Dispose();
            
            blittableCurves = new Utility.BlittableAnimationCurve.AnimationCurve[curves.Length];
            for (var i = 0; i < curves.Length; i++)
            {
                blittableCurves[i] = Utility.BlittableAnimationCurve.CurveConversion.ToDotsAnimationCurve(curves[i]);
            }
        }

        /// <summary>
        /// Can be called more than once: after the first call the array is null, and later calls
        /// return at once.
        /// </summary>
        public void Dispose()
        {
            if (blittableCurves == null)
            {
                return;
            }

            foreach (var c in blittableCurves)
            {
                // Entries that were never created are skipped, so a partly filled array releases
                // only the curves that were allocated.
                if (c.IsCreated)
                {
                    c.Dispose();
                }
            }
            // Clearing the field marks the curves as released and makes the next Dispose return
            // early.
            blittableCurves = null;
        }
        
    }

    [System.Serializable]
    public class TutorialMissionData
    {
        [Space]
        public float step1MessageTime;
        public TutorialMessageData step1Message;
        
        [Space]
        public float step2MessageTime;
        public TutorialMessageData step2Message;
        
        
        [Space]
        public TutorialMessageData step3Message;
        
        [Space]
        public float3 step4CameraPosition;
        public TutorialMessageData step4message;
        public float step4messageTime;
        
        [Space]
        public float step5Time;
    }
}
