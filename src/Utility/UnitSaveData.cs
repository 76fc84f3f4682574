/*
 * Flat, serializable record of one unit, built from plain values and Unity.Mathematics vectors so
 * that it can be written field by field. Several skills pack their state into float2 or float3
 * fields, and nothing in the struct says which component holds what, so the code that writes a
 * save and the code that reads it must agree on each layout.
 */
using System;
using Components;
using Components.RawComponents;
using Unity.Collections;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Utility
{
    /// <summary>
    /// Saved state of one unit. The field set and its order follow the unit property bag the
    /// save serializer visits; links to other objects are reference ids, and negative timers mean
    /// the state is absent.
    /// </summary>
    [Serializable]
    public struct UnitSaveData
    {
        public int objectId;
        public int referenceId;
        public bool isEnemy;
        public float3 position;
        public float4 rotation;
        public int parentReferenceId;
        public int placeReferenceId;
        public int placeIndex;
        public float health;
        public float maxHealthMultiplier;
        public float hideInFodData;
        public float hungryTime;
        public float homelessTime;
        public int waveReferenceId;
        public int waveComponentId;
        public bool withFinalWave;
        public WaveUnitDisabled waveUnitDisabled;
        /// <summary>
        /// An int, so the mask has room for at most 32 bits.
        /// </summary>
        public int squadIndexesMask;
        public int unitSearchFilterState;
        /// <summary>
        /// A single byte, so at most eight tag bits fit.
        /// </summary>
        public byte unitStateTags;
        public int inPatrol;
        /// <summary>
        /// Four ints in one value, so at most four targets are kept.
        /// </summary>
        public int4 targets;
        public UnitSkillType forceCastSkillType;
        public UnitSkillType castTargetSkillType;
        /// <summary>
        /// Three float2 columns, so up to three two-component points fit.
        /// </summary>
        public float2x3 pointCommands;
        public float2 berserkSkillData;
        public float2 speedsSkillData;
        public float2 horseDoseSkillData;
        public float2 rageSkillData;
        public float2 explosiveArrowsSkillData;
        public float lastStandSkillData;
        public float branderExplodeSkillData;
        public float enemyResurrectionSkillData;
        public float playerResurrectionSkillData;
        public float3 summonSkillData;
        public float3 meteorCastSkillData;
        public float2 cocoonSkillData;
        public AttackCooldown attackCooldown;
        public float castSkillData;
        public float massHealSkillData;
        public UnitSkillType autoCastSkillType;
        public UnitSkillType blockedPerUnitSkills;
        public float castBetweenSkillsCooldown;
        public bool animationLoop;
        public float animationState;
        public float animationTime;
        public float summoned;
        public Exploded explodedData;
        public bool explodedInFly;
        public bool isZombie;
        public int inPatrolIndex;
        public float2 inDefendDirection;
        public float innerMissionEventObjectValue;
        public bool detected;
        public float innerMissionEventObjectAdditionalValue;
        public float3 cold;
        public float gatheredDamageAmount;
        public int pinataSpawnSource;
        public float3 pinataIncreaseValues;
        public float3 enemyLoiteringData;
        public int undeadCitizenConversionReferenceId;
        public bool convertedThisFrame;
        public bool hasUndeadLoitering;
        public int undeadLoiteringReferences;
        public float undeadLoiteringCooldown;
        public float2 undeadLoiteringRelativeAnchor;
        public bool hasEnemyPatrol;
        public bool isCircleEnemyPatrol;
        public int enemyPatrolWaypointId;
        public int enemyPatrolCurrentIndex;
        public float2 magicRegeneration;
        public float enemyPatrolCooldown;
        public bool twitchCrab;
        public bool twitchStreamer;
        /// <summary>
        /// Fixed-size text that needs no heap and holds at most 61 bytes of UTF-8, so a longer name
        /// cannot be stored whole.
        /// </summary>
        public FixedString64Bytes twitchUserName;
        public bool playerResurrectorSendToConvert;
    }
}
