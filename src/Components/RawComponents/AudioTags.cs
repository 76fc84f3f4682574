/*
 * Each type is empty, so the audio bridge learns state only from which of these tags an entity
 * has.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Audio task and audio source tags read by the audio bridge.

    public struct UnitActionAudioTask : IComponentData
    {
    }

    public struct ClearPlayingAudioSourceTask : IComponentData
    {
    }

    public struct PlayingAudioSource : IComponentData
    {
    }

    public struct MovingAudioSource : IComponentData
    {
    }

    /// <summary>
    /// Grouped with the audio tags although its name does not mention audio; it is equally empty.
    /// </summary>
    public struct DeathRayTrace : IComponentData
    {
    }

    public struct SelectionAudioTask : IComponentData
    {
    }

    public struct BuildingInConstructionSource : IComponentData
    {
    }

    public struct PotentialPeriodicAudioSource : IComponentData
    {
    }
}
