/*
 * Value structs holding summaries of the current selection: resource totals for selected objects,
 * unit and building aggregates, per-skill cooldown summaries, and small train, squad and spawner
 * records. Callers build these summaries one entity at a time. The Process methods on
 * SelectedSkillStateData are called once per entity to keep the smallest cooldown seen and to
 * clear the active flag. SelectedSkillState.Merge then combines two summaries, either intersecting
 * or uniting their skill masks. The Equals members compare snapshots field by field, and some of
 * them cover only part of the fields. Several SelectedBuildingsState properties read the static
 * GameState, so their results depend on what GameState holds at the moment they are read.
 */
using System;
using Components;
using Components.RawComponents;
using Components.Skills;
using Components.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using UnityEngine.Pool;
using EnumsStorage = Utility.EnumsStorage;

namespace Systems.GameStateSystems {
    /// <summary>
    /// Equality covers every field, and float fields use float.Equals, so NaN matches NaN while
    /// 0.1f and 0.1000001f differ.
    /// </summary>
    public struct SelectedOtherState : IEquatable<SelectedOtherState> {
        public PriceBaseData totalPickableResource;
        public int totalCustomPickableResource;
        public float totalFoodLeft;
        public float totalStoneLeft;
        public bool totalStoneIncreased;
        public float totalIronLeft;
        public bool totalIronIncreased;

        public bool infinite;
        public EnumsStorage.ResourceSourceType infiniteResourceType;
        public bool isCustomPickable;

        public float emptyingTime;

        /// <summary>
        /// Both operators delegate to the typed Equals, so they compare the same field list.
        /// </summary>
        public static bool operator ==(SelectedOtherState left, SelectedOtherState right) {
            return left.Equals(right);
        }

        public static bool operator !=(SelectedOtherState left, SelectedOtherState right) {
            return !left.Equals(right);
        }

        public bool Equals(SelectedOtherState other) {
            return totalPickableResource.Equals(other.totalPickableResource) && totalFoodLeft.Equals(other.totalFoodLeft) && totalStoneLeft.Equals(other.totalStoneLeft) && 
                   totalCustomPickableResource.Equals(other.totalCustomPickableResource) && totalStoneIncreased == other.totalStoneIncreased &&
                   totalIronLeft.Equals(other.totalIronLeft) && totalIronIncreased == other.totalIronIncreased && infinite == other.infinite && infiniteResourceType == other.infiniteResourceType && isCustomPickable == other.isCustomPickable && emptyingTime.Equals(other.emptyingTime);
        }

        public override bool Equals(object obj) {
            return obj is SelectedOtherState other && Equals(other);
        }

        /// <summary>
        /// Folds the fields with the multiply-by-397-then-XOR pattern. isCustomPickable and
        /// emptyingTime are not hashed, which still agrees with Equals: states that are equal under
        /// Equals also match on every hashed field; they only collide more often.
        /// </summary>
        public override int GetHashCode() {
            var hashCode = totalPickableResource.GetHashCode();
            hashCode = (hashCode * 397) ^ totalFoodLeft.GetHashCode();
            hashCode = (hashCode * 397) ^ totalCustomPickableResource.GetHashCode();
            hashCode = (hashCode * 397) ^ totalStoneLeft.GetHashCode();
            hashCode = (hashCode * 397) ^ totalStoneIncreased.GetHashCode();
            hashCode = (hashCode * 397) ^ totalIronLeft.GetHashCode();
            hashCode = (hashCode * 397) ^ totalIronIncreased.GetHashCode();
            hashCode = (hashCode * 397) ^ infinite.GetHashCode();
            // The enum is hashed through its integer value.
            hashCode = (hashCode * 397) ^ (int)infiniteResourceType;
            return hashCode;
        }
    }

