/*
 * Read-only component lookups that resolve TData for an entity, with a research affect able to
 * stand in for the base component's data. Get builds the three lookups from a SystemBase as
 * read-only. GetData follows ResearchAffectedData.affect to another entity and uses its TAffect
 * data when present, falling back to the entity's own TBase. GetOriginData and GetDataHolder
 * always read the base component.
 */
using System;
using System.Runtime.CompilerServices;
using Components.RawComponents.ResearchComponents;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Utility.InterfacesStorage;

namespace Utility
{
    public struct ResearchAffectUtility<TAffect, TBase, TData>
        where TAffect : struct, IComponentData, IResearchAffectProvider<TData>
        where TBase : struct, IComponentData, IResearchAffectProvider<TData>
        where TData : struct
    {
        [ReadOnly]
        private ComponentDataFromEntity<ResearchAffectedData> _affectedData;

        [ReadOnly]
        private ComponentDataFromEntity<TAffect> _affect;

        [ReadOnly]
        private ComponentDataFromEntity<TBase> _base;

        public static ResearchAffectUtility<TAffect, TBase, TData> Get(SystemBase system)
        {
            return new ResearchAffectUtility<TAffect, TBase, TData>
            {
                _affectedData = system.GetComponentDataFromEntity<ResearchAffectedData>(true),
                _affect = system.GetComponentDataFromEntity<TAffect>(true),
                _base = system.GetComponentDataFromEntity<TBase>(true)
            };
        }

        public bool HasBaseComponent(Entity e)
        {
            return _base.HasComponent(e);
        }

        /// <summary>
        /// The missing-component log does not stop execution; the indexer is still reached.
        /// </summary>
        public TBase GetDataHolder(Entity e)
        {
            if (_base.HasComponent(e) == false)
            {
                UnityEngine.Debug.LogError($"Entity '{e.Index}' missing base affect component.");
            }

            return _base[e];
        }

        /// <summary>
        /// Falls back to the base data when the entity has no ResearchAffectedData or when the
        /// referenced affect entity lacks TAffect; only when both exist is the affect entity's data
        /// returned.
        /// </summary>
        public TData GetData(Entity e)
        {
            if (_base.HasComponent(e) == false)
            {
                UnityEngine.Debug.LogError($"Entity '{e.Index}' missing base affect component.");
            }

            if (_affectedData.HasComponent(e) == false)
            {
                return _base[e].GetData();
            }

            var researchAffectedData = _affectedData[e];
            if (_affect.HasComponent(researchAffectedData.affect) == false)
            {
                return _base[e].GetData();
            }

            return _affect[researchAffectedData.affect].GetData();
        }

        /// <summary>
        /// Ignores any research affect and reads the base component directly.
        /// </summary>
        public TData GetOriginData(Entity e)
        {
            if (_base.HasComponent(e) == false)
            {
                UnityEngine.Debug.LogError($"Entity '{e.Index}' missing base affect component.");
            }

            return _base[e].GetData();
        }
    }
}
