/*
 * One editor asset groups the tuning values for stream-driven events: raids, subscriptions, polls
 * and several named events that add food, gold or crystals, steal food, drop meteorites, disband
 * units, or spawn chickens and crabs. It holds data only, and other systems read its fields.
 * Prefabs are stored as integer identifiers marked with UniqueIdentifierReference, not as object
 * references. Many ranges are float2 pairs. The Range attributes limit values only in the
 * inspector, so a value set from code is not clamped.
 */
using Attributes;
using Components.SingletonComponents;
using Unity.Mathematics;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "twitchGlobalSettings", menuName = "DNO/Settings/Create Twitch Global settings")]
    public class GlobalTwitchSettings : ScriptableObject
    {
        [Header("Raid event properties")]
        public int raidersMinimumCount;
        public MapIndicatorData raidMinimapIndicator;
        /// <summary>
        /// Holds an integer identifier, not a prefab object; the attribute marks the field as
        /// pointing at a unique identifier.
        /// </summary>
        [UniqueIdentifierReference(false)] 
        public int raidHighlightPrefab;
        [UniqueIdentifierReference(false)] 
        public int streamerHulkSpawnEffectPrefab;
        [UniqueIdentifierReference(false)] 
        public int streamerHulkPrefab;
        /// <summary>
        /// The raiders have three prefab pools. The banner, fork and rip ratio fields under the
        /// food event default to 0.34, 0.33 and 0.33, which sum to 1.0.
        /// </summary>
        [UniqueIdentifierReference(false)] 
        public int[] raidersBannerPrefabs;
        [UniqueIdentifierReference(false)]
        public int[] raidersForkPrefabs;
        [UniqueIdentifierReference(false)]
        public int[] raidersRipPrefabs;
        /// <summary>
        /// A float2 pair of radius values stored in x and y.
        /// </summary>
        public float2 raidAlternateSpawnRadiusRange;
        
        [Header("Subscription event properties")]
        [UniqueIdentifierReference(false)] 
        public int subscriberHighlightPrefab;
        [UniqueIdentifierReference(false)] 
        public int subscriberSpawnEffectPrefab;
        public float2 subscribersSpawnRadiusRange;
        public float2 subscribersAlternateSpawnRadiusRange;
        [UniqueIdentifierReference(false)]
        public int[] unitsPerSubscription;
        [UniqueIdentifierReference(false)]
        public int[] animalPrefabs;

        [Header("Poll event common properties")]
        public float2 pollSpawnRange;
        /// <summary>
        /// Both chance fields are fractions in 0..1, not percentages, and the slider bounds apply
        /// only in the inspector.
        /// </summary>
        [Range(0, 1)] 
        public float pollSpawnBaseChance;
        [Range(0, 1)] 
        public float pollSpawnChanceIncreaseStep;
        /// <summary>
        /// Plain floats with no range limit, so zero or negative times are accepted here.
        /// </summary>
        public float pollTime;
        public float pollResultDelay;
        
        [Header("Add food event")]
        public string addFoodEventName;
        public string addFoodEventDescription;
        public Sprite addFoodEventIcon;
        [Range(0, 1)]
        public float bannerPrefabsRatio = 0.34f;
        [Range(0, 1)] 
        public float forkPrefabsRatio = 0.33f;
        [Range(0, 1)]
        public float ripPrefabsRatio = 0.33f;
        /// <summary>
        /// Default amounts are 300 food, 10 gold and 15 crystals.
        /// </summary>
        public int foodAmount = 300;
        
        [Header("Add gold event")]
        public string addGoldEventName;
        public string addGoldEventDescription;
        public Sprite addGoldEventIcon;
        public int goldAmount = 10;
        
        [Header("Add crystals event")]
        public string addCrystalsEventName;
        public string addCrystalsEventDescription;
        public Sprite addCrystalsEventIcon;
        public int crystalsAmount = 15;
        
        [Header("Stole food event")]
        public string stoleFoodEventName;
        public string stoleFoodEventDescription;
        public Sprite stoleFoodEventIcon;
        [Range(0, 1)] 
        public float foodStealPercent = 1f;
        
        [Header("Meteorite event")]
        public string meteoriteEventName;
        public string meteoriteEventDescription;
        public Sprite meteoriteEventIcon;
        
        
        [Header("Mass disband event")]
        public string massDisbandEventName;
        public string massDisbandEventDescription;
        public Sprite massDisbandEventIcon;
        [Range(0, 1)] 
        public float massDisbandPercent = 0.2f;
        
        [Header("Chickens invasion event")]
        public string chickensInvasionEventName;
        public string chickensInvasionEventDescription;
        public Sprite chickensInvasionEventIcon;
        [UniqueIdentifierReference(false)]
        public int chickenPrefab;
        [UniqueIdentifierReference(false)]
        public int chickenSpawnEffectPrefab;
        /// <summary>
        /// Defaults to x = 0 and y = 80.
        /// </summary>
        public float2 chickensSpawnRadiusMinMax = new float2(0, 80);
        [Range(1, 200)]
        public int chickensSpawnCount = 100;
        /// <summary>
        /// Defaults to x = 350 and y = 400.
        /// </summary>
        public float2 chickenLifetimeMinMax = new float2(350, 400);
        
        [Header("Crabs attack event")]
        public string crabsAttackEventName;
        public string crabsAttackEventDescription;
        public Sprite crabsAttackEventIcon;
        public MapIndicatorData crabMinimapIndicator;
        [UniqueIdentifierReference(false)]
        public int crabPrefab;
        [UniqueIdentifierReference(false)]
        public int shrimpPrefab;
        /// <summary>
        /// Default 1, with no inspector range limit, unlike the ratio field below.
        /// </summary>
        public float populationDependencyCoefficient = 1f;
        [Range(0, 1)] 
        public float crabToShrimpPrefabRatio = 0.2f;
    }
}