    /// <summary>
    /// Has no IEquatable, no operators and no GetHashCode override, so only the typed Equals below
    /// compares by fields; object.Equals falls back to the default struct comparison.
    /// </summary>
    [Serializable] public struct SelectedUnitsState {
        /// <summary>
        /// Equals compares this wrapper through its Value, not through the wrapper itself.
        /// </summary>
        public FlagWrapper<EnumsStorage.SelectedUnitGameState, UnitGameStateConverter> state;
        
        public PriceBaseData disbandPrice;
        public UnitBaseData sameSelectionBaseData;
        public UnitBaseData sameSelectionDefaultBaseData;
        public InAttackPoint sameInAttackPoint;
        public float sameAttackInPointAffectRadius;
        public float sameSelectionProjectileSpread;
        public float sameSelectionSpeed;
        public float sameSelectionDefaultSpeed;
        public float sameSelectionDodgeValue;
        public float sameSelectionCriticalValue;
        public float sameSelectionKamikazeExplosionDamage;
        public float sameSelectionKamikazeExplosionRadius;
        public float sameSelectionCavalryMultiplierValue;
        public float sameSelectionMagicShallValue;
        public int sameSelectionAllowancePrice;
        public int sameSelectionSpreaderPrice;
        
        public bool hasCursedGroundSpreader;
        public bool cursedGroundSpreaderInactive;
        public bool hasNoCold;
        public bool selectedPlayerLichAutoConvert;

        public SelectedSkillState selectedSkillState;

        /// <summary>
        /// Compares only part of the fields. sameAttackInPointAffectRadius, the dodge, critical,
        /// kamikaze, cavalry and magic values, and cursedGroundSpreaderInactive are not checked, so
        /// two states that differ only in those count as equal.
        /// </summary>
        public bool Equals(SelectedUnitsState other) {
            return state.Value == other.state.Value && 
                   disbandPrice.Equals(other.disbandPrice) && 
                   sameSelectionBaseData.Equals(other.sameSelectionBaseData) && 
                   sameSelectionDefaultBaseData.Equals(other.sameSelectionDefaultBaseData) && 
                   sameInAttackPoint.Equals(other.sameInAttackPoint) && 
                   sameSelectionProjectileSpread.Equals(other.sameSelectionProjectileSpread) &&
                   sameSelectionSpeed.Equals(other.sameSelectionSpeed) && 
                   selectedSkillState.Equals(other.selectedSkillState) &&
                   hasCursedGroundSpreader.Equals(other.hasCursedGroundSpreader) &&
                   selectedPlayerLichAutoConvert.Equals(other.selectedPlayerLichAutoConvert) &&
                   sameSelectionDefaultSpeed.Equals(other.sameSelectionDefaultSpeed) &&
                   sameSelectionAllowancePrice.Equals(other.sameSelectionAllowancePrice) &&
                   sameSelectionSpreaderPrice.Equals(other.sameSelectionSpreaderPrice) &&
                   hasNoCold.Equals(other.hasNoCold);
        }
    }

    [Serializable]
    public struct SelectedSkillState : IEquatable<SelectedSkillState> {
        /// <summary>
        /// Bit mask of the skill types present in the selection; Merge combines it with AND or OR.
        /// </summary>
        public EnumsStorage.UnitSkillType skillsMask;

        public SelectedSkillStateData berserk;
        public SelectedSkillStateData playerResurrection;
        public SelectedSkillStateData branderExplode;
        public SelectedSkillStateData lastStand;
        public SelectedSkillStateData rage;
        public SelectedSkillStateData heal;
        public SelectedSkillStateData speeds;
        public SelectedSkillStateData horseDose;
        public SelectedSkillStateData massHeal;
        public SelectedSkillStateData explosiveArrows;
        public SelectedSkillStateData playerSummon;

        /// <summary>
        /// Merge combines both summon flags the same way as skillsMask: AND when all types are
        /// selected, OR otherwise.
        /// </summary>
        public bool allSummonAroundTarget;
        public bool allSummonRandomInCircle;

        /// <summary>
        /// A negative value, written as -1 by Merge, marks that the merged members disagree or that
        /// one side was already marked; otherwise it is the value they share.
        /// </summary>
        public float arrowProtectionValue;
        

        public bool Equals(SelectedSkillState other) {
            return berserk.Equals(other.berserk) && branderExplode.Equals(other.branderExplode) &&
                   lastStand.Equals(other.lastStand) && rage.Equals(other.rage) && playerResurrection.Equals(other.playerResurrection) &&
                   playerSummon.Equals(other.playerSummon) &&
                   heal.Equals(other.heal) && speeds.Equals(other.speeds) && horseDose.Equals(other.horseDose) && massHeal.Equals(other.massHeal) &&
                   explosiveArrows.Equals(other.explosiveArrows) && 
                   skillsMask == other.skillsMask &&
                   arrowProtectionValue.Equals(other.arrowProtectionValue) &&
                   allSummonAroundTarget == other.allSummonAroundTarget &&
                   allSummonRandomInCircle == other.allSummonRandomInCircle;
        }

