/*
 * Scene unload request naming the scene by integer index.
 */
using System;
using Unity.Entities;

namespace Components.RawComponents
{
    [Serializable]
    public struct UnloadSceneData : IComponentData
    {
        public int sceneIndex;
    }
}
