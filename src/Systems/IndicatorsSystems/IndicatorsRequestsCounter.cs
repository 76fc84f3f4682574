/*
 * Tracks how many requests are active for each warning type and keeps a bitmask with one bit per
 * type whose count is above zero. Increment and Decrement change the count through ProcessChange
 * and then set or clear that type's bit. HasIndicator, HasAny and GetTopPriorityIndicator read
 * only the mask, while TotalCount reads the counters. GetTopPriorityIndicator prefers the type
 * from the latest Increment and otherwise falls back to the lowest set bit.
 */
using Utility;
using Utility.EnumsStorage;

namespace Systems.IndicatorsSystems
{
    /// <summary>
    /// A mutable value type: Increment or Decrement on a copy changes only that copy, so callers
    /// have to work on the stored instance itself.
    /// </summary>
    public struct IndicatorsRequestsCounter
    {
        private int _noFood;
        private int _noStone;
        private int _noIron;
        private int _storageFull;
        private int _bonesStorageFull;
        private int _foodStorageFull;
        private int _paused;
        private int _noTreesInRange;
        private int _noBerriesInRange;
        private int _cemeteryFull;
        private int _homeless;
        private int _disease;
        private int _noBuilders;
        private int _noPath;
        private int _noWoodForConsume;
        private int _noSpiritForConsume;
        private int _noIronForConsume;
        private int _undeadDisabled;
        private int _droughtAndPestilence;
        private int _sarangaRitualPause;

        /// <summary>
        /// Holds the type from the most recent Increment. Decrement never changes it, so it can
        /// name a type whose bit has already been cleared.
        /// </summary>
        private IndicatorType _topPriority;
        private IndicatorType _currentMask;

        /// <summary>
        /// Adds incrementValue to the matching counter and reports whether the counter is now above
        /// zero. A type with no case here changes nothing and returns false. Counters are not
        /// clamped, so a Decrement at 0 leaves -1, and the next Increment only brings it back to 0
        /// and leaves the bit clear.
        /// </summary>
        private bool ProcessChange(IndicatorType type, int incrementValue)
        {
            switch (type)
            {
                case IndicatorType.NoFood:
                    _noFood += incrementValue;
                    return _noFood > 0;
                case IndicatorType.NoStone:
                    _noStone += incrementValue;
                    return _noStone > 0;
                case IndicatorType.NoIron:
                    _noIron += incrementValue;
                    return _noIron > 0;
                case IndicatorType.StorageFull:
                    _storageFull += incrementValue;
                    return _storageFull > 0;
                case IndicatorType.FoodStorageFull:
                    _foodStorageFull += incrementValue;
                    return _foodStorageFull > 0;
                case IndicatorType.Paused:
                    _paused += incrementValue;
                    return _paused > 0;
                case IndicatorType.NoTreesInRange:
                    _noTreesInRange += incrementValue;
                    return _noTreesInRange > 0;
                case IndicatorType.NoBerriesInRange:
                    _noBerriesInRange += incrementValue;
                    return _noBerriesInRange > 0;
                case IndicatorType.CemeteryFull:
                    _cemeteryFull += incrementValue;
                    return _cemeteryFull > 0;
                case IndicatorType.Homeless:
                    _homeless += incrementValue;
                    return _homeless > 0;
                case IndicatorType.Disease:
                    _disease += incrementValue;
                    return _disease > 0;
                case IndicatorType.NoBuilders:
                    _noBuilders += incrementValue;
                    return _noBuilders > 0;
                case IndicatorType.NoPath:
                    _noPath += incrementValue;
                    return _noPath > 0;
                case IndicatorType.NoWoodForConsume:
                    _noWoodForConsume += incrementValue;
                    return _noWoodForConsume > 0;
                case IndicatorType.NoSpiritForConsume:
                    _noSpiritForConsume += incrementValue;
                    return _noSpiritForConsume > 0;
                case IndicatorType.NoIronForConsume:
                    _noIronForConsume += incrementValue;
                    return _noIronForConsume > 0;
                case IndicatorType.BonesStorageFull:
                    _bonesStorageFull += incrementValue;
                    return _bonesStorageFull > 0;
                case IndicatorType.UndeadDisabled:
                    _undeadDisabled += incrementValue;
                    return _undeadDisabled > 0;
                case IndicatorType.DroughtAndPestilence:
                    _droughtAndPestilence += incrementValue;
                    return _droughtAndPestilence > 0;
                case IndicatorType.SarangaRitualPause:
                    _sarangaRitualPause += incrementValue;
                    return _sarangaRitualPause > 0;
                default:
                    return false;
            }
        }

