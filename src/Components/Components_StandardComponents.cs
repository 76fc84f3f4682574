/*
 * Declares the plain ECS components and blob payload structs that systems read and write for bars,
 * formations, buildings, spawners, resources, boids, airships and other map objects, and none of
 * them has methods. Entities Graphics copies each component tagged MaterialProperty into the named
 * shader property per entity, so its value reaches rendering with no further code. Many components
 * pair a BlobAssetReference to read-only shared data with mutable per-entity fields, because blob
 * contents cannot change after they are built. Buffer element types set InternalBufferCapacity,
 * which trades chunk space against heap allocation.
 */
using System;
using Attributes;
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Utility;
using Utility.EnumsStorage;
using Debug = UnityEngine.Debug;

namespace Components
{
    /// <summary>
    /// The string must match the shader property name, and Float4 must match the 16-byte float4
    /// field, so change the field type and the format together.
    /// </summary>
    [System.Serializable]
    [MaterialProperty("_BarSize", MaterialPropertyFormat.Float4)]
    public struct BarSize : IComponentData
    {
        public float4 Value;
    }

    /// <summary>
    /// The Float format matches the single float field, and a default instance sends 0 to the
    /// shader.
    /// </summary>
    [System.Serializable]
    [MaterialProperty("_BarFillPercent", MaterialPropertyFormat.Float)]
    public struct BarFillPercent : IComponentData
    {
        public float Value;
    }

    [System.Serializable]
    [MaterialProperty("_BarShowState", MaterialPropertyFormat.Float)]
    public struct BarShowState : IComponentData
    {
        public float Value;
    }

    /// <summary>
    /// This is a float because the declared format is Float, and a 1-byte bool field would not
    /// match that size.
    /// </summary>
    [System.Serializable]
    [MaterialProperty("_Enable", MaterialPropertyFormat.Float)]
    public struct FormationArrowData : IComponentData
    {
        public float Value;
    }
    
    /// <summary>
    /// The Float4 format matches the float4 field, and each of its four floats lands in one
    /// component of the shader vector.
    /// </summary>
    [System.Serializable]
    [MaterialProperty("_DrawParameters", MaterialPropertyFormat.Float4)]
    public struct FormationDrawParameters : IComponentData
    {
        public float4 Value;
    }
    
    [System.Serializable]
    [MaterialProperty("_AlphaMul", MaterialPropertyFormat.Float)]
    public struct FormationViewAlphaMul : IComponentData
    {
        public float Value;
    }

    [System.Serializable]
    [MaterialProperty("_BackColor", MaterialPropertyFormat.Float4)]
    public struct FormationViewBackColor : IComponentData
    {
        public float4 Value;
    }
    
    [System.Serializable]
    [MaterialProperty("_MainColor", MaterialPropertyFormat.Float4)]
    public struct FormationViewMainColor : IComponentData
    {
        public float4 Value;
    }
    
    [System.Serializable]
    [MaterialProperty("_FormationParameters", MaterialPropertyFormat.Float4)]
    public struct FormationViewParameters : IComponentData
    {
        public float4 Value;
    }
    
    /// <summary>
    /// This component has no MaterialProperty attribute, so Entities Graphics does not upload it
    /// and it stays on the CPU side for systems that read it.
    /// </summary>
    [System.Serializable]
    public struct FormationViewPriority : IComponentData
    {
        public int priority;
    }

    /// <summary>
    /// Plain floats with no bounds enforced here, and a default instance has zero current health.
    /// </summary>
    [System.Serializable]
    public struct Health : IComponentData
    {
        public float currentHealth;
        public float underAttackTimerEnd;
    }

    [MaterialProperty("_FakeLightData", MaterialPropertyFormat.Float4)]
    public struct FakeLight : IComponentData
    {
        public float4 Value;
    }

    [System.Serializable]
    public struct ProgressBarReference : IComponentData
    {
        public Entity Bar;
    }

    [System.Serializable]
    public struct HealthBarReference : IComponentData
    {
        public Entity Bar;
    }

