/*
 * Byte enum of trap kinds: mine, spike and oil.
 */
namespace Components
{
    public enum TrapType : byte
    {
        Mine,
        Spike,
        Oil
    }
}
