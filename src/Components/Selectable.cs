/*
 * Selection data: the selection entity, a weak selectable entity and a blob reference to
 * selectable base data.
 */
using System;
using Components.Structs;
using Unity.Entities;
using UnityEngine.Serialization;

namespace Components
{
    [Serializable]
    public struct Selectable : IComponentData
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under the old capitalized names load into the
        /// renamed fields.
        /// </summary>
        [FormerlySerializedAs("SelectionEntity")] public Entity selectionEntity;
        public Entity weakSelectable;
        
        [FormerlySerializedAs("SelectableBase")]
        public BlobAssetReference<SelectableBase> selectableBase;
    }
}
