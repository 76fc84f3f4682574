/*
 * Request component that names a new view prefab source by int and says whether the default layer
 * is set during the switch; the constructor leaves that flag false unless it is passed.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Utility;
using Object = UnityEngine.Object;

namespace Components
{
    [Serializable]
    public struct ViewSwitchRequest : IComponentData
    {
        public int newViewPrefabSource;

        public bool withSetToDefaultLayer;

        public ViewSwitchRequest(int newViewPrefabSource, bool withSetToDefaultLayer = false)
        {
            this.newViewPrefabSource = newViewPrefabSource;
            this.withSetToDefaultLayer = withSetToDefaultLayer;
        }
    }
}
