/*
 * Scene load request by build index, with Unity's LoadSceneMode choosing single or additive
 * loading.
 */
using System;
using Unity.Entities;
using UnityEngine.SceneManagement;

namespace Components.RawComponents
{
    [Serializable]
    public struct LoadSceneData : IComponentData
    {
        public int sceneIndex;
        public LoadSceneMode sceneLoadMode;
    }
}