    [System.Serializable]
    public struct HighlightMarker : IComponentData
    {
        public Entity highlightTarget;
    }

    [System.Serializable]
    public struct ArmorData : IComponentData
    {
        public ArmorType type;
    }

    [System.Serializable]
    public struct EmptyingTime : IComponentData
    {
        public float time;
    }

    [System.Serializable]
    public struct GateState : IComponentData
    {
        public bool opened;
    }

    /// <summary>
    /// The shader property name must match this string exactly, including case and underscores.
    /// </summary>
    [System.Serializable]
    [MaterialProperty("_MMAnimationProperty_Loop", MaterialPropertyFormat.Float)]
    public struct MmAnimationPropertyLoop : IComponentData
    {
        public float Value;
    }

    [System.Serializable]
    public struct GroundAttackArea : IComponentData
    {
        public Entity Visual;
    }

    /// <summary>
    /// Blob payload for GroundCursorData, holding frame counts and start and end values for the
    /// circle and arrow parts. Every cursor that references the same blob shares it read-only.
    /// </summary>
    public struct GroundCursorBaseData
    {
        public int circleFrameCount;
        public float circleStartScale;
        public float circleEndScale;
        
        public int arrowsFrameCount;
        public float arrowsStartOffset;
        public float arrowsEndOffset;
    }

    /// <summary>
    /// framesCount is a mutable per-entity field, while the counts inside Blob are fixed once the
    /// blob is built.
    /// </summary>
    public struct GroundCursorData : IComponentData
    {
        public Entity circleCursor;
        public Entity arrowsCursor;
        public int framesCount;
        public BlobAssetReference<GroundCursorBaseData> Blob;
    }
    
    [System.Serializable]
    [MaterialProperty("_AnimOffset", MaterialPropertyFormat.Float)]
    public struct GroundArrowCursorTexAnimationData : IComponentData
    {
        public float Value;
    }
    
    public struct PlaceTowerReference : IComponentData
    {
        public Entity Value;
    }

    public struct InnerMissionEventObject : IComponentData
    {
        public float value;
    }

    public struct InnerMissionEventObjectAdditional : IComponentData
    {
        public float value;
    }

    /// <summary>
    /// A capacity of 0 stores no elements inside the chunk, so every element goes to heap memory
    /// and the chunk holds only the buffer header.
    /// </summary>
    [System.Serializable]
    [InternalBufferCapacity(0)]
    public struct InsideBuildingPlace : IBufferElementData
    {
        public Entity Value;
    }

    /// <summary>
    /// Uses the same zero inline capacity as InsideBuildingPlace, and each element pairs an entity
    /// with four ints packed into one int4.
    /// </summary>
    [System.Serializable]
    [InternalBufferCapacity(0)]
    public struct MergePlaceReference : IBufferElementData
    {
        public Entity Value;
        public int4 neighbours;
    }

    public struct MaxHousematesAffector : IComponentData
    {
        public BlobAssetReference<AffectorParametersInt> AffectorParameters;
    }

    [System.Serializable]
    public struct Meteorite : IComponentData
    {
        public int explosionPrefabOverride;
        public bool exploded;
        public float3 overrideValues;
        public float3 speedOverride;
    }

    /// <summary>
    /// This is not a component itself: MineTrapBase carries it as a blob and keeps activationTime
    /// as its mutable per-entity part.
    /// </summary>
    [System.Serializable]
    public struct MineTrapData
    {
        public float damage;
        public float explosionPower;
        public float explosionDelay;
        [UniqueIdentifierReference]
        public int explosionEffect;
    }

    [System.Serializable]
    public struct MineTrapBase : IComponentData
    {
        public float activationTime;
        public BlobAssetReference<MineTrapData> value;
    }

    [System.Serializable]
    public struct Regeneration : IComponentData
    {
        public float regenerationStartTime;
    }

    [System.Serializable]
    public struct MagicRegeneration : IComponentData
    {
        public float magicRegenerationEndTime;
        public float regenerationValue;
    }

