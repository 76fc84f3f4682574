using System;

namespace Components.Skills
{
    /// <summary>
    /// Health regeneration skill. It carries no settings of its own: having the skill enabled is
    /// what the skill container tracks.
    /// </summary>
    [Serializable]
    public struct HealthRegenSkill
    {
    }
}
