/*
 * Pairs an undead count with an int value.
 */
namespace Utility
{
    [System.Serializable]
    public struct UndeadValueData
    {
        public int count;
        public int value;
    }
}
