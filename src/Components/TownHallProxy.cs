/*
 * Tags the converted entity with TownHall, and also with TownHallAlternative when isAlternative is
 * set, so an alternative town hall carries both tags.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using Utility;
using Object = UnityEngine.Object;

namespace Components
{
    public class TownHallProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public bool isAlternative;

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponent<TownHall>(entity);
            if(isAlternative)
                dstManager.AddComponent<TownHallAlternative>(entity);
        }
    }

}
