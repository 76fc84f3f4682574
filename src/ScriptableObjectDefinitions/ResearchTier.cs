/*
 * Byte enum of research tiers with implicit values: Tier1 is 0, Tier2 is 1 and Tier3 is 2.
 */
namespace ScriptableObjectDefinitions
{
    public enum ResearchTier : byte
    {
        Tier1,
        Tier2,
        Tier3
    }
}
