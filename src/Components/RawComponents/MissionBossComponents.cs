using Unity.Entities;

namespace Components.RawComponents
{
    /// <summary>
    /// Health of a mission boss, read by the boss health bar.
    /// </summary>
    public struct HealthPool : IComponentData
    {
        public float currentHealth;
        public float totalHealth;
    }

    /// <summary>
    /// Who hit the boss last; UnknownSource while nothing has hit it yet.
    /// </summary>
    public struct LastHitSourceIndex : IComponentData
    {
        public const int UnknownSource = -1;

        public int lastHitSourceValue;
    }

    /// <summary>
    /// Marks an enemy that dies to a mission event.
    /// </summary>
    public struct EnemyDie : IComponentData
    {
    }
}
