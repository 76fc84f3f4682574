/*
 * Describes the start and end cut scenes as addressable timeline references, each with skip and
 * stay-on-end flags. LoadAsyncSafe and ReleaseSafe act only on scenes whose reference has a valid
 * key, so an unset scene is neither loaded nor released.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Timeline;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "CutScenesDefinition", menuName = "DNO/Settings/Create Cut Scenes Definition", order = 0)]
    public class CutScenesDefinition : ScriptableObject
    {
        public CutSceneData startScene;
        public CutSceneData endScene;

        /// <summary>
        /// Appends one load handle for each existing scene to the caller's list, so the list gains
        /// zero, one or two handles. When neither scene is set, nothing is added.
        /// </summary>
        public void LoadAsyncSafe(List<AsyncOperationHandle> handles)
        {
            if (startScene.Exist)
            {
                handles.Add(startScene.timelineAssetReference.LoadAssetAsync<TimelineAsset>());
            }
            if (endScene.Exist)
            {
                handles.Add(endScene.timelineAssetReference.LoadAssetAsync<TimelineAsset>());
            }
        }

        public void ReleaseSafe()
        {
            if (startScene.Exist)
            {
                startScene.timelineAssetReference.ReleaseAsset();
            }
            if (endScene.Exist)
            {
                endScene.timelineAssetReference.ReleaseAsset();
            }
        }
    }

    [Serializable]
    public struct CutSceneData
    {
        public AssetReference timelineAssetReference;
        public bool skipBlocked;
        public bool stayOnEnd;

        /// <summary>
        /// True when the AssetReference holds a valid runtime key, which means an asset has been
        /// assigned to it.
        /// </summary>
        public bool Exist => timelineAssetReference.RuntimeKeyIsValid();
    }
}