        public override bool Equals(object obj) {
            return obj is SelectedSkillState other && Equals(other);
        }

        /// <summary>
        /// Uses System.HashCode over the same fields that Equals compares, so equal states hash
        /// alike. Its seed can differ between runs, so the result is not suitable for storing.
        /// </summary>
        public override int GetHashCode() {
            var hash = new HashCode();
            hash.Add((int)skillsMask);
            hash.Add(berserk);
            hash.Add(branderExplode);
            hash.Add(lastStand);
            hash.Add(rage);
            hash.Add(heal);
            hash.Add(speeds);
            hash.Add(horseDose);
            hash.Add(massHeal);
            hash.Add(explosiveArrows);
            hash.Add(playerResurrection);
            hash.Add(playerSummon);
            hash.Add(arrowProtectionValue);
            hash.Add(allSummonAroundTarget);
            hash.Add(allSummonRandomInCircle);
            
            return hash.ToHashCode();
        }

        /// <summary>
        /// Writes the merge of a and b into this instance without reading its current value, so it
        /// can be called on a default instance. With allTypesSelected the mask keeps only skills
        /// present on both sides (0b0110 &amp; 0b0011 = 0b0010); without it, skills from either
        /// side stay (0b0111).
        /// </summary>
        public void Merge(SelectedSkillState a, SelectedSkillState b, bool allTypesSelected) {
            skillsMask = allTypesSelected ? a.skillsMask & b.skillsMask : a.skillsMask | b.skillsMask;

            // Each per-skill merge is called on a's field but reads only its two arguments, so the
            // receiver makes no difference.
            berserk = a.berserk.Merge(a.berserk, b.berserk);
            branderExplode = a.branderExplode.Merge(a.branderExplode, b.branderExplode);
            lastStand = a.lastStand.Merge(a.lastStand, b.lastStand);
            rage = a.rage.Merge(a.rage, b.rage);
            heal = a.heal.Merge(a.heal, b.heal);
            speeds = a.speeds.Merge(a.speeds, b.speeds);
            horseDose = a.horseDose.Merge(a.horseDose, b.horseDose);
            massHeal = a.massHeal.Merge(a.massHeal, b.massHeal);
            explosiveArrows = a.explosiveArrows.Merge(a.explosiveArrows, b.explosiveArrows);
            playerResurrection = a.playerResurrection.Merge(a.playerResurrection, b.playerResurrection);
            playerSummon = a.playerSummon.Merge(a.playerSummon, b.playerSummon);
            allSummonAroundTarget = allTypesSelected ? a.allSummonAroundTarget && b.allSummonAroundTarget : a.allSummonAroundTarget || b.allSummonAroundTarget;
            allSummonRandomInCircle = allTypesSelected ? a.allSummonRandomInCircle && b.allSummonRandomInCircle : a.allSummonRandomInCircle || b.allSummonRandomInCircle;
            
            // A negative value on either side keeps the -1 marker, and two non-negative values
            // that differ by more than float.Epsilon also produce it. For example, 0.3 and 0.3
            // give 0.3, 0.3 and 0.5 give -1, and -1 merged with anything stays -1, so one mismatch
            // survives any number of later merges.
            if (a.arrowProtectionValue < 0f || b.arrowProtectionValue < 0f || math.abs(math.abs(a.arrowProtectionValue) - math.abs(b.arrowProtectionValue)) > float.Epsilon) {
                arrowProtectionValue = -1f;
            }
            else {
                arrowProtectionValue = a.arrowProtectionValue;
            }
        }
    }

    /// <summary>
    /// isActive means the skill is active for the whole summarised group. In minCooldown, x is the
    /// smallest remaining cooldown seen, and y is the span written with it: cooldown plus duration
    /// for active skills, cooldown alone otherwise. Every setter here writes z as 0.
    /// </summary>
    [Serializable]
    public struct SelectedSkillStateData : IEquatable<SelectedSkillStateData> {
        public bool isActive;
        /// <summary>
        /// A y of 0 is read by the Process methods, and a y of 0 or below by Merge, as "nothing
        /// recorded yet", so the first entity always writes its values.
        /// </summary>
        public float3 minCooldown;

