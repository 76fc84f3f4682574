/*
 * Mostly empty markers for unit roles and fight states; only the last three types carry fields.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    // Unit role and fight state tags.

    public struct ExplodedInFly : IComponentData
    {
    }

    public struct InCast : IComponentData
    {
    }

    public struct InForceMove : IComponentData
    {
    }

    /// <summary>
    /// Also read on buildings by BuildingProcessVisualsUtility, where its presence keeps Enable
    /// from showing visuals unless the call is a curse switch.
    /// </summary>
    public struct UndeadDisabled : IComponentData
    {
    }

    public struct InFight : IComponentData
    {
    }

    public struct DeadProcessed : IComponentData
    {
    }

    public struct RangeUnit : IComponentData
    {
    }

    public struct InHold : IComponentData
    {
    }

    public struct Detected : IComponentData
    {
    }

    public struct MeleeUnit : IComponentData
    {
    }

    public struct Healer : IComponentData
    {
    }

    public struct CocoonCaster : IComponentData
    {
    }

    public struct EnemyResurrector : IComponentData
    {
    }

    public struct MeteorCaster : IComponentData
    {
    }

    public struct Summoner : IComponentData
    {
    }

    public struct CastOnlyUnit : IComponentData
    {
    }

    public struct MassHealer : IComponentData
    {
    }

    public struct TwitchMainCrabTag : IComponentData
    {
    }

    public struct Zombie : IComponentData
    {
    }

    public struct CavalryUnit : IComponentData
    {
    }

    public struct CustomRadiusDrawTag : IComponentData
    {
    }

    public struct FearTrigger : IComponentData
    {
    }

    /// <summary>
    /// HighPriorityUnit and MediumPriorityUnit are separate tags; nothing here stops one entity
    /// from carrying both.
    /// </summary>
    public struct HighPriorityUnit : IComponentData
    {
    }

    public struct MediumPriorityUnit : IComponentData
    {
    }

    public struct ReadyLoitering : IComponentData
    {
    }

    public struct UnitTrainerFlagHidden : IComponentData
    {
    }

    // Unit state the audio bridge reads and resets (AudioBridge's look-speed, horse and crowd passes).

    public struct Horse : IComponentData
    {
    }

    public struct Com_LookSpeed : IComponentData
    {
        /// <summary>
        /// No range is kept here; zero and negative values are stored as given.
        /// </summary>
        public float value;
    }

    public struct CooldownOverdrive : IComponentData
    {
        /// <summary>
        /// Likewise a bare float, with no bounds kept on it here.
        /// </summary>
        public float speed;
    }

    public struct UnitLie : IComponentData
    {
        /// <summary>
        /// An Entity reference can outlive the entity it names, so check that masterEntity still
        /// exists before reading its components.
        /// </summary>
        public Entity masterEntity;
    }
}
