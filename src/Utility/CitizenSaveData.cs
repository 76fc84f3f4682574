/*
 * CitizenSaveData holds one citizen's saved state. It records identity and transform, links to a
 * parent, a work place and an inside place as int reference ids, and health and disease. It also
 * stores hunger and homelessness timers, the current work target and carried resource, animation,
 * explosion and training state, and cold. Links are reference ids so they can be resolved after
 * all records load.
 */
using System;
using Components.RawComponents;
using Unity.Mathematics;

namespace Utility
{
    [Serializable]
    public struct CitizenSaveData
    {
        public int objectId;
        public int referenceId;

        public float3 position;
        public float4 rotation;

        /// <summary>
        /// The parent, work place and inside place are stored as reference ids, not entities, and
        /// resolved against other saved records.
        /// </summary>
        public int parentReferenceId;

        public int workerPlaceReference;
        public int insidePlaceReferenceId;
        public float health;

        public bool isInside;
        public bool toInside;
        public bool isMan;

        public int diseaseIndex;
        public float diseaseEndTime;
        public float hungryTime;
        public float homelessTime;
        public float loiteringData;
        public float distributionDelay;


        /// <summary>
        /// The work target is a reference id plus an int2 grid point at that target.
        /// </summary>
        public int workerTargetReference;
        public int2 workerTargetPoint;

        /// <summary>
        /// The caught resource type is kept as an int, not as ResourceType, together with its
        /// count.
        /// </summary>
        public int catchResourceType;
        public int catchResourceCount;
        public float workProcess;

        public bool animationLoop;
        public float animationState;
        public float animationTime;

        public Exploded explodedData;
        public bool explodedInFly;
        public float hospitalized;
        
        public bool inTraining;
        public bool isGhostCitizen;
        public int rootUnitReferecneId;
        public float3 cold;
    }
}
