/*
 * Links a unit to a building entity with a Removed flag; SetRemoved changes and returns a copy and
 * leaves the passed value untouched, so the result must be stored.
 */
using Unity.Entities;

namespace Components.RawComponents
{
    public struct UnitToTower : IComponentData
    {
        public Entity Building;
        public bool Removed;

        public static UnitToTower SetRemoved(UnitToTower unitToTower)
        {
            unitToTower.Removed = true;
            return unitToTower;
        }

        public UnitToTower(Entity e)
        {
            Building = e;
            Removed = false;
        }
    }
}
