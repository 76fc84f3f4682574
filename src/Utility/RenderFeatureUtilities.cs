/*
 * Looks up renderer features on the first renderer of the active URP pipeline asset, and keeps a
 * set of feature types flagged dirty. Both statics are reset at subsystem registration, and before
 * that the dirty calls do nothing because the set is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Utility
{
    public static class RenderFeatureUtilities
    {
        /// <summary>
        /// Runs before the first scene loads and clears the cached renderer data and the dirty set.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void HandleDomainReload()
        {
            _scriptableRendererData = null;
            _dirtyList = new HashSet<Type>();
        }

        private static void RefreshPipelineAsset()
        {
            // The explicit cast throws if the active asset is not a URP asset. A null asset leaves
            // the renderer data null and logs an error.
            var pipelineAsset = (UniversalRenderPipelineAsset) GraphicsSettings.currentRenderPipeline;
            _scriptableRendererData = pipelineAsset == null ? null : pipelineAsset.m_RendererDataList[0];
            if (_scriptableRendererData == null)
                Debug.LogError("Can't get list of render features!");
        }

        /// <summary>
        /// Reading the flag consumes it: the type is removed, so a second call returns false until
        /// SetDirty is called again.
        /// </summary>
        public static bool IsDirty<T>() where T : ScriptableRendererFeature
        {
            if (_dirtyList == null) return false;
            var containsThatType = _dirtyList.Contains(typeof(T));
            _dirtyList.Remove(typeof(T));
            return containsThatType;
        }

        public static void SetDirty<T>() where T : ScriptableRendererFeature
        {
            if (_dirtyList == null) return;
            _dirtyList.Add(typeof(T));
        }


        /// <summary>
        /// Re-reads the pipeline asset on every call and returns the first feature that is a T,
        /// including subclasses. Logs an error and returns false when none matches.
        /// </summary>
        public static bool TryGetRenderFeature<T>(out T feature) where T : ScriptableRendererFeature
        {
            feature = default(T);
            RefreshPipelineAsset();
            if (_scriptableRendererData == null)
            {
                return false;
            }
            var rendererFeatures = _scriptableRendererData.rendererFeatures;
            for (var index = 0; index < rendererFeatures.Count; ++index)
            {
                if (rendererFeatures[index] is T)
                {
                    feature = (T) rendererFeatures[index];
                    return true;
                }
            }
            Debug.LogError($"Can't get render feature { typeof (T).FullName }!");
            return false;
        }
        
        private static HashSet<Type> _dirtyList;
        private static ScriptableRendererData _scriptableRendererData;
    }
}
