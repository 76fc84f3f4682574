/*
 * Pairs an object id with a place index to name one tower place.
 */
using System;

namespace UI.HelpersStorage
{
    [Serializable]
    public struct TowerPlaceData
    {
        public int objectId;
        public int placeIndex;
    }
}
