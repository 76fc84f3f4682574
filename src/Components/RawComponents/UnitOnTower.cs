using Unity.Entities;

namespace Components.RawComponents
{
    /// <summary>
    /// Links a unit to a slot on a tower: the holder entity plus the slot index within it.
    /// </summary>
    public struct UnitOnTower : IComponentData
    {
        public Entity PlacesHolder;
        public int PositionIndex;
        ///<summary>
        ///Create unitOnTower component by parameters, which unit needed.
        ///</summary>
        ///<param name="e"> The place to where unit want to be.</param>
        ///<param name="idx">The place's index to go.</param>
        public static UnitOnTower Create(Entity e, int idx)
        {
            return new UnitOnTower(){PlacesHolder = e, PositionIndex = idx};
        }
    }
}
