/*
 * Work target given as an entity or a point; Null marks an empty link with Entity.Null and a NaN
 * point.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Components.RawComponents
{
    public struct WorkTargetLink : IComponentData
    {
        public Entity Value;
        public float2 Point;

        /// <summary>
        /// Uses IsNaN because NaN never equals itself; both parts must be unset for IsNull to be
        /// true.
        /// </summary>
        public bool IsNull => Value == Entity.Null && float.IsNaN(Point.x);

        public static WorkTargetLink Null => new WorkTargetLink{Point = new float2(float.NaN), Value = Entity.Null};
    }
}
