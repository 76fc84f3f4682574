/*
 * A task tag has no fields, so it can pass no parameters; a consumer must read what it needs from
 * the entity's other components.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // One-shot task and trigger tags: a system adds one to request work and the consumer removes it.

    public struct BuildingAffectorCalculateTask : IComponentData
    {
    }

    public struct UpdateFogAffectTask : IComponentData
    {
    }

    public struct CursedGroundTrigger : IComponentData
    {
    }

    public struct MinimapUpdateTask : IComponentData
    {
    }

    public struct UpdateUnitTargetTask : IComponentData
    {
    }

    /// <summary>
    /// The Clear and Calculate modifier tags are separate types; an entity may carry both at once,
    /// and which runs first is up to the consuming systems.
    /// </summary>
    public struct BuildingFoodConsumingModifiersClearTask : IComponentData
    {
    }

    public struct BuildingMaxHousematesModifiersClearTask : IComponentData
    {
    }

    public struct HealthResearchOnLoadTrigger : IComponentData
    {
    }

    public struct SectionSkinningTask : IComponentData
    {
    }

    /// <summary>
    /// The achievement triggers share this empty shape; adding one again before it is removed
    /// leaves a single tag, so repeats before removal count once.
    /// </summary>
    public struct AllTrainedAchievementTrigger : IComponentData
    {
    }

    public struct BasaltPickedAchievementTrigger : IComponentData
    {
    }

    public struct BuildingFoodConsumingModifiersCalculateTask : IComponentData
    {
    }

    public struct BuildingMaxHousematesModifiersCalculateTask : IComponentData
    {
    }

    public struct BuildingProduceSpeedModifiersCalculateTask : IComponentData
    {
    }

    public struct BuildingProduceSpeedModifiersClearTask : IComponentData
    {
    }

    public struct CitizenCuredAchievementTrigger : IComponentData
    {
    }

    public struct FinalWaveTrigger : IComponentData
    {
    }

    public struct GoldPickedAchievementTrigger : IComponentData
    {
    }

    public struct GranaryFullAchievementTrigger : IComponentData
    {
    }

    /// <summary>
    /// SectionMergeCheckRequest and DelayedSectionMerge are separate tags; a system waiting on one
    /// is not matched by the other.
    /// </summary>
    public struct SectionMergeCheckRequest : IComponentData
    {
    }

    public struct DelayedSectionMerge : IComponentData
    {
    }

    public struct ShipBuiltAchievementTrigger : IComponentData
    {
    }

    public struct UpdatePlaceMergeTask : IComponentData
    {
    }
}
