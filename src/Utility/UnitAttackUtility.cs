/*
 * Range checks for one unit at a fixed position against targets. The constructor squares the
 * unit's min range, and squares a max range that adds the unit's and the target's radii, so later
 * checks compare squared distances without square roots. Unless ignoreMinRange is set, a target
 * inside the min range fails every check. IsAttackAvailable can also propose a move position in
 * the unit's area, and the tower overload uses the tower's per-size min range and a scaled max
 * range.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Utility.EnumsStorage;
using Utility.NativeContainers;

namespace Utility
{
    public readonly struct UnitAttackUtility
    {
        private readonly float _radius;
        private readonly float _minAttackRangeSq;
        private readonly float2 _position;
        private readonly Components.Structs.UnitBaseData _unitBase;
        private readonly bool _ignoreMinRange;
        public readonly float MaxAttackRangeSq;

        public UnitAttackUtility(float radius, float targetRadius, float2 position,
            Components.Structs.UnitBaseData unitBaseData, bool ignoreMinRange = false)
        {
            _radius = radius;
            _position = position;
            _unitBase = unitBaseData;
            _ignoreMinRange = ignoreMinRange;
            // E.g. minAttackRange 2 gives 4.
            _minAttackRangeSq = math.pow(_unitBase.minAttackRange, 2);
            // E.g. maxAttackRange 5, radius 0.5 and targetRadius 1 give 6.5² = 42.25.
            MaxAttackRangeSq = math.pow(_unitBase.maxAttackRange + radius + targetRadius, 2);
        }

        /// <summary>
        /// trackMove is true whenever the min-range check passes, even when the target is beyond
        /// max range.
        /// </summary>
        public bool IsInAttackRange(float2 targetPos, out bool trackMove)
        {
            trackMove = false;

            var distSq = math.distancesq(_position, targetPos);

            if (_ignoreMinRange == false && distSq < _minAttackRangeSq)
            {
                return false;
            }

            trackMove = true;

            return distSq <= MaxAttackRangeSq;
        }

        public bool IsAttackAvailable(float2 targetPos, GlobalMap globalMap, out float2 movePos, out bool withMove)
        {
            withMove = false;
            movePos = targetPos;
            var distSq = math.distancesq(_position, targetPos);

            if (_ignoreMinRange == false && distSq < _minAttackRangeSq)
            {
                return false;
            }

            // Strict less-than, so a target exactly at max range falls through to the move search.
            if (distSq < MaxAttackRangeSq)
            {
                return true;
            }

            // The free position is searched in the unit's own area; the final test measures from
            // the target to that move position.
            int area = globalMap.GetAreaIdByPosition(_position);
            if (globalMap.GetFirstFreePosition(targetPos, out movePos, area) == false)
            {
                return false;
            }
            
            withMove = true;

            return math.distancesq(targetPos, movePos) <= MaxAttackRangeSq;
        }

        /// <summary>
        /// Min distance is the larger of the tower size's min range and the unit's min range; max
        /// distance scales maxAttackRange by 1 + maxRangeModify and adds only the unit's radius,
        /// e.g. 5 × 1.2 + 0.5 = 6.5, squared 42.25.
        /// </summary>
        public bool IsInAttackRange(float2 targetPos, Components.TowerPlace towerPlace,
            Components.PlaceElementsMetadata metadata, float maxRangeModify)
        {
            float towersRadius = 0;
            switch (metadata.UnitTowerSize)
            {
                case UnitTowerSize.Small:
                    towersRadius = towerPlace.Blob.Value.smallUnitMinRange;
                    break;
                case UnitTowerSize.Middle:
                    towersRadius = towerPlace.Blob.Value.middleUnitMinRange;
                    break;
                case UnitTowerSize.Big:
                    towersRadius = towerPlace.Blob.Value.bigUnitMinRange;
                    break;
                // An unknown size leaves towersRadius at 0, so the unit's own min range alone
                // applies.
                default:
                    UnityEngine.Debug.LogError("Missing unit on tower size type.");
                    break;
            }

            float minDistSq = math.pow(math.max(towersRadius, _unitBase.minAttackRange), 2);
            var currentDistSq = math.distancesq(_position, targetPos);
            if (currentDistSq < minDistSq)
            {
                return false;
            }

            float maxDistSq = math.pow(_unitBase.maxAttackRange * (1 + maxRangeModify) + _radius, 2);
            return currentDistSq <= maxDistSq;
        }
    }
}
