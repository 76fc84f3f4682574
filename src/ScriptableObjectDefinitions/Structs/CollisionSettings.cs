/*
 * Groups the collision-response tuning values into one serializable struct. Each
 * FormerlySerializedAs lets values saved under the older PascalCase names load into these
 * camel-case fields.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace ScriptableObjectDefinitions.Structs
{
    [Serializable]
    public struct CollisionSettings
    {
        [FormerlySerializedAs("SpeedSlowdownDot"), Range(0f, 1f)] public float speedSlowdownDot;
        [Range(0f, 2f), FormerlySerializedAs("SpeedSlowdownFactor")] public float speedSlowdownFactor;
        [FormerlySerializedAs("GroupCollisionFactor"), Range(0f, 1f)] public float groupCollisionFactor;
        [FormerlySerializedAs("NonGroupCollisionFactor")] [Range(0f, 1f)] public float nonGroupCollisionFactor;
        [Range(0f, 1f), FormerlySerializedAs("CollisionForceDamping")] public float collisionForceDamping;
        [FormerlySerializedAs("ObstacleCollisionInfluence")] [Range(0f, 1f)] public float obstacleCollisionInfluence;
        /// <summary>
        /// The Inspector floor here is 0.1 rather than 0, so the slider can't set this factor to
        /// zero.
        /// </summary>
        [Range(0.1f, 1f), FormerlySerializedAs("GroupForcePriorityFactor")] public float groupForcePriorityFactor;
        /// <summary>
        /// This field has no Range attribute, so the Inspector accepts any float.
        /// </summary>
        public float collisionSwitchSpeed;
    }	
}
