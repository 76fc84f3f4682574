/*
 * Managed class component holding the Unity AsyncOperation of a scene load that is in progress.
 */
using System;
using Unity.Entities;
using UnityEngine;

namespace Components.RawComponents
{
    [Serializable]
    public class LoadSceneInProgress : IComponentData
    {
        public AsyncOperation sceneLoadingOperation;
    }
}
