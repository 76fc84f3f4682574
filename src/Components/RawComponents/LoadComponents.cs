/*
 * Three managed class components: one carries a loaded SaveContainer, one holds the mission,
 * difficulty, seed and optional override settings in RestartData, and one keeps an in-flight
 * AsyncOperation.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utility;
using Object = System.Object;

namespace Components.RawComponents
{
    
    [System.Serializable]
    public  class LoadData : IComponentData
    {
        public SaveContainer LoadedData;
    }
    
    [System.Serializable]
    public  class RestartData : IComponentData
    {
        public int missionId;
        public int difficultyIndex;
        public int seedOverride;
        public ScriptableObjectDefinitions.ConfigOverrides.SandboxOverride? sandboxOverride;
        public ScriptableObjectDefinitions.ConfigOverrides.EndlessOverride? endlessOverride;
    }
    
    [System.Serializable]
    public class UnloadSceneInProgress : IComponentData
    {
        public AsyncOperation sceneLoadingOperation;
    }
}
