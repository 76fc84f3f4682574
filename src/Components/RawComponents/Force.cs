/*
 * Order components for units: attacking while moving toward a point, attacking a point, defending
 * an anchor, and forcing an attack on one entity. Points are float2 values on the horizontal
 * plane, as InDefend shows by taking x and z from a Translation.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;

namespace Components.RawComponents
{
    [Serializable]
    public struct InAttackInMove : IComponentData
    {
        public float2 targetPoint;

        public InAttackInMove(float2 targetPoint)
        {
            this.targetPoint = targetPoint;
        }
    }

    [Serializable]
    public struct InAttackPoint : IComponentData
    {
        public float2 targetPoint;

        public InAttackPoint(float2 targetPoint)
        {
            this.targetPoint = targetPoint;
        }
    }

    [Serializable]
    public struct InDefend : IComponentData
    {
        public float2 defendAnchor;
        public float2 rotateAnchor;

        /// <summary>
        /// A defend anchor with x at or below -999 is the no-anchor sentinel. Null builds one with
        /// both coordinates at -999 and a zero rotate anchor.
        /// </summary>
        public bool IsNull => defendAnchor.x <= -999f;

        public static InDefend Null
        {
            get
            {
                var defend = new InDefend();
                defend.defendAnchor = new float2(-999);
                defend.rotateAnchor = float2.zero;
                return defend;
            }
        }

        public InDefend(float2 defendAnchor, float2 rotateAnchor = default)
        {
            this.defendAnchor = defendAnchor;
            this.rotateAnchor = rotateAnchor;
        }

        /// <summary>
        /// Drops the height: a translation of (3, 1, 7) gives the anchor (3, 7).
        /// </summary>
        public InDefend(Translation translation, float2 rotateAnchor = default)
        {
            this.defendAnchor = translation.Value.xz;
            this.rotateAnchor = rotateAnchor;
        }
    }

    [Serializable]
    public struct InForceAttack : IComponentData
    {
        public Entity target;

        public InForceAttack(Entity target)
        {
            this.target = target;
        }
    }
}
