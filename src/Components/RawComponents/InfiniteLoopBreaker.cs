namespace Components.RawComponents
{
    /// <summary>
    /// Caps a retry loop: MoveNext() is true for the first maxIterations calls only, so a loop
    /// that may never meet its exit condition still ends.
    /// </summary>
    public struct InfiniteLoopBreaker
    {
        private int _iterationsLeft;

        public static void Create(out InfiniteLoopBreaker breaker, int maxIterations)
        {
            breaker = new InfiniteLoopBreaker { _iterationsLeft = maxIterations };
        }

        public bool MoveNext()
        {
            if (_iterationsLeft <= 0)
            {
                return false;
            }
            _iterationsLeft--;
            return true;
        }
    }
}
