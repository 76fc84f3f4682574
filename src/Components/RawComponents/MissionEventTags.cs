/*
 * Field-less markers; each records only its presence on an entity.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Mission event markers.

    public struct ActiveWaveSwitchMusic : IComponentData
    {
    }

    public struct CameraFixedPosition : IComponentData
    {
    }

    public struct InnerEventFilter : IComponentData
    {
    }

    /// <summary>
    /// Because this tag is empty, alive or not is shown only by whether the entity has it.
    /// </summary>
    public struct IsAlive : IComponentData
    {
    }

    /// <summary>
    /// Empty, despite the Data suffix.
    /// </summary>
    public struct MapObjectViewData : IComponentData
    {
    }

    public struct StorageTriggerObject : IComponentData
    {
    }

    public struct TutorialTarget : IComponentData
    {
    }

    public struct WaveSpawnController : IComponentData
    {
    }

    public struct Waves : IComponentData
    {
    }
}
