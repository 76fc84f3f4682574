/*
 * Defines research configuration assets and the effect structs they carry.
 * ResearchSettingsDefinition holds a producer speed, a prefab and the ResearchItem entries, and
 * each item pairs UI sprites and texts with one array per kind of effect. ResearchSpellEffect
 * values combine by addition and are then applied once as fractional bonuses to a spell settings
 * singleton. The object-targeted structs expose the id of the object they affect through their
 * interfaces.
 */
using Attributes;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.InterfacesStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "researchSettings", menuName = "DNO/Settings/Research Configuration",
        order = 0)]
    public class ResearchSettingsDefinition : ScriptableObject
    {
        public float producerSpeed;
        public GameObject researchPrefab;
        public ResearchItem[] researches;
    }

    [System.Serializable]
    public class ResearchItem
    {
        public ResearchSetting researchSetting;
        public Sprite icon;
        public Sprite lockIcon;
        public Sprite monoIcon;
        public string researchName;
        public string researchDescription;
        public UnlockObjectResearchEffect[] unlockObjectEffect;
        public HealthResearchEffect[] healthEffects;
        public UnitResearchEffect[] unitEffects;
        public ProducerResearchEffect[] producerEffects;
        public ResourceSourceEffect[] resourceEffects;
        public AffectFogEffect[] affectFogEffects;
        public ResourceExchangeEffect[] resourceExchangeEffects;
        public AirShipFlightTimeEffect[] airShipFlightTimeEffects;
        public OilTrapResearch[] oilTrapResearchEffects;
        public CitizensLifecycleEffect[] citizensLifecycleEffects;
        public DiseaseEffect[] diseaseEffects;
        public DiseaseSpeedEffect[] diseaseSpeedEffects;
        public MoveSpeedEffect[] moveSpeedEffects;
        public TowerUnitEffect[] towerUnitEffects;
        public UnitTrainingTimeEffect[] trainingTimeEffects;
        public ResearchSpellEffect[] spellEffects;
        public BuildingAffectEffect[] foodConsumingEffect;
        public ManaSpawnResearch[] manaEffects;
        public UnitSkillResearch[] unitSkillEffects;
        public HealSkillResearch[] healSkillEffects;
    
        public ProjectileRadiusResearch[] projectileRadiusResearch;
    }

    [System.Serializable]
    public struct ResearchSpellEffect
    {
        /// <summary>
        /// Apply adds each field to 1, so 0.25 means a quarter more and 0 means no change.
        /// </summary>
        public float summonCount;
        public float healValue;
        public float regenerationTime;
        public float deathRayDamagePerSecond;
        public float deathRayDamageExplosionDamage;

        /// <summary>
        /// Summing per field makes researches stack additively: two heal effects of 0.1 give 0.2,
        /// so Apply scales heal by 1.2 rather than 1.21.
        /// </summary>
        public static ResearchSpellEffect operator +(ResearchSpellEffect x, ResearchSpellEffect a)
        {
            return new ResearchSpellEffect()
            {
                summonCount = x.summonCount + a.summonCount,
                healValue = x.healValue + a.healValue,
                regenerationTime = x.regenerationTime + a.regenerationTime,
                deathRayDamagePerSecond = x.deathRayDamagePerSecond + a.deathRayDamagePerSecond,
                deathRayDamageExplosionDamage = x.deathRayDamageExplosionDamage + a.deathRayDamageExplosionDamage
            };
        }

        /// <summary>
        /// Builds a fresh singleton from x. With x.healValue 10 and healValue 0.2 the result is 12,
        /// and with x.summonCount 3 and summonCount 0.4, 4.2 rounds to 4.
        /// </summary>
        public Components.SingletonComponents.SpellsSettingSingleton Apply(Components.SingletonComponents.SpellsSettingSingleton x)
        {
            return new Components.SingletonComponents.SpellsSettingSingleton()
            {
                summonCount = (int)math.round(x.summonCount * (1f + summonCount)),
                healValue = x.healValue * (1f + healValue),
                regenerationTime = x.regenerationTime * (1f + regenerationTime),
                deathRayDamagePerSecond = x.deathRayDamagePerSecond * (1f + deathRayDamagePerSecond),
                deathRayExplosionDamage = x.deathRayExplosionDamage * (1f + deathRayDamageExplosionDamage),

            };
        }

        /// <summary>
        /// Returns true only when every field is zero.
        /// </summary>
        public bool IsDefault()
        {
            // float.Epsilon is the smallest positive float, so in effect only exact zeros pass
            // these checks.
            if (math.abs(summonCount) > float.Epsilon)
                return false;
            if (math.abs(healValue) > float.Epsilon)
                return false;
            if (math.abs(regenerationTime) > float.Epsilon)
                return false;
            if (math.abs(deathRayDamagePerSecond) > float.Epsilon)
                return false;
            if (math.abs(deathRayDamageExplosionDamage) > float.Epsilon)
                return false;

            return true;
        }
    }
    /// <summary>
    /// Pairs an object id with the mana spawn data for it, both returned through the generic
    /// research interface.
    /// </summary>
    [System.Serializable]
    public struct ManaSpawnResearch : IObjectResearch<Structs.ManaSpawnData>
    {
        [UniqueIdentifierReference] public int objectId;
        public Structs.ManaSpawnData value;

        public int GetObjectId()
        {
            return objectId;
        }

        public Structs.ManaSpawnData GetEffect()
        {
            return value;
        }
    }

    /// <summary>
    /// Exposes only its object id through the interface; value is read straight from the field.
    /// </summary>
    [System.Serializable]
    public struct HealSkillResearch : Utility.InterfacesStorage.IObjectIdProvider
    {
        [UniqueIdentifierReference] public int objectId;
        public float value;

        public int GetObjectId()
        {
            return objectId;
        }
    }
    
    /// <summary>
    /// Same shape as HealSkillResearch, an object id plus a float, here for projectile radius.
    /// </summary>
    [System.Serializable]
    public struct ProjectileRadiusResearch : Utility.InterfacesStorage.IObjectIdProvider
    {
        [UniqueIdentifierReference] public int objectId;
        public float value;

        public int GetObjectId()
        {
            return objectId;
        }
    }
}