        /// <summary>
        /// Starts with a zero cooldown, so the first processed entity is guaranteed to set
        /// minCooldown.
        /// </summary>
        public SelectedSkillStateData(bool active) {
            isActive = active;
            minCooldown = default;
        }

        public void SetActiveState(bool newState) {
            isActive = newState;
        }

        public void SetCooldownState(float3 newState) {
            minCooldown = newState;
        }

        /// <summary>
        /// True only while a cooldown is still running, that is while x is positive; 0 or a
        /// negative value counts as ready.
        /// </summary>
        public bool Activated() {
            return minCooldown.x > 0;
        }

        /// <summary>
        /// float3.Equals compares all three components, so z takes part even though the setters
        /// always write it as 0.
        /// </summary>
        public bool Equals(SelectedSkillStateData other) {
            return isActive == other.isActive && minCooldown.Equals(other.minCooldown);
        }

        public override bool Equals(object obj) {
            return obj is SelectedSkillStateData other && Equals(other);
        }

        /// <summary>
        /// Combines the same two fields that Equals checks.
        /// </summary>
        public override int GetHashCode() {
            return HashCode.Combine(isActive, minCooldown);
        }

        /// <summary>
        /// Reads only a and b. isActive survives only when both sides are active. math.select
        /// returns b's cooldown when the condition holds: b is shorter and has a span, or a has
        /// none. For example, a=(5,10,0) and b=(2,8,0) give b; a=(0,0,0) and b=(2,8,0) give b
        /// because a.y is 0; a=(2,8,0) and b=(1,0,0) keep a because b has no span.
        /// </summary>
        public SelectedSkillStateData Merge(SelectedSkillStateData a, SelectedSkillStateData b) {
            SelectedSkillStateData state;
            state.isActive = a.isActive && b.isActive;
            state.minCooldown = math.select(a.minCooldown, b.minCooldown, (b.minCooldown.x < a.minCooldown.x && b.minCooldown.y > 0) || a.minCooldown.y <= 0);
            return state;
        }

        /// <summary>
        /// Array form. Element i is read only when the array is non-empty, so i must then be in
        /// range. An empty array marks the skill inactive and replaces minCooldown with (0,
        /// cooldown + duration, 0), discarding any minimum gathered earlier. Returns true only when
        /// element i reports its skill as active.
        /// </summary>
        public bool ProcessActiveSkillState<TData>(NativeArray<TData> skillDataArray, int i, float skillCooldown, float skillDuration) where TData : unmanaged, ISkillActive, ISkillCooldown {
            if (skillDataArray.Length > 0) {
                if (ProcessActiveSkillState(skillDataArray[i], skillCooldown, skillDuration)) {
                    return true;
                }
            } else {
                SetActiveState(false);
                SetCooldownState(new float3(0, skillCooldown + skillDuration, 0));
            }

            return false;
        }

        /// <summary>
        /// Entity form of the same rule: a missing component is handled like an empty array,
        /// clearing isActive and resetting minCooldown to (0, cooldown + duration, 0).
        /// </summary>
        public bool ProcessActiveSkillState<TData>(ComponentDataFromEntity<TData> skillData, Entity e, float skillCooldown, float skillDuration) where TData : unmanaged, IComponentData, ISkillActive, ISkillCooldown {
            if (skillData.HasComponent(e)) {
                if (ProcessActiveSkillState(skillData[e], skillCooldown, skillDuration)) {
                    return true;
                }
            } else {
                SetActiveState(false);
                SetCooldownState(new float3(0, skillCooldown + skillDuration, 0));
            }

            return false;
        }

        /// <summary>
        /// Shared per-entity step. The entity's cooldown is stored when it is below the stored x or
        /// when nothing is stored yet. For example, starting at (0,0,0) with cooldown 10 and
        /// duration 2: an entity at 3 stores (3,12,0), a later one at 1 stores (1,12,0), and one at
        /// 4 changes nothing. An active entity returns true without touching isActive, so the flag
        /// keeps whatever the caller set; any inactive entity clears it.
        /// </summary>
        bool ProcessActiveSkillState<TData>(TData skillData, float skillCooldown, float skillDuration) where TData : unmanaged, ISkillActive, ISkillCooldown {
            // The outer test also admits an active entity whose cooldown is not smaller. The inner
            // tests then decide separately whether to store the cooldown and whether to report the
            // entity as active.
            if (skillData.IsInActiveState() || skillData.GetCooldown() < minCooldown.x || minCooldown.y == 0) {
                if (skillData.GetCooldown() < minCooldown.x || minCooldown.y == 0) {
                    SetCooldownState(new float3(skillData.GetCooldown(), skillCooldown + skillDuration, 0));
                }

                if (skillData.IsInActiveState()) {
                    return true;
                }

                SetActiveState(false);
            }
            else {
                SetActiveState(false);
            }

            return false;
        }

