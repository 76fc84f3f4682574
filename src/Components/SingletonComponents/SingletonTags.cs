using Unity.Entities;

namespace Components.SingletonComponents
{
    // Singleton tags: the entity carrying one marks a game-wide state (a running game, a loading or
    // unloading world, a loaded UI ...).

    public struct GameRunningSingleton : IComponentData
    {
    }

    public struct UIInitedSingleton : IComponentData
    {
    }

    public struct BeginGameWorldLoadingSingleton : IComponentData
    {
    }

    public struct OilTrapSingleton : IComponentData
    {
    }

    public struct UILoadedSingleton : IComponentData
    {
    }

    public struct CameraSingleton : IComponentData
    {
    }

    public struct PulledTriggersSingleton : IComponentData
    {
    }

    public struct BeginGameWorldUnloadingSingleton : IComponentData
    {
    }

    public struct SandboxSpawnBrushSingleton : IComponentData
    {
    }

    public struct MarketSingleton : IComponentData
    {
    }

    public struct WaveSpawnSingleton : IComponentData
    {
    }
}
