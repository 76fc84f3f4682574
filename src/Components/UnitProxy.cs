/*
 * Converts a unit's inspector data into its base blob and the role tags read by the fight code.
 * Convert adds CellPosition and Unit, then derives some fields on a copy of baseData and stores
 * that copy as a shared immutable blob. It then picks melee, range, cavalry, siege, cast-only or
 * summoned tags by unit type, and an EnemyProxy on the same object changes the result for a few
 * types. Units left with no melee, range or cast-only tag stop there. The rest also get an attack
 * cooldown, a search filter and possibly a priority tag.
 */
using System;
using Components.RawComponents;
using Systems.FightSystems;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    using Structs;

    [DisallowMultipleComponent]
    public class UnitProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Authored values; several fields are rewritten before baking, so the blob does not hold
        /// exactly what the inspector shows.
        /// </summary>
        public UnitBaseData baseData;

        [Attributes.ExcludeFromDocs]
        [HideInInspector]
        public bool showHandles;
        
        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<CellPosition>(entity);
            
            dstManager.AddComponent<Unit>(entity);

            // UnitBaseData is a blob struct, so this is a value copy: the derived values reach
            // only the blob and the serialized baseData keeps its authored values.
            var tempData = baseData;
            
            // Stores the square of the delta; a delta of 3 gives 9.
            tempData.rangeUnitSearchRangeDeltaSquared = tempData.rangeUnitSearchRangeDelta * tempData.rangeUnitSearchRangeDelta;
            // Stores half the detection angle; 90 gives 45.
            tempData.rangeUnitDefendDetectionAngleHalf = tempData.rangeUnitDefendDetectionAngle / 2f;
            
            // applyDelay is replaced by attackRate minus itself: a rate of 2 with a delay of 0.5
            // stores 1.5. The cooldown set below also starts at attackRate.
            tempData.applyDelay = tempData.attackRate - tempData.applyDelay;

            // Resistance is stored inverted, so an authored 0.25 becomes 0.75 in the blob.
            tempData.fightCollisionResistance = 1f - tempData.fightCollisionResistance;
            
            // The blob is built only after every derived field is set; building it earlier would
            // bake the authored values instead.
            dstManager.AddComponentData(entity, new UnitBase
            {
                value = tempData.ConstructSharedImmutableData()
            });

            // Each listed case adds exactly the tags shown. An unlisted type only logs a warning
            // and then returns at the role check below, because it has no melee, range or
            // cast-only tag.
            switch (tempData.type)
            {
                case UnitType.Swordsman:
                case UnitType.BannerPeasant:
                case UnitType.Hammerman:
                case UnitType.Spearman:
                case UnitType.ShieldPeasant:
                case UnitType.ForkPeasant:
                case UnitType.BigPeasant:
                case UnitType.Cadaver:
                case UnitType.DarkKnight:
                case UnitType.ScythePeasant:
                case UnitType.RoyalSwordsman:
                case UnitType.RoyalBigSwordsMan:
                case UnitType.RoyalRam:
                case UnitType.RoyalBanner:
                case UnitType.RoyalSpearman:
                case UnitType.Knight:
                case UnitType.AxeWarrior:
                case UnitType.UndeadArmored:
                case UnitType.UndeadGhost:
                case UnitType.UndeadKamikaze:
                case UnitType.UndeadRabid:
                case UnitType.UndeadZerg:
                case UnitType.NativesChest:
                case UnitType.NativesCrusher:
                case UnitType.NativesKnight:
                case UnitType.NativesRogue:
                case UnitType.UndeadChest:
                case UnitType.Lord:
                case UnitType.Shanhar:
                case UnitType.DemonBoss:
                case UnitType.RoyalShortswordsman:
                case UnitType.RoyalHulk:
                case UnitType.WaterCreature:
                case UnitType.Giant:
                case UnitType.GiantBig:
                case UnitType.HarpyAcid:
                case UnitType.HarpyBig:
                case UnitType.HarpyBoss:
                case UnitType.HarpyRegular:
                case UnitType.HarpyTiny:
                case UnitType.HarpyFast:
                case UnitType.WaterCreatureRegular:
                case UnitType.WaterCreatureSmall:
                case UnitType.WaterCreatureStrong:
                case UnitType.King:
                case UnitType.Dragon:
                case UnitType.Pinata:
                case UnitType.ShanharOnGiant:
                case UnitType.Wolf:
                case UnitType.WolfAgile:
                case UnitType.WolfWeak:
                case UnitType.WolfMagic:
                case UnitType.GiantFather:
                case UnitType.Rabbit:
                    dstManager.AddComponent<MeleeUnit>(entity);
                    break;
                case UnitType.NativesBomber:
                case UnitType.PlayerUndeadKamikaze:
                    dstManager.AddComponent<MeleeUnit>(entity);
                    
                    // For these two types the custom radius draw tag is added only when the object
                    // has no EnemyProxy.
                    if(GetComponent<EnemyProxy>() == null)
                        dstManager.AddComponent<CustomRadiusDrawTag>(entity);
                    break;
                case UnitType.NativesHealer:
                    // With an EnemyProxy this healer is converted as melee; without one it becomes
                    // cast-only and gets no MeleeUnit.
                    if(GetComponent<EnemyProxy>() != null)
                        dstManager.AddComponent<MeleeUnit>(entity);
                    else
                        dstManager.AddComponent<CastOnlyUnit>(entity);
                    
                    break;
                
                case UnitType.Archer:
                case UnitType.Doctor:
                case UnitType.Crossbowman:
                case UnitType.NativesArcher:
                case UnitType.Snut:
                case UnitType.LichNecro:
                case UnitType.LichSummon:
                case UnitType.RoyalCrossbowman:
                case UnitType.RoyalArcher:
                case UnitType.NativesPlayerHealer:
                    dstManager.AddComponent<RangeUnit>(entity);
                    break;
                
                // Cavalry types carry both MeleeUnit and CavalryUnit; MountedArcher below pairs
                // CavalryUnit with RangeUnit instead.
                case UnitType.Horseman:
                case UnitType.Scott:
                case UnitType.RoyalSpearHorseman:
                case UnitType.RoyalSwordHorseman:
                case UnitType.Cavalier:
                case UnitType.CadaverHorse:
                    dstManager.AddComponent<MeleeUnit>(entity);
                    dstManager.AddComponent<CavalryUnit>(entity);
                    break;
                
                case UnitType.MountedArcher:
                    dstManager.AddComponent<RangeUnit>(entity);
                    dstManager.AddComponent<CavalryUnit>(entity);
                    break;
                
                // Siege types are range units that also carry SiegeUnit.
                case UnitType.Ballista:
                case UnitType.Trebuchet:
                case UnitType.Catapult:
                case UnitType.PeasantCatapult:
                case UnitType.RoyalCatapult:
                case UnitType.UndeadCatapult:
                case UnitType.NativesScorpion:
                case UnitType.RoyalBallista:
                case UnitType.RoyalTrebuchet:
                case UnitType.RoyalTrebuchetLight:
                case UnitType.RoyalDestructionMachine:
                    dstManager.AddComponent<RangeUnit>(entity);
                    dstManager.AddComponent<SiegeUnit>(entity);
                    break;
                
                case UnitType.SummonedMelee:
                    dstManager.AddComponent<MeleeUnit>(entity);
                    // Summoned units also get the Summoned component that SummonPersistent
                    // returns.
                    dstManager.AddComponentData(entity, RawComponents.Summoned.SummonPersistent()); 
                    break;
                
                case UnitType.SummonedRange:
                    dstManager.AddComponent<RangeUnit>(entity);
                    dstManager.AddComponentData(entity, RawComponents.Summoned.SummonPersistent());
                    break;
                
                // Brander gets at most the draw tag, so it has none of the three role tags and
                // Convert returns after the switch without a cooldown, filter or priority.
                case UnitType.Brander:
                    if(GetComponent<EnemyProxy>() == null)
                        dstManager.AddComponent<CustomRadiusDrawTag>(entity);
                    break;
                
                case UnitType.None:
                default:
                    // Reached for None and for any type missing from the lists above; conversion
                    // still succeeds, and the entity keeps only CellPosition, Unit and UnitBase.
                    Debug.Log($"<color=red>Warning, {tempData.type} not processed in proxy, " +
                              $"are you sure you haven't forgot to add it to list?</color>");
                    break;
            }

            // Entities with none of the three role tags return here, skipping the cooldown, filter
            // and priority components.
            if (!dstManager.HasComponent<RangeUnit>(entity) && !dstManager.HasComponent<MeleeUnit>(entity) &&
                !dstManager.HasComponent<CastOnlyUnit>(entity))
                return;


            // Only melee entities on enemy objects get EnemyUnitMetadata; for example, an enemy
            // NativesHealer, made melee above, gets it, while a player NativesHealer does not.
            if (dstManager.HasComponent<MeleeUnit>(entity) && GetComponent<EnemyProxy>() != null)
            {
                dstManager.AddComponent<EnemyUnitMetadata>(entity);
            }

            // The cooldown starts at the authored attackRate; tempData holds the same attackRate,
            // since that field is never rewritten.
            dstManager.AddComponentData(entity, new AttackCooldown { value = baseData.attackRate });
            
            // Every unit that passes the role check starts in the Defend search filter.
            dstManager.AddComponentData(entity, new UnitSearchFilterState()
            {
                currentFilter = UnitSearchFilter.Defend
            });
            
            // Thresholds are checked from high to low, so a unit gets at most one priority tag,
            // and a unit below the medium start gets none.
            if (baseData.powerLevel >= AttackSearchSystem.HIGH_POWER_LEVEL_START)
            {
                dstManager.AddComponent<HighPriorityUnit>(entity);
            }
            else if (baseData.powerLevel >= AttackSearchSystem.MEDIUM_POWER_LEVEL_START)
            {
                dstManager.AddComponent<MediumPriorityUnit>(entity);
            }
        }
    }
}
