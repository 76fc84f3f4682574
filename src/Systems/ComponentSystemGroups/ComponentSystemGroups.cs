using Unity.Entities;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Transforms;

namespace Systems.ComponentSystemGroups
{
    /// <summary>
    /// Global group for change operations Entity Command Buffer to ensure proper job completion before sim update.
    /// If you need more groups for Command Buffers additional groups need to be created
    /// and hooked up as update hook of DestroyCommandBufferSystem and ChangeCommandBufferSystem
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(DestroyCommandBufferSystem))]
    public class ChangeCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    /// <summary>
    /// Global group for destroy operations Entity Command Buffer to ensure proper job completion before sim update.
    /// If you need more groups for Command Buffers additional groups need to be created
    /// and hooked up as update hook of DestroyCommandBufferSystem and ChangeCommandBufferSystem
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(ChangeCommandBufferSystem))]
    public class DestroyCommandBufferSystem : EntityCommandBufferSystem
    {
    }

    /// <summary>
    /// This is system group for fight logic to assign Unity.Transforms as a dependecy for early use of transformed data
    /// </summary>
    [UpdateBefore(typeof(TransformSystemGroup))]
    public class FightGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system groups for all Initialization systems that need to be executed in this group.
    /// It's done in order to avoid any execution problems after loading scene during frame to start world forward.
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(DestroyCommandBufferSystem))]
    [UpdateBefore(typeof(EndInitializationEntityCommandBufferSystem))]
    public class GameplayInitializationSystemsGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system group for all Mission Events logic assignment and initialization
    /// </summary>
    [DisableAutoCreation]
    [UpdateInGroup(typeof(GameplayInitializationSystemsGroup))]
    [UpdateAfter(typeof(Systems.GameStateSystems.GameStateUpdateHandler))]
    [UpdateBefore(typeof(WavesSpawnSystem))]
    public class MissionEventsGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system group for all physics systems
    /// </summary>
    [UpdateAfter(typeof(TransformSystemGroup))]
    [UpdateBefore(typeof(ResourceDeliveryGroup))]
    public class PhysicsSystemsGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system group for all resources delivery systems to ensure their right execution order
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(TransformSystemGroup))]
    public class ResourceDeliveryGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system group for all resources producing systems to ensure use of delivered resources
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(ResourceDeliveryGroup))]
    [UpdateBefore(typeof(PathFindingGroup))]
    public class ResourceProducingGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is system group for all path finding on the map system.
    /// </summary>
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(ResourceDeliveryGroup))]
    public class PathFindingGroup : ComponentSystemGroup
    {
    }

    /// <summary>
    /// This is weather effects system group for all visual stuff call after common (sim based) rendering group.
    /// It depends on simulation values and therefore should be updated after simulation so it can use them totally,
    /// that it will be ready for the next frame.
    /// </summary>
    [UpdateInGroup(typeof(PresentationSystemGroup), OrderLast = true)]
    public class WeatherSystemGroup : ComponentSystemGroup
    {
    }
}
