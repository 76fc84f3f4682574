/*
 * On Awake, gives this object's mesh renderer the current difficulty's water material and scales
 * it to the full field size; it does nothing without a default world or settings singleton.
 */
using Unity.Entities;
using UnityEngine;

namespace Components
{
    public class WaterRefresh : MonoBehaviour
    {
        void Awake()
        {
            if (World.DefaultGameObjectInjectionWorld == null)
            {
                return;
            }

            var currSetQuery =
                Utility.ManualQueryCache.GetOrCacheQuery(World.DefaultGameObjectInjectionWorld.EntityManager,
                    typeof(SingletonComponents.CurrentSettingsSingleton));
            var currSetData = currSetQuery;
            // GetSingleton needs exactly one matching entity, so an empty query returns early.
            if (currSetData.IsEmpty)
            {
                return;
            }
        
            var meshRenderer = GetComponent<MeshRenderer>();
            var currSett = currSetData.GetSingleton<SingletonComponents.CurrentSettingsSingleton>();
            Material waterMaterial = currSett.missionDifficultyConfiguration.mapGenerator.data.common.waterMaterial;
            // A null material keeps the renderer's current one, but the scale below still applies.
            if (waterMaterial != null)
            {
                meshRenderer.material = waterMaterial;                             
            }
            // Z stays 1, so only X and Y follow the field size.
            transform.localScale = new Vector3(currSett.missionDifficultyConfiguration.FullGlobalFieldSize, currSett.missionDifficultyConfiguration.FullGlobalFieldSize, 1);
        }
    }
}
