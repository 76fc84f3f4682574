
/*
 * Prepares GameObjects before conversion and attaches managed objects to entities. The
 * pre-processing pass moves animated renderers, indicators, bar references, units and citizens
 * onto fixed render layers taken from LayersConstantsUtility. A unit's layer depends on whether it
 * has an EnemyProxy. MonoBehavioursConversionSystem attaches the DebugsDrawer directly, attaches a
 * persistent clone of the AudioManager, and removes NonUniformScale from root particle systems.
 */
using Audio;

using Components;
using Components.Skills;


using Tools.DebugsDrawer;

using Unity.Entities;
using Unity.Transforms;

using UnityEngine;
using UnityEngine.AddressableAssets;
using OverridesConfig = ScriptableObjectDefinitions.ConfigOverrides;

using Utility;


namespace Systems.Conversion
{
    [UpdateInGroup(typeof(GameObjectBeforeConversionGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.Editor | WorldSystemFilterFlags.HybridGameObjectConversion)]
    public class ConversionPreProcessingSystem : GameObjectConversionSystem
    {
        [Attributes.ExcludeFromDocs]
        protected override void OnUpdate()
        {
            Utility.LayersConstantsUtility layers = Utility.LayersConstantsUtility.Init();
            // Indicators, bar drawers, citizens and units are excluded because the passes below
            // give them their own layers.
            Entities
                .WithNone<IndicatorViewProxy, BarDrawerProxy>()
                .WithNone<CitizenProxy, UnitProxy>()
                .ForEach((AnimatorMeshRendererProxy animated) =>
                    {
                        if (animated.gameObject.layer!=(int)layers.DefaultAnimatedLayer)
                        {
                            animated.gameObject.layer = (int)layers.DefaultAnimatedLayer;
                        }
                    });
            Entities.ForEach((IndicatorViewProxy indicator) =>
            {
                if (indicator.gameObject.layer != (int)layers.IndicatorsLayer)
                {
                    indicator.gameObject.layer = (int)layers.IndicatorsLayer;
                }
            });
            Entities.ForEach((Components.BarDrawerProxy bar) =>
            {
                // Both bar references are optional; a null reference is skipped, and only the
                // referenced object's layer changes, not the drawer's own.
                if(bar.healthBarReference.reference != null && bar.healthBarReference.reference.gameObject.layer != (int)layers.BarsLayer)
                    bar.healthBarReference.reference.gameObject.layer = (int)layers.BarsLayer;
                if (bar.progressBarReference.reference != null && bar.progressBarReference.reference.gameObject.layer != (int)layers.BarsLayer)
                    bar.progressBarReference.reference.gameObject.layer = (int)layers.BarsLayer;
            });
            Entities.ForEach((UnitProxy unit) =>
            {
                // A unit with an EnemyProxy on the same GameObject goes to the enemy silhouette
                // layer; any other unit goes to the friendly one.
                LayerMask targetMask = unit.gameObject.GetComponent<Components.EnemyProxy>() != null ? layers.EnemySilhouetteLayer : layers.FriendlySilhouetteLayer;
                if (unit.gameObject.layer != (int)targetMask)
                {
                    unit.gameObject.layer = (int)targetMask;
                }
            });
            Entities.ForEach((Components.CitizenProxy citizen) =>
            {
                if (citizen.gameObject.layer != (int)layers.FriendlySilhouetteLayer)
                {
                    citizen.gameObject.layer = (int)layers.FriendlySilhouetteLayer;
                }
            });
        }
    }

    [WorldSystemFilter(WorldSystemFilterFlags.Editor | WorldSystemFilterFlags.HybridGameObjectConversion)]
    public class MonoBehavioursConversionSystem : GameObjectConversionSystem
    {
        [Attributes.ExcludeFromDocs]
        protected override void OnUpdate()
        {
            Entities.ForEach((global::Tools.DebugsDrawer.DebugsDrawer component) =>
            {
                // The DebugsDrawer instance itself, not a copy, becomes a managed component of its
                // entity.
                DstEntityManager.AddComponentObject(GetPrimaryEntity(component), component);
            });
            Entities.ForEach((AudioManager component) => { Convert(component, DstEntityManager, this, true); });
            
            Entities.ForEach((ParticleSystem ps) =>
            {
                Entity entity = GetPrimaryEntity(ps.gameObject);
                // Only particle systems without a parent lose NonUniformScale; child systems keep
                // it.
                if (DstEntityManager.HasComponent<NonUniformScale>(entity) && ps.gameObject.transform.parent == null)
                {
                    DstEntityManager.RemoveComponent<NonUniformScale>(entity);
                }
            });
        }

        /// <summary>
        /// Instantiate clones the component's whole GameObject, and the clone, not the source, is
        /// attached to the source's primary entity. With dontDestroy set, the clone survives scene
        /// loads.
        /// </summary>
        static void Convert<T>(T component, EntityManager DstEntityManager, GameObjectConversionSystem system,
            bool dontDestroy) where T : MonoBehaviour
        {
            var instance = Object.Instantiate(component);
            if (dontDestroy)
                Object.DontDestroyOnLoad(instance.gameObject);
            DstEntityManager.AddComponentObject(system.GetPrimaryEntity(component), instance);
        }
    }
}
