/*
 * Holds one int amount for each of seven resource kinds, from wood to spirit.
 */
namespace Utility
{
    public struct ResourceChangeResult
    {
        public int Wood;
        public int Stone;
        public int Iron;
        public int Food;
        public int Money;
        public int Bones;
        public int Spirit;
    }

}