        /// <summary>
        /// Variant for skills without an active phase: y becomes the plain cooldown, and isActive
        /// is cleared only when the caller passes unsetActiveStateCondition. Returns true whenever
        /// the array has data, whatever the cooldown comparison decides. An empty array returns
        /// false after resetting minCooldown to (0, cooldown, 0).
        /// </summary>
        public bool ProcessSkillState<TData>(NativeArray<TData> skillDataArray, int i, float cooldown, bool unsetActiveStateCondition) where TData : unmanaged, ISkillCooldown {
            if (skillDataArray.Length > 0) {
                if (unsetActiveStateCondition) {
                    SetActiveState(false);
                }

                // Same minimum rule as the active variant: a smaller cooldown, or an empty record
                // with a y of 0, replaces the stored value.
                if (skillDataArray[i].GetCooldown() < minCooldown.x || minCooldown.y == 0) {
                    SetCooldownState(new float3(skillDataArray[i].GetCooldown(), cooldown, 0));
                }

                return true;
            }

            if (unsetActiveStateCondition) {
                SetActiveState(false);
            }

            SetCooldownState(new float3(0, cooldown, 0));
            return false;
        }

        /// <summary>
        /// Entity form: HasComponent replaces the non-empty check, and a missing component also
        /// resets minCooldown to (0, cooldown, 0) and returns false.
        /// </summary>
        public bool ProcessSkillState<TData>(ComponentDataFromEntity<TData> skillData, Entity e, float cooldown, bool unsetActiveStateCondition) where TData : unmanaged, IComponentData, ISkillCooldown {
            if (skillData.HasComponent(e)) {
                if (unsetActiveStateCondition) {
                    SetActiveState(false);
                }

                if (skillData[e].GetCooldown() < minCooldown.x || minCooldown.y == 0) {
                    SetCooldownState(new float3(skillData[e].GetCooldown(), cooldown, 0));
                }

                return true;
            }

            if (unsetActiveStateCondition) {
                SetActiveState(false);
            }

            SetCooldownState(new float3(0, cooldown, 0));
            return false;
        }
    }
    