        public void Increment(IndicatorType type)
        {
            // This is set before the counter check, so even a type that ProcessChange does not
            // handle becomes the top priority, although its bit is never set.
            _topPriority = type;
            if (!ProcessChange(type, 1))
                return;
            UtilityMethods.SetBit(ref _currentMask, type);
        }

        /// <summary>
        /// The bit is cleared only once the counter drops to zero or below, so other requests
        /// keep the warning shown. With two Increment(NoFood) calls and one Decrement, the counter
        /// is 1 and HasIndicator(NoFood) stays true.
        /// </summary>
        public void Decrement(IndicatorType type)
        {
            if (ProcessChange(type, -1))
                return;
            UtilityMethods.UnsetBit(ref _currentMask, type);
        }

        /// <summary>
        /// Counts distinct warning types with a positive counter, not the raw request totals, and
        /// reads the counters rather than the mask.
        /// </summary>
        public int TotalCount() =>
            (_noFood > 0 ? 1 : 0) +
            (_noStone > 0 ? 1 : 0) +
            (_noIron > 0 ? 1 : 0) +
            (_storageFull > 0 ? 1 : 0) +
            (_foodStorageFull > 0 ? 1 : 0) +
            (_paused > 0 ? 1 : 0) +
            (_noTreesInRange > 0 ? 1 : 0) +
            (_noBerriesInRange > 0 ? 1 : 0) +
            (_cemeteryFull > 0 ? 1 : 0) +
            (_homeless > 0 ? 1 : 0) +
            (_disease > 0 ? 1 : 0) +
            (_noBuilders > 0 ? 1 : 0) +
            (_noPath > 0 ? 1 : 0) +
            (_noWoodForConsume > 0 ? 1 : 0) +
            (_noSpiritForConsume > 0 ? 1 : 0) +
            (_bonesStorageFull > 0 ? 1 : 0) +
            (_noIronForConsume > 0 ? 1 : 0) +
            (_undeadDisabled > 0 ? 1 : 0) +
            (_droughtAndPestilence > 0 ? 1 : 0) +
            (_sarangaRitualPause > 0 ? 1 : 0);

        public bool HasAny(out IndicatorType type)
        {
            type = 0;
            if (_currentMask <= 0)
                return false;
            // Scans only bits 0 to 19 in ascending order, so the lowest set bit wins; if none of
            // those bits is set, the method returns false after the loop.
            for (var i = 0; i < 20; ++i)
            {
                if (!HasIndicator((IndicatorType)(1 << i)))
                    continue;
                type = (IndicatorType)(1 << i);
                return true;
            }
            return false;
        }

        public bool GetTopPriorityIndicator(out IndicatorType type)
        {
            type = 0;
            // Example: Increment(NoFood), Increment(Paused), then Decrement(Paused) leaves
            // _topPriority at Paused with its bit cleared. This check fails, and the scan below
            // returns the lowest remaining set bit. The _topPriority > 0 test skips the zero value
            // of a fresh counter.
            if (_topPriority > 0 && UtilityMethods.IsAllBitSet(_currentMask, _topPriority))
            {
                type = _topPriority;
                return true;
            }
            if (_currentMask <= 0)
                return false;
            // Uses the same ascending scan over bits 0 to 19 as HasAny.
            for (var i = 0; i < 20; ++i)
            {
                if (!UtilityMethods.IsAllBitSet(_currentMask, (IndicatorType)(1 << i)))
                    continue;
                type = (IndicatorType)(1 << i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads only the mask, so the result changes only when an Increment or Decrement moves a
        /// counter across zero.
        /// </summary>
        public bool HasIndicator(IndicatorType type) => UtilityMethods.IsAllBitSet(_currentMask, type);
    }
}
