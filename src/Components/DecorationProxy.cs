/*
 * Converts a decoration into an entity with its base data in a blob, an Orientation unless an
 * OrientationEnemyProxy is present, and a cleanable tag when that option is enabled. OnValidate
 * keeps the inspector data consistent before conversion: sizes are at least 1, and navigation
 * obstacles force blockConstruction on and cleanable off.
 */
using Attributes;
using Components.RawComponents;
using Unity.Entities;
using Unity.Rendering;
using UnityEngine;
using Utility;


namespace Components
{
    [DisallowMultipleComponent]
    public class DecorationProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// The defaults give a 1 by 1 footprint that neither blocks construction nor is cleanable.
        /// </summary>
        public DecorationBaseData data = new DecorationBaseData{ length = 1, width = 1, blockConstruction = false, cleanable = false};
        
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new Decoration
            {
                Value = BlobConstructor.ConstructSharedImmutableData(data)
            });

            if (GetComponent<OrientationEnemyProxy>() == null)
            {
                dstManager.AddComponent<Orientation>(entity);
            }

            if (data.cleanable)
            {
                dstManager.AddComponent<CleanableDecoration>(entity);
            }
        }

        private void OnValidate()
        {
            if (data.width < 1) data.width = 1;
            if (data.length < 1) data.length = 1;

            // Inactive children are searched too. For example, a disabled obstacle child still
            // forces blockConstruction true and cleanable false, and each correction logs its own
            // error.
            if (transform.GetComponentsInChildren<NavigationObstacleProxy>(true).Length != 0)
            {
                if (!data.blockConstruction)
                {
                    Debug.LogError($"Your decoration {name} have navigation obstacles inside! You can't disable 'blockConstruction' if you have obstacles!", gameObject);
                    data.blockConstruction = true;
                }

                if (data.cleanable)
                {
                    Debug.LogError($"Your decoration {name} have navigation obstacles inside! You can't enable 'cleanable' if you have obstacles!", gameObject);
                    data.cleanable = false;
                }
            }
        }
    }
}