    /// <summary>
    /// Totals and counts gathered over the selected buildings. The computed members below read the
    /// static GameState, so they reflect whatever selection GameState currently holds.
    /// </summary>
    [Serializable] public struct SelectedBuildingsState {
        public FlagWrapper<EnumsStorage.SelectedBuildingGameState, BuildingGameStateConverter> state;
        
        public float totalFoodProduceSpeed;
        public float totalStoneProduceSpeed;
        public float totalIronProduceSpeed;
        public float totalSoulsProduceSpeed;
        public float totalWoodProduceSpeed;
        public float totalSpiritProduceSpeed;
        public float totalBonesProduceSpeed;
        
        public float totalWoodStorage;
        public float totalStoneStorage;
        public float totalIronStorage;
        public float totalWSIStoragesMax;
        public float totalFoodStorage;
        public float totalFoodStorageMax;
        public float totalBonesStorage;
        public float totalBonesStorageMax;
        
        public int totalCorpseStorage;
        public int totalCorpseStorageMax;
        
        public int totalHousemates;
        public int totalHousematesMax;
        
        public int totalWorkersCount;
        public int totalWorkersCountLimit;
        
        public float totalBornCoef;

        public float towerRangeMin;
        public float towerRangeMax;
        public float towerOverviewMin;
        public float towerOverviewMax;
        
        public int currentBuildingQueueIndex;
        public int maxHousematesModifiersLevel;
        public int canBeRepairedCount;
        public int currentLevel;
        public int inBuildCount;
        public int inUpgradeCount;
        public int inBuildPauseCount;
        public int selectedPausedSelfProducersCount;
        public int selectedBurialWithAutoConvert;
        public int selectedSelfProducersWithPauseCount;
        public int selectedBurialGroundsCount;
        public int inRepairCount;
        public int produceModifierCount;
        public float produceModifierValue;
        public int foodConsumingModifierCount;
        public float foodConsumingModifierValue;
        public int workRadiusCount;
        public int affectorRadiusCount;
        public int tavernsCount;
        public int oilTrapsCount;
        public int mineTrapsCount;
        public int spikeTrapsCount;
        public float foodConsumingAffectValue;
        public int workshopsCount;
        public float produceSpeedAffectValue;
        public int fountainsCount;
        public int woodConsumersCount;
        public int spiritConsumersCount;
        public int ironConsumersCount;
        public int woodConsumersAmount;
        public int spiritConsumersAmount;
        public int ironConsumersAmount;
        public int wsiStoragesCount;
        public int marketCount;
        public int autoRepairCount;
        public int gatesCount;
        public int hospitalsCount;
        public int nextLevelCount;
        public int woodStorageRestrictedCount;
        public int stoneStorageRestrictedCount;
        public int ironStorageRestrictedCount;
        public int singleTowersCount;
        public int towersCount;
        public int customTowerCount;
        public int housesCount;
        public int workerEmploymentCount;
        public int researchProducersCount;
        public int overloadedTrainersCount;
        public int unitTrainersCount;
        public int trainerProcessesCount;

        public int currentTrainAllowancePrice;
        public int currentTrainSpreaderPrice;
        
        public int workTargetLinkCount;
        public int workTargetLinkEnabledCount;
        
        public float sameAttackPointAffectRadius;
        public float2 openGateCooldown;
        public float2 closeGateCooldown;

        public int townhallLevelForUpgrade;

        public bool hasAdditionalHousmates;

        public bool hasShip;
        public bool hasBurialImproverModifier;

        public EnumsStorage.UnitTowerSize unitTowerSize;

        public InAttackPoint sameInAttackPoint;
        public EnumsStorage.PlacesPatternType towerType;

        public PriceBaseData totalPrice;
        public PriceBaseData totalDestroyPrice;
        public PriceBaseData totalRepairPrice;
        public PriceBaseData totalUpgradePrice;
        public PriceBaseData currentUpgradePrice;
        public PriceBaseData totalSpentPrice;

        public SelectedSkillState selectedSkillState;
        public SpawnerState spawnerState;

        public int currentUpgradeCount;

        public int armyAdditionalLimit;

        public int spreaderAdditionalLimit;

        public int spiritAdditionalLimit;
        public int sameSelectionSpreaderPrice;

        public EnumsStorage.UnitTrainerType currentTrainerType;
        
        public EnumsStorage.IndicatorType buildingIndicators;

        /// <summary>
        /// Counts as all-in-repair by exact equality with the global selection count, so
        /// inRepairCount must have been gathered over that same selection. With nothing selected, 0
        /// equals 0 and the property is true.
        /// </summary>
        public bool AllInRepair => inRepairCount == GameState.SelectionCommonState.SelectionCount;
        
        /// <summary>
        /// The global auto-repair switch makes this true whatever the per-building count is.
        /// </summary>
        public bool AllAutoRepair => autoRepairCount == GameState.SelectionCommonState.SelectionCount || GameState.CommonState.globalAutoRepairOn;
        
        /// <summary>
        /// True for any positive underlying value of the indicator flags.
        /// </summary>
        public bool HasAnyIndicator => buildingIndicators > 0;
        public bool HasInBuild => inBuildCount > 0;
        public bool HasRegularTrap => mineTrapsCount > 0 || spikeTrapsCount > 0;
        public bool HasMineTrap => mineTrapsCount > 0;
        public bool HasInUpgrade => inUpgradeCount > 0;
        public bool HasInRepair => inRepairCount > 0;
        /// <summary>
        /// Buildings still under construction or being upgraded count as not working.
        /// </summary>
        public bool HasNotWorking => HasInBuild || HasInUpgrade;

        /// <summary>
        /// Only the TownHall and Barrack patterns count as custom; every other pattern returns
        /// false.
        /// </summary>
        public bool IsCustomTower {
            get {
                switch (towerType) {
                    case EnumsStorage.PlacesPatternType.TownHall:
                    case EnumsStorage.PlacesPatternType.Barrack:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// True only when the selection's people price exactly equals the worker limit.
        /// </summary>
        public bool MaxWorkersLimitReached => totalPrice.peoplePrice == totalWorkersCountLimit;

        /// <summary>
        /// Requires a single selection that has progress, no trainer processes and no selected
        /// units; all four values are read from GameState at the time of the call.
        /// </summary>
        public bool HasProgress {
            get {
                return GameState.SelectionCommonState.SingleSelection &&
                       GameState.SelectionCommonState.hasProgress &&
                       GameState.SelectedTrainerProcesses.Length == 0 && 
                       GameState.SelectionCommonState.unitsSelectedCount == 0;
            }
        }

        /// <summary>
        /// Compares the FlagWrapper through Value and most fields. It skips spawnerState, the army,
        /// spreader and spirit additional limits, sameSelectionSpreaderPrice,
        /// currentTrainAllowancePrice, currentTrainSpreaderPrice and sameAttackPointAffectRadius,
        /// so two states that differ only in those compare equal.
        /// </summary>
        public bool Equals(SelectedBuildingsState other) =>
            state.Value == other.state.Value &&
            totalFoodProduceSpeed.Equals(other.totalFoodProduceSpeed) &&
            totalSpiritProduceSpeed.Equals(other.totalSpiritProduceSpeed) &&
            totalBonesProduceSpeed.Equals(other.totalBonesProduceSpeed) &&
            totalStoneProduceSpeed.Equals(other.totalStoneProduceSpeed) &&
            totalIronProduceSpeed.Equals(other.totalIronProduceSpeed) &&
            totalSoulsProduceSpeed.Equals(other.totalSoulsProduceSpeed) &&
            totalWoodProduceSpeed.Equals(other.totalWoodProduceSpeed) &&
            totalWoodStorage.Equals(other.totalWoodStorage) &&
            totalStoneStorage.Equals(other.totalStoneStorage) &&
            totalIronStorage.Equals(other.totalIronStorage) &&
            totalWSIStoragesMax.Equals(other.totalWSIStoragesMax) &&
            totalFoodStorage.Equals(other.totalFoodStorage) &&
            totalFoodStorageMax.Equals(other.totalFoodStorageMax) &&
            totalBonesStorage.Equals(other.totalBonesStorage) &&
            totalBonesStorageMax.Equals(other.totalBonesStorageMax) &&
            totalCorpseStorage == other.totalCorpseStorage &&
            totalCorpseStorageMax == other.totalCorpseStorageMax &&
            totalHousemates == other.totalHousemates &&
            totalHousematesMax == other.totalHousematesMax &&
            totalWorkersCount == other.totalWorkersCount &&
            totalWorkersCountLimit == other.totalWorkersCountLimit &&
            totalBornCoef.Equals(other.totalBornCoef) &&
            towerRangeMin.Equals(other.towerRangeMin) &&
            towerRangeMax.Equals(other.towerRangeMax) &&
            towerOverviewMin.Equals(other.towerOverviewMin) &&
            towerOverviewMax.Equals(other.towerOverviewMax) &&
            currentBuildingQueueIndex == other.currentBuildingQueueIndex &&
            maxHousematesModifiersLevel == other.maxHousematesModifiersLevel &&
            canBeRepairedCount == other.canBeRepairedCount &&
            currentLevel == other.currentLevel &&
            inBuildCount == other.inBuildCount &&
            inUpgradeCount == other.inUpgradeCount &&
            inBuildPauseCount == other.inBuildPauseCount &&
            inRepairCount == other.inRepairCount &&
            selectedPausedSelfProducersCount == other.selectedPausedSelfProducersCount &&
            selectedBurialWithAutoConvert == other.selectedBurialWithAutoConvert &&
            selectedSelfProducersWithPauseCount == other.selectedSelfProducersWithPauseCount &&
            selectedBurialGroundsCount == other.selectedBurialGroundsCount &&
            produceModifierCount == other.produceModifierCount &&
            produceModifierValue.Equals(other.produceModifierValue) &&
            foodConsumingModifierCount == other.foodConsumingModifierCount &&
            foodConsumingModifierValue.Equals(other.foodConsumingModifierValue) &&
            workRadiusCount == other.workRadiusCount &&
            affectorRadiusCount == other.affectorRadiusCount &&
            tavernsCount == other.tavernsCount &&
            oilTrapsCount == other.oilTrapsCount &&
            mineTrapsCount == other.mineTrapsCount &&
            spikeTrapsCount == other.spikeTrapsCount &&
            foodConsumingAffectValue.Equals(other.foodConsumingAffectValue) &&
            workshopsCount == other.workshopsCount &&
            produceSpeedAffectValue.Equals(other.produceSpeedAffectValue) &&
            fountainsCount == other.fountainsCount &&
            woodConsumersCount == other.woodConsumersCount &&
            spiritConsumersCount == other.spiritConsumersCount &&
            ironConsumersCount == other.ironConsumersCount &&
            woodConsumersAmount == other.woodConsumersAmount &&
            spiritConsumersAmount == other.spiritConsumersAmount &&
            ironConsumersAmount == other.ironConsumersAmount &&
            wsiStoragesCount == other.wsiStoragesCount &&
            marketCount == other.marketCount &&
            autoRepairCount == other.autoRepairCount &&
            gatesCount == other.gatesCount &&
            hospitalsCount == other.hospitalsCount &&
            nextLevelCount == other.nextLevelCount &&
            woodStorageRestrictedCount == other.woodStorageRestrictedCount &&
            stoneStorageRestrictedCount == other.stoneStorageRestrictedCount &&
            ironStorageRestrictedCount == other.ironStorageRestrictedCount &&
            singleTowersCount == other.singleTowersCount &&
            towersCount == other.towersCount &&
            customTowerCount == other.customTowerCount &&
            housesCount == other.housesCount &&
            workerEmploymentCount == other.workerEmploymentCount &&
            researchProducersCount == other.researchProducersCount &&
            overloadedTrainersCount == other.overloadedTrainersCount &&
            unitTrainersCount == other.unitTrainersCount &&
            trainerProcessesCount == other.trainerProcessesCount &&
            workTargetLinkCount == other.workTargetLinkCount &&
            workTargetLinkEnabledCount == other.workTargetLinkEnabledCount &&
            townhallLevelForUpgrade == other.townhallLevelForUpgrade &&
            hasAdditionalHousmates == other.hasAdditionalHousmates &&
            unitTowerSize == other.unitTowerSize && 
            towerType == other.towerType &&
            totalPrice.Equals(other.totalPrice) &&
            sameInAttackPoint.Equals(other.sameInAttackPoint) && 
            totalDestroyPrice.Equals(other.totalDestroyPrice) &&
            totalRepairPrice.Equals(other.totalRepairPrice) && 
            totalUpgradePrice.Equals(other.totalUpgradePrice) && 
            currentUpgradePrice.Equals(other.currentUpgradePrice) &&
            currentUpgradeCount.Equals(other.currentUpgradeCount) && 
            totalSpentPrice.Equals(other.totalSpentPrice) &&
            selectedSkillState.Equals(other.selectedSkillState) &&
            currentTrainerType == other.currentTrainerType && 
            buildingIndicators == other.buildingIndicators &&
            openGateCooldown.Equals(other.openGateCooldown) && 
            closeGateCooldown.Equals(other.closeGateCooldown) &&
            hasShip == other.hasShip &&
            hasBurialImproverModifier == other.hasBurialImproverModifier;
    }



    [Serializable] public struct TrainItemState {
        public int buyCount;
        public bool researchLocked;
        public int researchLockId;
        public int buildingIdForTrain;
        public PriceBaseData buyPrice;
        public float timeToTrain;
        public int panelIndex;
        public bool hasTrainer;
        public bool hasNotOverloadedTrainer;
        /// <summary>
        /// Only positive ids count as a research lock id; 0 and negative values mean none.
        /// </summary>
        public bool HasResearchLockId => researchLockId > 0;
    }

    [Serializable] public struct SquadState {
        public int unitCount;
        public int viewObjectId;

        /// <summary>
        /// Default sets viewObjectId to -1, so it differs from default(SquadState), whose id is 0.
        /// </summary>
        public static SquadState Default => new SquadState() {unitCount = 0, viewObjectId = -1};
    }

    [Serializable] public struct SpawnerBatchState {
        public int objectId;
        public int count;

        /// <summary>
        /// Stores the object id and count exactly as given, with no checks on either.
        /// </summary>
        public SpawnerBatchState(int objectId, int count) {
            this.objectId = objectId;
            this.count = count;
        }
    }
}
