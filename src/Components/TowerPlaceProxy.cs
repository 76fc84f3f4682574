/*
 * Bakes a tower's placement settings into an immutable blob during GameObject-to-entity
 * conversion. Convert copies the scalar settings into the blob root. It then copies each of the
 * three TowerPoint lists into its own blob array. Finally it attaches a TowerPlace component that
 * references the blob with persistent allocation.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Object = UnityEngine.Object;
using EnumsStorage = Utility.EnumsStorage;


namespace Components
{

    [DisallowMultipleComponent]
    public class TowerPlaceProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.PlacesPatternType placesPatternType;

        public float smallUnitMinRange;
        public float middleUnitMinRange;
        public float bigUnitMinRange;

        public Structs.TowerUnitModify modifications;
        
        /// <summary>
        /// prefill, prefabToFill and countToFill are copied unchanged into the blob root.
        /// </summary>
        public bool prefill;

        [Attributes.UniqueIdentifierReference]
        public int prefabToFill;
        public int countToFill;
        
        /// <summary>
        /// Each list becomes a blob array of the same length, so an empty list gives an empty
        /// array, and a null list throws during conversion.
        /// </summary>
        public List<TowerPoint> smallUnitPoints;
        public List<TowerPoint> middleUnitPoints;
        public List<TowerPoint> bigUnitPoints;

        public List<float3> smallUnitPlaces;
        public List<float3> middleUnitPlaces;
        public List<float3> bigUnitPlaces;


        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            // The builder uses Allocator.Temp and is disposed when the using block ends; only the
            // blob created from it with Allocator.Persistent outlives the block.
            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                // ConstructRoot returns a ref into builder memory, so every field must be written
                // through this ref and not through a copy.
                ref var rootToPopulate = ref builder.ConstructRoot<TowerPlaceBase>();

                rootToPopulate.towerType = placesPatternType;
                rootToPopulate.smallUnitMinRange = smallUnitMinRange;
                rootToPopulate.middleUnitMinRange = middleUnitMinRange;
                rootToPopulate.bigUnitMinRange = bigUnitMinRange;

                rootToPopulate.modifications = modifications;

                rootToPopulate.prefill = prefill;
                rootToPopulate.prefabToFill = prefabToFill;
                rootToPopulate.countToFill  = countToFill;

                // Allocate sizes the array from the list count and binds it to SmallUnitPlaces in
                // the root; elements are then filled through the returned builder array.
                var smallUnitPointsArray = builder.Allocate(ref rootToPopulate.SmallUnitPlaces, smallUnitPoints.Count);
                for (int i = 0; i < smallUnitPoints.Count; i++)
                {
                    smallUnitPointsArray[i] = smallUnitPoints[i];
                }

                var middleUnitPointsArray = builder.Allocate(ref rootToPopulate.MiddleUnitPlaces, middleUnitPoints.Count);
                for (int i = 0; i < middleUnitPoints.Count; i++)
                {
                    middleUnitPointsArray[i] = middleUnitPoints[i];
                }

                var bigUnitPointsArray = builder.Allocate(ref rootToPopulate.BigUnitPlaces, bigUnitPoints.Count);
                for (int i = 0; i < bigUnitPoints.Count; i++)
                {
                    bigUnitPointsArray[i] = bigUnitPoints[i];
                }
                

                // The blob reference must be created before the builder is disposed at the end of
                // the using block.
                dstManager.AddComponentData(entity,
                                            new TowerPlace
                                            {
                                                Blob = builder.CreateBlobAssetReference<TowerPlaceBase>(Allocator.Persistent)
                                            });
            }
        }
    }
}
