/*
 * Unrelated empty markers grouped together; each is tested only for its presence.
 */
using Unity.Entities;

namespace Components
{
    // Other tags.

    public struct WaveDynamicTargetTagSingleton : IComponentData
    {
    }

    public struct RitualFinishedAchievementTrigger : IComponentData
    {
    }

    public struct TriggerBarRefresh : IComponentData
    {
    }

    public struct AirshipFlee : IComponentData
    {
    }

    public struct FogRevealerTag : IComponentData
    {
    }

    public struct GroundTag : IComponentData
    {
    }

    public struct HealthBarShowed : IComponentData
    {
    }

    public struct LinkFlag : IComponentData
    {
    }

    public struct ProgressBarShowed : IComponentData
    {
    }
}