    [System.Serializable]
    public struct MapIndicatorReference : IComponentData
    {
        public int mapIndicatorIndex;
    }

    /// <summary>
    /// Zero inline capacity, so particle entity lists always live outside the chunk.
    /// </summary>
    [InternalBufferCapacity(0)]
    public struct InnerParticle : IBufferElementData
    {
        public Entity particleEntity;
    }

    [System.Serializable]
    public struct PinataComponent : IComponentData
    {
        public Entity spawnSource;
        public float gatheredDamageAmount;
        public float3 increaseValues;
    }

    public struct PlacementCellsStamp : IComponentData
    {
        public int prefab;
    }

    public struct ProduceSpeedAffector : IComponentData
    {
        public BlobAssetReference<AffectorParametersFloat> AffectorParameters;
    }

    [System.Serializable]
    public struct DestroyUnitSpawner : IComponentData
    {
        public BlobAssetReference<DestroyUnitSpawnerData> value;
    }

    [System.Serializable]
    public struct DestroyUnitSpawnerData : IComponentData
    {
        public int unitToSpawn;
        public int countToSpawn;
    }

    /// <summary>
    /// Blob payload shared by every PickableResource that references it, and all its fields are
    /// fixed after the blob is built.
    /// </summary>
    [System.Serializable]
    public struct PickableResourceBase
    {
        public int postEffectPrefabId;
        public float CollisionRadius;
        public float postEffectTime;
        public float pickupTime;
        public float postEffectYOffset;
        public bool sendPickupEffectSpawnTime;
        public bool allowOnlyForcePickup;
    }
    
    public struct PickableResource : IComponentData
    {
        public BlobAssetReference<PickableResourceBase> Blob;
    }

    [System.Serializable]
    public struct PickableSpawnerOnDestroyData
    {
        [UniqueIdentifierReference]
        public int prefab;
        public bool isNonResourcePickable;
        public int count;
        public ResourceType type;
    }
    
    /// <summary>
    /// A blob that wraps a BlobArray, so one reference carries any number of drop entries, each
    /// read by ref from blob memory.
    /// </summary>
    [System.Serializable]
    public struct PickableSpawnerOnDestroy : IComponentData
    {
        public BlobAssetReference<BlobArray<PickableSpawnerOnDestroyData>> value;
    }

    /// <summary>
    /// Blob payload for EnvironmentPrefab, fixed once built and shared by all entities that
    /// reference it.
    /// </summary>
    [System.Serializable]
    public struct EnvironmentPrefabData
    {
        public int2 cellSize;
        public LookOrientation sides;
        public bool allowedAsInner;
        public bool randomizeStepRotation;
        public bool externalSidesMaskObligatory;
        public bool randomizePositionAndRotation;
    }
    
    [System.Serializable]
    public struct EnvironmentPrefab : IComponentData
    {
        public BlobAssetReference<EnvironmentPrefabData> value;
    }

    [System.Serializable]
    public struct PickupTarget : IComponentData
    {
        public Entity target;
    }

    [System.Serializable]
    public struct CollisionObstacleBase : IComponentData
    {
        public BlobAssetReference<CollisionObstacleBaseData> value;
    }

    [System.Serializable]
    public struct ConstructionHelper : IComponentData
    {
        public Entity parentBuilding;
    }

    [System.Serializable]
    public struct CitizenLoiteringData : IComponentData
    {
        public float loiteringCooldown;
    }
    
    [System.Serializable]
    public struct BoidBaseData
    {
        public float rotationSpeed;
        public float maxSpeed;
        public float flockRadius;
        public float separationRadius;
        public float driveFactor;
        public int groupId;
        /// <summary>
        /// maxSpeedThirdPart and maxSpeedThirdPartSq are hidden from the inspector, so they are not
        /// authored with the other fields, and nothing in this struct keeps them in step with
        /// maxSpeed.
        /// </summary>
        [UnityEngine.HideInInspector]
        public float maxSpeedThirdPart;
        [UnityEngine.HideInInspector]
        public float maxSpeedThirdPartSq;
    }
    
