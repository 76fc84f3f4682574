/*
 * Walks the grid cells crossed by a straight segment, one axis step at a time. The constructor
 * works out, for each axis, the ray distance to the next grid line (tMax) and the distance between
 * lines (tDelta). Each MoveNext then steps whichever axis is nearer in absolute terms. The walk
 * lasts as many steps as the Manhattan distance between the start and end cells, and Current
 * always equals the start point plus whole-unit steps.
 */
using Unity.Mathematics;


namespace Utility
{
    public struct GridTraversalIterator
    {
        float _x, _y;

        float _stepX, _stepY;

        float _tMaxX, _tMaxY;
        float _tDeltaX, _tDeltaY;

        float _t;

        float _manhattanDistance;

        public GridTraversalIterator(float2 start, float2 end,  float2 startFloored, float2 endFloored)
        {
            // Starting at -1 makes the first MoveNext return the start point without stepping.
            _t = -1;
            
            //Check intersection with integer position(blocking on corner)...
            //Actually that should not happen... But still... This is tile formula to avoid pivoting on corners...
            start.x = start.x % 1 == 0 ? start.x + .01f : start.x;
            start.y = start.y % 1 == 0 ? start.y + .01f : start.y;

            _x = start.x;
            _y = start.y;

            float deltaX = end.x - start.x;
            float deltaY = end.y - start.y;

            // sign is 0 on an axis with no movement, so stepping that axis would not move the
            // point.
            _stepX = math.sign(deltaX);
            _stepY = math.sign(deltaY);

            // Gives the distance to the next line along x. Moving right from x = 2.3 gives ceil 3
            // - 2.3 = 0.7; moving left from 2.3 with floor 2 gives 0.3.
            float offsetToNextGridX = end.x > start.x
                ? math.ceil(start.x) > start.x
                    ? math.ceil(start.x) - start.x
                    : 0.1f
                : start.x - startFloored.x;

            float offsetToNextGridY = end.y > start.y
                ? math.ceil(start.y) > start.y
                    ? math.ceil(start.y) - start.y
                    : 0.1f
                : start.y - startFloored.y;

            // deltaY is negated, so sin has the opposite sign to deltaY. Only absolute values are
            // compared later, so these signs never choose the axis.
            float angle = math.atan2(-deltaY, deltaX);
            float sin = math.sin(angle);
            float cos = math.cos(angle);

            // For delta (3, 4), cos is 0.6 and sin is -0.8, so tDeltaX is about 1.67 and tDeltaY
            // is -1.25. When a delta is 0, its sin or cos is 0 or tiny, which makes that axis's
            // tMax huge and so the other axis is always stepped.
            _tMaxX = offsetToNextGridX / cos;
            _tMaxY = offsetToNextGridY / sin;

            _tDeltaX = 1 / cos;
            _tDeltaY = 1 / sin;


            // From cell (0,0) to cell (2,1) this is 3, so MoveNext returns true four times: the
            // start plus three steps.
            _manhattanDistance = math.abs(endFloored.x - startFloored.x) + math.abs(endFloored.y - startFloored.y);
        }

        public float2 Current() => new float2(_x, _y);
        public int2 CurrentFloored() => (int2)math.floor(Current());


        public bool MoveNext()
        {
            if (_t >= 0)
            {
                // On a tie the y axis is stepped.
                if (math.abs(_tMaxX) < math.abs(_tMaxY))
                {
                    _tMaxX += _tDeltaX;
                    _x += _stepX;
                }
                else
                {
                    _tMaxY += _tDeltaY;
                    _y += _stepY;
                }
            }

            _t++;

            return _t <= _manhattanDistance;
        }
    }
}
