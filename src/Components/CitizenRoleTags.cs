using Unity.Entities;

namespace Components
{
    // Profession tags of citizens; the worker queries count citizens by these.

    public struct Unemployed : IComponentData
    {
    }

    public struct Builder : IComponentData
    {
    }

    public struct Woodcutter : IComponentData
    {
    }

    public struct BerryPicker : IComponentData
    {
    }

    public struct Forester : IComponentData
    {
    }

    public struct Doctor : IComponentData
    {
    }

    public struct Farmer : IComponentData
    {
    }

    public struct Fisher : IComponentData
    {
    }

    public struct Gravedigger : IComponentData
    {
    }

    public struct SoulBlacksmith : IComponentData
    {
    }

    public struct Steelmaker : IComponentData
    {
    }

    public struct StoneCutter : IComponentData
    {
    }

    public struct InnKeeper : IComponentData
    {
    }

    public struct Researcher : IComponentData
    {
    }

    public struct WorkShopWorker : IComponentData
    {
    }
}