    [System.Serializable]
    public struct BoidBase : IComponentData
    {
        public BlobAssetReference<BoidBaseData> Value;
    }

    
    /// <summary>
    /// Per-entity mutable state, kept outside BoidBase's shared read-only blob.
    /// </summary>
    [System.Serializable]
    public struct Boid : IComponentData
    {
        public float2 velocity;
        public float2 lastSecondPos;
    }
    
    /// <summary>
    /// As a shared component, it makes Entities group entities into chunks by groupId. Setting a
    /// different value is a structural change that moves the entity to another chunk, and queries
    /// can filter chunks by a single groupId.
    /// </summary>
    [System.Serializable]
    public struct BoidGroup : ISharedComponentData
    {
        public int groupId;
    }

    [System.Serializable]
    public struct AirshipFlight : IComponentData
    {
        public float3 MarketAnchorPosition;
        public quaternion MarketAnchorRotation;

        public float3 targetPosition;

        public float TimeSinceFlightStart;
    }

    [System.Serializable]
    public struct AirshipResourcesDeal : IComponentData
    {
        public MarketDeal dealData;
    }

    [System.Serializable]
    public struct AirshipUnloading : IComponentData
    {
        public float UnloadingTime;
    }
    
    public struct AirshipFall : IComponentData
    {
        public float timeToFall;
    }
    
    [System.Serializable]
    public struct Airship : IComponentData
    {
        public float TimeToReturn;
    }
    
    [System.Serializable]
    public struct ResourceBase : IComponentData
    {
        public BlobAssetReference<ResourceBaseData> value;
    }

    /// <summary>
    /// currentAmount is a plain int, and nothing in this struct bounds it.
    /// </summary>
    [System.Serializable]
    public struct ResourceSource : IComponentData
    {
        public Entity resourceView;

        public int currentAmount;
    }

    [System.Serializable]
    public struct HouseBase : IComponentData
    {
        public BlobAssetReference<HouseBaseData> value;
    }
    
    [System.Serializable]
    public struct HouseModifierView : IComponentData
    {
        public Entity ModifierView;
    }
    
    /// <summary>
    /// Keeps up to 50 citizens inline. At 8 bytes per Entity that is 400 bytes of chunk space per
    /// house entity, used or not, which lowers how many entities fit in a chunk. A 51st element
    /// moves the buffer to the heap.
    /// </summary>
    [InternalBufferCapacity(50)]
    public struct Housemate : IBufferElementData
    {
        public Entity citizen;
    }
    
    [System.Serializable]
    public struct BonesHeapData
    {
        public float heightOffset;
        public float maxHeight;
        public float heapMaxRadius;
        public float heightMaxStep;
        public float circleEulerStep;
        public float radiusMaxStep;
        public float skipOffsetFactor;
    }
    
    
    [System.Serializable]
    public struct NextLevelBase : IComponentData
    {
        public BlobAssetReference<NextLevelBaseData> value;
    }
    
    [System.Serializable]
    public struct BonesHeap : IComponentData
    {
        public BlobAssetReference<BonesHeapData> Blob;
    }
    
    /// <summary>
    /// value is shared and read-only, so per-building bounds that can change are stored in
    /// currentMapWorldBounds on the component itself.
    /// </summary>
    [System.Serializable]
    public struct BuildingBase : IComponentData
    {
        public int4 currentMapWorldBounds;
        public BlobAssetReference<BuildingBaseData> value;
    }
    
    [System.Serializable]
    public struct NavigationObstacleBase : IComponentData
    {
        public BlobAssetReference<NavigationObstacleBaseData> value;
    }
    
    [System.Serializable]
    public struct GenericWaypoint : IComponentData
    {
        public int groupId;
        public int index;
        public float patrolRadius;
    }

    [System.Serializable]
    public struct CaravanData
    {
        public int waypointGroupId;
        public float2 waypointSwitchCooldownRange;
    }

