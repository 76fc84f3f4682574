/*
 * Data for unit places on towers. TowerPlaceBase lives in a blob and holds the pattern type,
 * minimum ranges per unit size, modifications, prefill settings, and place points for small,
 * middle and big units. TowerPlace references that blob and returns its modifications through
 * IResearchAffectProvider. PlaceElementsMetadata records a unit size and count, and
 * PlaceMergeReference points to another entity with a local index. PlaceElement buffer entries
 * pair a position with the unit standing on it.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;
using Utility.InterfacesStorage;
using Components.Structs;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [Serializable]
    public struct TowerPlaceBase
    {
        public EnumsStorage.PlacesPatternType towerType;
        
        public float smallUnitMinRange;
        public float middleUnitMinRange;
        public float bigUnitMinRange;
        
        public TowerUnitModify modifications;
        public bool prefill;
        public int prefabToFill;
        public int countToFill;

        /// <summary>
        /// BlobArray fields only work while this struct sits inside a blob asset and is accessed by
        /// reference.
        /// </summary>
        public BlobArray<TowerPoint> SmallUnitPlaces;
        public BlobArray<TowerPoint> MiddleUnitPlaces;
        public BlobArray<TowerPoint> BigUnitPlaces;

        /// <summary>
        /// Reports whether the blob has at least one point for that unit size; an unlisted size
        /// returns false.
        /// </summary>
        public bool HasPlaces(EnumsStorage.UnitTowerSize unitTowerSize)
        {
            switch (unitTowerSize)
            {
                case EnumsStorage.UnitTowerSize.Small:
                    return SmallUnitPlaces.Length > 0;
                case EnumsStorage.UnitTowerSize.Middle:
                    return MiddleUnitPlaces.Length > 0;
                case EnumsStorage.UnitTowerSize.Big:
                    return BigUnitPlaces.Length > 0;
            }
            
            return false;
        }
    }
    
    public struct TowerPlace : IComponentData, IResearchAffectProvider<TowerUnitModify>
    {
        public BlobAssetReference<TowerPlaceBase> Blob;
        
        public TowerUnitModify GetData() => Blob.Value.modifications;
    }

    public struct PlaceElementsMetadata : IComponentData
    {
        public EnumsStorage.UnitTowerSize UnitTowerSize;
        public int UnitOnTowerCount;

        /// <summary>
        /// Counts of zero and below both count as empty.
        /// </summary>
        public bool IsEmpty => UnitOnTowerCount <= 0;
    }
    
    [Serializable]
    public struct PlaceMergeReference : IComponentData
    {
        public Entity Value;
        public int LocalIndex;

        public PlaceMergeReference(Entity value, int localIndex)
        {
            Value = value;
            LocalIndex = localIndex;
        }
    }
    
    /// <summary>
    /// A capacity of 0 keeps every element outside the chunk, in separately allocated memory.
    /// </summary>
    [InternalBufferCapacity(0)]
    public struct PlaceElement : IBufferElementData
    {
        public float3 Place;
        public Entity Unit;
        
        /// <summary>
        /// A new place starts with Entity.Null as its unit, meaning nothing stands on it.
        /// </summary>
        public PlaceElement(float3 place) : this(place, Entity.Null)
        {
        }

        public PlaceElement(float3 place, Entity unit)
        {
            Place = place;
            Unit = unit;
        }
    }
}
