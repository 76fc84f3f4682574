using Components.RawComponents;
using Unity.Entities;

namespace Components
{
    // Profession tags of citizens; the worker queries count citizens by these, and each profession
    // is a type parameter of the worker queries and WorkersDistributionJob.

    public struct Unemployed : IComponentData
    {
    }

    public struct Builder : IComponentData, IWorkerType
    {
    }

    public struct Woodcutter : IComponentData, IWorkerType
    {
    }

    public struct BerryPicker : IComponentData, IWorkerType
    {
    }

    public struct Forester : IComponentData, IWorkerType
    {
    }

    public struct Doctor : IComponentData, IWorkerType
    {
    }

    public struct Farmer : IComponentData, IWorkerType
    {
    }

    public struct Fisher : IComponentData, IWorkerType
    {
    }

    public struct Gravedigger : IComponentData, IWorkerType
    {
    }

    public struct SoulBlacksmith : IComponentData, IWorkerType
    {
    }

    public struct Steelmaker : IComponentData, IWorkerType
    {
    }

    public struct StoneCutter : IComponentData, IWorkerType
    {
    }

    public struct InnKeeper : IComponentData, IWorkerType
    {
    }

    public struct Researcher : IComponentData, IWorkerType
    {
    }

    public struct WorkShopWorker : IComponentData, IWorkerType
    {
    }
}