    /// <summary>
    /// data holds the fixed configuration, while currentWaypointIndex and
    /// currentWaypointSwitchCooldown are the mutable per-caravan progress.
    /// </summary>
    [System.Serializable]
    public struct Caravan : IComponentData
    {
        public BlobAssetReference<CaravanData> data;
        public int currentWaypointIndex;
        public float currentWaypointSwitchCooldown;
    }

    [System.Serializable]
    public struct EnemyCitizenInterestPointData
    {
        public float weight;
        public bool isShelter;
    }

    [System.Serializable]
    public struct EnemyCitizenInterestPoint : IComponentData
    {
        public int spawnGroup;
        public BlobAssetReference<EnemyCitizenInterestPointData> data;
    }

    /// <summary>
    /// prefabs is a shared read-only int array, and prefabsSpawnCount is a separate per-entity
    /// field that nothing here ties to the array's length.
    /// </summary>
    [System.Serializable]
    public struct EnemyCitizenSpawner : IComponentData
    {
        public int prefabsSpawnCount;
        public BlobAssetReference<BlobArray<int>> prefabs;
    }

    
    [System.Serializable]
    public struct GateBase : IComponentData
    {
        public BlobAssetReference<GateBaseData> baseData;
    }

    [System.Serializable]
    public struct GateLeafReference : IComponentData
    {
        public Entity gateWingNavEntity;
        public Entity gateWingMeshEntity;
    }
    
    [System.Serializable]
    public struct AnimalBase : IComponentData
    {
        public BlobAssetReference<AnimalBaseData> value;
    }

    [System.Serializable]
    public struct AnimalTarget : IComponentData
    {
        public float2 nextPosition;
        public float idleTimeCooldown;
    }

    [System.Serializable]
    public struct Brothel : IComponentData
    {
        public int diseaseIndexInSettings;
        public float spreadRadius;
        /// <summary>
        /// Range only clamps the inspector slider to 0–1, and values written from code are not
        /// clamped.
        /// </summary>
        [UnityEngine.Range(0f, 1f)]
        public float spreadChance;
    }
    
    [System.Serializable]
    public struct CursedGroundSpreaderData
    {
        [UnityEngine.Tooltip("Spread radius in game cells (5x5 Unity meters)")]
        public int spreadRadius;
        [UniqueIdentifierReference]
        public int spreadBuilding;
        [UniqueIdentifierReference]
        public int spreadBuildingSpawnEffect;
    }
    
    [System.Serializable]
    public struct CursedGroundSpreader : IComponentData
    {
        public BlobAssetReference<CursedGroundSpreaderData> Value;
    }

    [System.Serializable]
    public struct HospitalBase : IComponentData
    {
        public BlobAssetReference<HospitalBaseData> value;
    }

    [System.Serializable]
    public struct BurialGroundBase : IComponentData
    {
        public bool sentToConvert;
        public BlobAssetReference<BurialGroundData> value;
    }

    /// <summary>
    /// A blob of a single int, read-only and shared by every farm that holds the same reference.
    /// </summary>
    [System.Serializable]
    public struct Farm : IComponentData
    {
        public BlobAssetReference<int> farmFieldObjectIdValue;
    }

    [System.Serializable]
    public struct Citizen : IComponentData
    {
        public bool isMan;
    }
    
    [System.Serializable]
    public struct FarmField : IComponentData
    {
        public Entity farm;
    }

    /// <summary>
    /// There is no InternalBufferCapacity attribute here, so the Entities default inline capacity
    /// applies.
    /// </summary>
    public struct FarmFieldElement : IBufferElementData
    {
        public Entity farmField;
    }
    
    [InternalBufferCapacity(0)]
    public struct InnerAnimator : IBufferElementData
    {
        public Entity animatedEntity;
    }
    
    [System.Serializable]
    public struct ProducerBase : IComponentData
    {
        public BlobAssetReference<ProducerBaseData> value;
    }

    [System.Serializable]
    public struct DecorationBaseData
    {
        public int width;
        public int length;
        public bool blockConstruction;
        public bool cleanable;
    }

    [System.Serializable]
    public struct Decoration : IComponentData
    {
        public BlobAssetReference<DecorationBaseData> Value;
    }

