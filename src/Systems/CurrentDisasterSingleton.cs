/*
 * These three ECS components describe a disaster's lifecycle: the current-disaster one holds the
 * active disaster's type, index and start time, and the start and end ones carry only type and
 * index. In the code shown, DeadlyColdSystem gates its work on the presence of the current and end
 * singletons.
 */
using Unity.Entities;

namespace Systems
{
    [System.Serializable]
    public struct CurrentDisasterSingleton : IComponentData
    {
        public ScriptableObjectDefinitions.DisasterType type;
        public int disasterIndex;
        public float disasterStartTime;

        public CurrentDisasterSingleton(ScriptableObjectDefinitions.DisasterType type, int disasterIndex,
            float disasterStartTime)
        {
            this.type = type;
            this.disasterIndex = disasterIndex;
            this.disasterStartTime = disasterStartTime;
        }
    }

    public struct EndDisasterSingleton : IComponentData
    {
        public ScriptableObjectDefinitions.DisasterType type;
        public int disasterIndex;

        /// <summary>
        /// The end singleton's type is read by DeadlyColdEndJob, which returns at once unless it
        /// equals DeadlyCold.
        /// </summary>
        public EndDisasterSingleton(ScriptableObjectDefinitions.DisasterType type, int disasterIndex)
        {
            this.type = type;
            this.disasterIndex = disasterIndex;
        }
    }

    public struct StartDisasterSingleton : IComponentData
    {
        public ScriptableObjectDefinitions.DisasterType type;
        public int disasterIndex;

        public StartDisasterSingleton(ScriptableObjectDefinitions.DisasterType type, int disasterIndex)
        {
            this.type = type;
            this.disasterIndex = disasterIndex;
        }
    }
}
