/*
 * Holds the game-wide settings asset. GameSettingsDefinition wraps one GameWorldSettings, a large
 * serializable bag of inspector-edited values: shaders, materials, prefab identifiers, camera,
 * cursor, spell, market, disaster and citizen tuning. The NativeArray and
 * NativeParallelMultiHashMap fields sit beside the serialized data and are empty until code
 * assigns them. The five camera accessor methods at the end choose, for each call, either the
 * global value or the per-player override in a PlayerInitialDataConfig.
 */
using System;
using System.Collections.Generic;

using Components;
using Components.Structs;

using UnityEngine;
using UnityEngine.Serialization;


using Utility;
using Utility.BlittableAnimationCurve;
using AnimationCurve = Utility.BlittableAnimationCurve.AnimationCurve;
using Attributes;
using DG.Tweening;
using Unity.Collections;
using Unity.Mathematics;
using Keyframe = UnityEngine.Keyframe;

using ScriptableObjectDefinitions.Structs;
using static FMODUnity.RuntimeManager;
using Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    /// <summary>
    /// The CreateAssetMenu entry lets designers create the asset from the Assets menu; code reads
    /// the settings through its data field.
    /// </summary>
    [CreateAssetMenu(fileName = "gameSettingsDefinition", menuName = "DNO/Settings/Game Settings Data",
        order = 0)]
    public class GameSettingsDefinition : ScriptableObject
    {
        public GameWorldSettings data;
    }

    [Serializable]
    public class GameWorldSettings
    {
        [Space]
        [Header("=========== STATIC SETTINGS ============")]
        public ComputeShader fogOfWarComputeShader;
        public Material attackRangeDrawMaterial;
        public Material[] trailsDrawMaterials;
        public Material cocoonRayDrawMaterial;
        public FogRevealPrefabs fogRevealPrefabs;

        public UISettings uiSettings;
        public InnerMissionEventsSettings innerMissionEventsSettings;
        public float mission3aBossHpLowPercentage;
        public SoundSettings soundSettings;
        
        public LoadHintsSettings loadHintsSettings;
        public EventTriggerObjectTagSetDefinition triggerObjectTags;
        public GlobalTwitchSettings globalTwitchSettings;
        public float additionalTreesFadingOffset;

        [Space]
        [Header("Other Settings")]
        public float gravity;

        public float flySpeedMultiplierValue;
        public float afterExplosionDelay;

        public float2 explosionAnglesRange;
        /// <summary>
        /// Range only limits the inspector slider; values set from code or older assets are not
        /// clamped.
        /// </summary>
        [Range(0.1f, 3f)] public float explosionForceAccelerator;
        [Range(0f, 10f)] public float verticalObjectOffsetForExplosion;
        public float2 arrowsStuckInObstacleTimeRange;

        /// <summary>
        /// Stores an integer identifier, not an object reference, like every field marked with
        /// UniqueIdentifierReference here.
        /// </summary>
        [UniqueIdentifierReference]
        public int linkFlagPrefab;

        [UniqueIdentifierReference]
        public int collisionExplosionPrefab;

        [UniqueIdentifierReference]
        public int destructionDustPrefab;
        
        [UniqueIdentifierReference]
        public int destructionDustPrefabUndead;

        public float destroyTime;
        public float destroyVelocity;
        public float destroyDustVelocity;
        
        public float destroyDelay;
        public float destroyDustDelay;
        
        public Texture destructionNoise;

        public float genericDeathTime;
        public float genericDeathRotationSpeed;

        [SerializeField] public ArmorWeaponMatrix armorWeaponMatrix;
        /// <summary>
        /// Unity does not serialize NativeArray, so this field holds nothing in the asset. Whatever
        /// allocates it must also dispose it.
        /// </summary>
        public NativeArray<float> armorWeaponMatrixNative;

        [Space]
        public int maxUnitTrainingCountPerBuilding;

        /// <summary>
        /// FormerlySerializedAs keeps data saved under the old field name, so assets made before
        /// the rename still load into it.
        /// </summary>
        [FormerlySerializedAs("underAttackIndicatorCooldown")] public float underAttackUiIndicatorLifetime;
        
        [FormerlySerializedAs("underAttackAlertCooldown")]
        public float underAttackPerAreaEventCooldown;
        /// <summary>
        /// The header says this value must be a multiple of 4; the code does not check it.
        /// </summary>
        [Header("Должно быть кратно 4")]
        public int underAttackAreaSize;
        public float underAttackGlobalAudioCooldown;

        [Space]
        public float corpseToZombieTime;
        
        [UniqueIdentifierReference]
        public int[] cadaverPrefabs;

        [UniqueIdentifierReference]
        public int[] mainLichSpawnPrefabs;

        public float disbandHoldTime;

        [Space] [Header("Camera settings")] 
        public float cameraAllowedMovementAreaSize;

        /// <summary>
        /// This value and the next are used only when the PlayerInitialDataConfig passed to the
        /// accessor methods does not override them.
        /// </summary>
        public float minZoomDragMoveMultiplier = 0.1f;
        public float maxZoomDragMoveMultiplier = 4f;
        [Header("Camera zoom")] 
        public bool inverseScroll;
        public float initialZoom;
        public float zoomSpeed;
        public float zoomCameraAcceleration;
        /// <summary>
        /// Unlike initialZoom and the drag multipliers, this is not only read directly; ZoomLimit
        /// picks between it and the per-player value.
        /// </summary>
        public float2 zoomLimit;

        [Header("Camera rotation")] 
        public float slopeSeed;
        public float initialRotation;
        public float initialSlope;
        public float2 initialPosition;
        public float commandRotationSpeed;
        public float northRotationSpeed;
        public float2 slopeLimit;

        [Header("Camera borders movement")] 
        public bool screenMoveBorders;
        public float2 screenMoveBordersSize;

        [Header("Camera movement")] 
        public bool moveCameraKeys;
        public float2 moveCameraSpeed;
        public float moveCameraAcceleration;

        [Header("Camera drag movement")]
        public float dragMovementSpeed;
        
        /// <summary>
        /// The BetterEnum attributes on this and the key fields below name the enum type to show in
        /// the inspector.
        /// </summary>
        [BetterEnum(typeof(MouseInputButtonType))]
        public MouseInputButtonType mainDragButton;
        
        [BetterEnum(typeof(ControlButtonState))]
        public ControlButtonState secondDragButton;

        [Header("Camera win/lose movement")] 
        public float winloseZoom;
        public float winloseSlope;
        public float winloseRotatingSpeed;
        public float winloseToStartPositionTime;
        /// <summary>
        /// Holds an editable curve alongside the hidden
        /// Utility.BlittableAnimationCurve.AnimationCurve of the same purpose; nothing in this file
        /// copies one into the other.
        /// </summary>
        public UnityEngine.AnimationCurve winLoseMoveCurve;

        [HideInInspector] public Utility.BlittableAnimationCurve.AnimationCurve winLoseMoveCurveBlittable;

        [Header("Win/lose timing")] 
        public float winLoseUiHideDelay;
        public float winLoseUiShowDelay;
        public float winLoseSoundDelay;
        public float winDelay;
        public float loseDelay;
        
        [Header("Time speed settings")] 
        public int maximumTimeSpeed;
        [BetterEnum(typeof(KeyCode))]
        public KeyCode timeSpeedToggleButton;
        [BetterEnum(typeof(KeyCode))]
        public KeyCode timeSpeedPlusButton;
        [BetterEnum(typeof(KeyCode))]
        public KeyCode timeSpeedMinusButton;

        [BetterEnum(typeof(KeyCode))]
        [Header("Construction buttons settings")]
        public KeyCode rotationButton;

        /// <summary>
        /// Army, citizens and enemies each get their own CollisionSettings instance, so tuning one
        /// group leaves the others unchanged.
        /// </summary>
        [Header("Army Collision settings")]
        public CollisionSettings collisionSettings;
        
        [Header("Citizen Collision Settings")]
        public CollisionSettings citizenCollisionSettings;
        
        [Header("Enemy Collision Settings")]
        public CollisionSettings enemyCollisionSettings;
        
        [Header("Enemy Behaviour Settings")]
        public EnemyBehaviourSettings waveMeleeEnemySettings;
        
        [Header("Army move settings")]
        public ArmyMoveSettings armyMoveSettings;

        [Header("Formation groups")]
        public FormationGroupMoveSettings formationGroupMoveSettings;

        [Header("Mana settings")]
        public ManaSettings manaSettings;

        [Header("Build process properties")]
        [FormerlySerializedAs("WorkersPerformancePerSecond")]
        public float workersPerformancePerSecond;
        
        public float underAttackRepairDelay;
        
        public BuildResourcesCoefficients buildResourcesCoefficients;
        public ConstructionProcessPrefabs constructionProcessPrefabs;
        public ConstructionProcessPrefabs constructionUndeadProcessPrefabs;

        /// <summary>
        /// ColorUsage(true, true) shows the alpha channel and allows HDR values above 1 in the
        /// color picker.
        /// </summary>
        [ColorUsage(true, true)]
        public Color blockedBuildingFillColor;
        [ColorUsage(true, true)]
        public Color inRangeBuildingFillColor;

        [Header("Resource sources utilities")]
        public float fishResourceBarOffset;
        public float bigCliffResourceBarOffset;
        public float smallCliffResourceBarOffset;
        public float bushRegrowTime;

        [Header("Resources prefabs")]
        [UniqueIdentifierReference]
        public int foodViewPrefab;
        [UniqueIdentifierReference]
        public int woodViewPrefab;
        [UniqueIdentifierReference]
        public int stoneViewPrefab;
        [UniqueIdentifierReference]
        public int ironViewPrefab;
        [UniqueIdentifierReference]
        public int corpseViewPrefab;
        [UniqueIdentifierReference]
        public int bonesPrefab;

        [Header("Indicators configuration")]
        [UniqueIdentifierReference]
        public int indicatorPrefab;
        [UniqueIdentifierReference]
        public int indicatorViewPrefab;
        public float indicatorSwitchCooldown;
        public float indicatorInRowSize;

        public float2 scaleLimits;
        public float2 pickableScaleLimits;
        public float3 defaultOffset;
        public CharacterMessageContainer waveMessage;
        
        public float minCameraZoomForMinimapIndicators;

        public Vector3 screenOffsetForIndicatorsTopBottomWidth;

        [Header("Tombstones prefabs")]
        [UniqueIdentifierReference]
        public int[] tombstoneOne;

        [Header("Citizens prefabs")]
        public CitizenPrefabReferenceSet unemployed;
        public CitizenPrefabReferenceSet worker;

        /// <summary>
        /// Assets saved when this field was named porter still load into forester.
        /// </summary>
        [FormerlySerializedAs("porter")]
        public CitizenPrefabReferenceSet forester;
        
        public CitizenPrefabReferenceSet woodcutter;
        public CitizenPrefabReferenceSet berryPicker;
        public CitizenPrefabReferenceSet gravedigger;
        public CitizenPrefabReferenceSet builder;
        public CitizenPrefabReferenceSet fisher;
        public CitizenPrefabReferenceSet farmer;
        public CitizenPrefabReferenceSet stoneMiner;
        public CitizenPrefabReferenceSet ironMiner;
        public CitizenPrefabReferenceSet soulBlacksmith;

        [UniqueIdentifierReference]
        public int corpseSmellPrefab;
        [UniqueIdentifierReference]
        public int workerSelectionPrefab;

        public float citizenEffectPoint;
        public float citizenFearCooldown;
        public float citizenFearRadius;
        
        public float citizenWorkDistributionDelay;
        
        [Header("Spells Settings")]
        public float spellTargetRotationSpeed;
        public MeteoriteSpellData meteoriteSpellData;
        public HealSpellData healSpellData;
        public SummonSpellData summonSpellData;
        public SummonSpellData undeadSummonSpellData;
        public DeathRaySpellData deathRaySpellData;
        public UndeadResurrectionSpellData undeadResurrectionSpellData;

        /// <summary>
        /// Hidden in the inspector, so these curves are not edited by hand; nothing in this file
        /// fills them.
        /// </summary>
        [HideInInspector] public Utility.BlittableAnimationCurve.AnimationCurve meteoriteExplosionCameraShakeCurveBlittable;
        [HideInInspector] public Utility.BlittableAnimationCurve.AnimationCurve meteoriteFlyCameraShakeCurveBlittable;

        [Header("Market Settings")]
        public int airshipResourceCapacity;
        public AllResourcesExchangeRates defaultRates;

        public float airShipFlightTime;

        public float unloadingAnimTime;
        public float airShipAnchorHeight;
        public float airshipUnloadingTime;

        public Vector3 targetForFlight;
        public float hesitationSpeed;
        public float hesitationRadianFactor;
        public float arcRadius;

        public float fallTime;
        public float preFallTime;

        [UniqueIdentifierReference]
        public int airshipId;

        [Header("Cursor settings")]
        public Texture2D defaultCursor;
        public Vector2 defaultCursorHotspot;

        public  Texture2D targetCursor;
        public  Vector2 targetCursorHotspot;

        public  Texture2D inputTowerCursor;
        public  Vector2 inputTowerCursorHotspot;

        public  Texture2D loadCursor;
        public  Vector2 loadCursorHotspot;

        public  Texture2D interactionCursor;
        public  Vector2 interactionCursorHotspot;

        public  Texture2D castTargetCursor;
        public  Vector2 castTargetCursorHotspot;

        public  Texture2D attackTargetCursor;
        public  Vector2 attackTargetCursorHotspot;
        
        public  Texture2D forbidAttackTargetCursor;
        public  Vector2 forbidAttackTargetCursorHotspot;

        public  Texture2D drawCursor;
        public  Vector2 drawCursorHotspot;
        
        [Range(0.01f, 1f)] public float loadCursorAnimationTimePerFrame;

        /// <summary>
        /// A managed list of frames; loadCursorAnimationTimePerFrame above sets how long each one
        /// stays up.
        /// </summary>
        public  List<Texture2D> loadCursorAnimations;

        [Header("Ground cursors")]
        [UniqueIdentifierReference]
        public  int attackGroundCursor;

        [UniqueIdentifierReference]
        public  int moveGroundCursor;

        [UniqueIdentifierReference]
        public  int formationGroundView;
        
        [UniqueIdentifierReference]
        public  int formationDirectionArrow;

        [UniqueIdentifierReference]
        public  int groundAttackArea;
        
        public  float formationGroundViewTimer;
        public float trackLineTimer;

        public Color formationMoveMainColor;
        public Color formationMoveBackColor;
        
        public Color formationAttackMainColor;
        public Color formationAttackBackColor;
        
        public Color formationPatrolMainColor;
        public Color formationPatrolBackColor;
        
        public Color groundAttackFillColor;
        public Color groundAttackFillBackColor;
        public Color groundAttackBorderColor;
        public Color groundAttackBorderBackColor;
        
        public Color groundSpawnFillColor;
        public Color groundSpawnFillBackColor;
        public Color groundSpawnBorderColor;
        public Color groundSpawnBorderBackColor;

        [UniqueIdentifierReference]
        public int[] pinataPrefabs;
        [UniqueIdentifierReference]
        public int pinataPrefabSpawnEffect;
        [UniqueIdentifierReference]
        public int pinataPrefabSpawnAdditionalEffect;

        public float pinataSpawnTimeOffset;

        [UniqueIdentifierReference]
        public int pinataPrefabDestroyEffect;
        [UniqueIdentifierReference]
        public int pinataResourcesSpawnEffect;

        [Header("Drought and pestilence disaster global data")]
        [Range(0f, 1f)]
        public float animalsKillPercent = 0.3f;

        [Header("Saranga ritual disaster global data")]
        public int damageAmountForReputation = 1000;
        public int reputationAmountForDamage = 10;

        [Space]
        [Tooltip("-IMPORTANT!- Don't change value! Only order!")]
        [Header("Workers Distribution Priority -IMPORTANT!- Don't change value! Only order!")]
        public CitizenType[] initialWorkersDistributionPriority = new CitizenType[14];

        public float damageIncreaseAbsoluteAmount;
        public float damageIncreaseAbsoluteAmountLimit;
        public float speedIncreaseAbsoluteAmount;
        public float speedIncreaseAbsoluteAmountLimit;
        public float rangeAttackResistancePercentAmount;
        public float rangeAttackResistancePercentAmountLimit;
        public PickableSpawnsPerDamageRange[] pickableSpawnsPerDamageRange;

        /// <summary>
        /// A multi-hash map can keep several int values under one int2 key. Like the NativeArray
        /// below, it is not serialized and must be disposed by whoever creates it.
        /// </summary>
        public NativeParallelMultiHashMap<int2, int> pickableSpawnsPerDamageRangeNative;
        public NativeArray<int> pinataPrefabsNative;

        public float pinataPredictionTime;

        public float wavesHealthPowerMultiplier;

        [Header("Deadly cold disaster global data")]
        [Range(0f, 2f)]
        public float speedModifierForCold = 1f;
        [Range(0f, 2f)]
        public float workSpeedModifierForCold = 1f;
        public int daysBeforeDeathForCold = 2;

        /// <summary>
        /// Returns the per-player zoom when cfg.overrideGlobalZoomProperties is true, otherwise the
        /// global initialZoom. A null cfg throws.
        /// </summary>
        public float InitialZoom (PlayerInitialDataConfig cfg)
        {
            if (!cfg.overrideGlobalZoomProperties)
            {
                return initialZoom;
            }

            return cfg.initialZoom;
        }

        /// <summary>
        /// Same choice as InitialZoom, applied to the float2 zoom limits.
        /// </summary>
        public float2 ZoomLimit (PlayerInitialDataConfig cfg)
        {
            if (!cfg.overrideGlobalZoomProperties)
            {
                return zoomLimit;
            }

            return cfg.zoomLimit;
        }

        /// <summary>
        /// Same choice as InitialZoom; the override flag switches the zoom values and the drag
        /// multipliers together.
        /// </summary>
        public float MinZoomDragMoveMultiplier (PlayerInitialDataConfig cfg)
        {
            if (!cfg.overrideGlobalZoomProperties)
            {
                return minZoomDragMoveMultiplier;
            }

            return cfg.minZoomDragMoveMultiplier;
        }

        public float MaxZoomDragMoveMultiplier (PlayerInitialDataConfig cfg)
        {
            if (!cfg.overrideGlobalZoomProperties)
            {
                return maxZoomDragMoveMultiplier;
            }

            return cfg.maxZoomDragMoveMultiplier;
        }

        /// <summary>
        /// Camera move speed follows the same overrideGlobalZoomProperties flag as the zoom values,
        /// not a flag of its own.
        /// </summary>
        public float2 MoveCameraSpeed (PlayerInitialDataConfig cfg)
        {
            if (!cfg.overrideGlobalZoomProperties)
            {
                return moveCameraSpeed;
            }

            return cfg.moveCameraSpeed;
        }
    }
}