    [System.Serializable]
    public struct Enemy : IComponentData
    {
        public BlobAssetReference<EnemyBaseData> value;
    }

    [System.Serializable]
    public struct EnemyUnitMetadata : IComponentData
    {
        public float lastOpenedGateCollisionTime;
        public float openedGateCollisionStartTime;
    }

    /// <summary>
    /// Time = 0, so Time is the value of any default-initialized field of this type.
    /// </summary>
    public enum EnemySpawnerType
    {
        Time = 0,
        Trigger = 1
    }

    [System.Serializable]
    public struct EnemySpawnerElement
    {
        [UniqueIdentifierReference]
        public int prefabReference;
        public int2 countRange;
        /// <summary>
        /// The slider range excludes zero, so an inspector-authored entry cannot spawn a unit at 0
        /// health, but values written from code are not clamped.
        /// </summary>
        [UnityEngine.Range(0.01f, 1f)]
        [UnityEngine.Tooltip("Initial health percent for spawned unit")]
        public float healthPercent;
        [UnityEngine.Tooltip("If building - offset from building within which enemies will spawn. Otherwise - radius within which enemies will spawn")]
        public float spawnRadiusOrOffset;
        [UniqueIdentifierReference]
        public int optionalSpawnEffect;
    }

    /// <summary>
    /// Contains a BlobArray, which is valid only inside blob memory. This struct must therefore be
    /// built with a BlobBuilder and read by ref through EnemySpawner.data, never copied by value.
    /// </summary>
    [System.Serializable]
    public struct EnemySpawnerData
    {
        public float spawnTimeInterval;
        public float spawnTimeOffset;
        public int spawnsLimit;
        public int patrolPointsId;
        public BlobArray<EnemySpawnerElement> spawnBatch;
        [UnityEngine.Tooltip("If true - spawner will be destroyed after last spawn, otherwise just component will be removed")]
        public bool destroyAfterLastSpawn;
        public bool moveToWavesPoint;
        public bool deadSpawn;
        public bool moveToPatrolPoints;
        public bool isCirclePatrol;
    }

    /// <summary>
    /// nextSpawnTime and spawnedCount are mutable per-spawner counters that sit beside the shared
    /// read-only data blob.
    /// </summary>
    [System.Serializable]
    public struct EnemySpawner : IComponentData
    {
        public float nextSpawnTime;
        public int spawnedCount;
        public BlobAssetReference<EnemySpawnerData> data;
    }

    /// <summary>
    /// The values 1, 2 and 4 are separate bits, so they can be tested with bitwise AND. There is no
    /// zero member, so a default-initialized field holds 0, which matches no named value.
    /// </summary>
    public enum EnemyTriggerSpawnerType : byte
    {
        Damage = 1,
        InRadius = 2,
        DeadlyColdDisasterEnd = 4
    }

    /// <summary>
    /// The same BlobArray rule as EnemySpawnerData applies: build it with a BlobBuilder and access
    /// it by ref through EnemyTriggerSpawner.data.
    /// </summary>
    [System.Serializable]
    public struct EnemyTriggerSpawnerData
    {
        public float spawnTimeInterval;
        public float triggerRadius;
        public int spawnsLimit;
        public BlobArray<EnemySpawnerElement> spawnBatch;
        public bool destroyAfterLastSpawn;
        public EnemyTriggerSpawnerType triggerType;
    }

    [System.Serializable]
    public struct EnemyTriggerSpawner : IComponentData
    {
        public int2 triggerPoint;
        public float spawnCooldownTime;
        public int spawnedCount;
        public BlobAssetReference<EnemyTriggerSpawnerData> data;
    }

    [System.Serializable]
    public struct MainCameraRoot : IComponentData
    {
        public Entity camera;
    }

    /// <summary>
    /// Up to three hit entities are stored inline, and more move the buffer to the heap.
    /// </summary>
    [System.Serializable]
    [InternalBufferCapacity(3)]
    public struct ProjectileMultiHitBuffer : IBufferElementData
    {
        public Entity Value;
    }
}
