using Unity.Collections;
using Unity.Entities;

namespace Components.RawComponents
{
    // Objects and units the hand-scripted campaign missions look for.

    /// <summary>
    /// A named teleport gate of a mission map and its connection state.
    /// </summary>
    public struct StargateComponent : IComponentData
    {
        public FixedString64Bytes stargateName;
        public int stargateOwner;
        public bool isActive;
        public bool canBeConnected;
        public bool stayTriggerReceived;
        public bool receiveConnectionState;
    }

    /// <summary>
    /// A mission boss, with the tribe its final stats are taken for.
    /// </summary>
    public struct Boss : IComponentData
    {
        public int tribe;
    }

    /// <summary>
    /// Base stats of a unit.
    /// </summary>
    public struct UnitStatsElement : IComponentData
    {
        public float hp;

        /// <summary>
        /// The stats hold one HP value, so the final HP is the same for every tribe.
        /// </summary>
        public int GetFinalHp(int tribe)
        {
            return (int)hp;
        }
    }

    /// <summary>
    /// Current stats of a unit.
    /// </summary>
    public struct UnitCurrentStatsElement : IComponentData
    {
        public float hp;
    }

    /// <summary>
    /// State of a mission hero.
    /// </summary>
    public struct HeroStateComponent : IComponentData
    {
        public enum State
        {
            inBattle
        }

        public State currentState;
        public bool expBonusReceived;
    }

    /// <summary>
    /// Attack type that chooses a unit's cell on the unit placement grid.
    /// </summary>
    public struct UnitGridDataComponent : IComponentData
    {
        public int attackType;
    }

    public struct FinalPortalTag : IComponentData
    {
    }

    public struct BossSpawnPotalTarget : IComponentData
    {
    }

    public struct PlayerUnitTag : IComponentData
    {
    }

    public struct ShanHar_on_Shanbus : IComponentData
    {
    }
}
