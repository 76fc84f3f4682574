/*
 * Gives systems and jobs typed access to the link between a tower entity and a separate place
 * entity that holds the PlaceElement buffer and the PlaceElementsMetadata component. The tower
 * carries a TowerPlaceReference to the place entity, and the place entity carries a
 * PlaceTowerReference back. Every buffer or metadata access first reads the tower's reference and
 * then indexes the place entity. Nested views pair read-only or read-write access to the buffer
 * and to the metadata; each view is built by its Initialize from a SystemBase on top of a root
 * that reads both references read-only. InitializePlaceReference creates the place entity and both
 * links, either through a command buffer or directly through an EntityManager.
 */
using System.Diagnostics;
using Unity.Collections;
using Unity.Entities;
using Utility.EnumsStorage;
using Components;
using Systems;

namespace Utility {
    /// <summary>
    /// The root holds only the two reference lookups, is built only through GetRoot, and is
    /// embedded in every view so all views resolve towers the same way.
    /// </summary>
    public struct TowerPlacesUtility {
        //ro stands for read only
        public struct PlacesRO {
            TowerPlacesUtility _root;
            [ReadOnly] BufferFromEntity<PlaceElement> _placeElementRO;

            public bool HasPlaces(Entity towerEntity) => _root.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _root.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _root.GetTowerReference(placeEntity);

            /// <summary>
            /// Indexes TowerPlaceReference without testing for it, so callers should check
            /// HasPlaces first.
            /// </summary>
            public DynamicBuffer<PlaceElement> GetReadablePlacesBuffer(Entity towerEntity) =>
                _placeElementRO[_root._towerPlaceReferenceRO[towerEntity].Value];

            /// <summary>
            /// Passing true requests the buffer lookup read-only, so this view can run alongside
            /// other readers of PlaceElement.
            /// </summary>
            public static PlacesRO Initialize(SystemBase system) => new PlacesRO {
                _root = GetRoot(system),
                _placeElementRO = system.GetBufferFromEntity<PlaceElement>(true),
            };
        }

        #region ReadWrite
        //rw stands for readwrite
        public struct PlacesRW {
            TowerPlacesUtility _root;
            /// <summary>
            /// NativeDisableParallelForRestriction lets parallel jobs write place buffers of
            /// entities other than the one being iterated. Callers must make sure that no two work
            /// items write the same place entity.
            /// </summary>
            [NativeDisableParallelForRestriction] BufferFromEntity<PlaceElement> _placeElementRW;

            public bool HasPlaces(Entity towerEntity) => _root.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _root.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _root.GetTowerReference(placeEntity);
            public DynamicBuffer<PlaceElement> GetWritablePlacesBuffer(Entity towerEntity) =>
                _placeElementRW[_root._towerPlaceReferenceRO[towerEntity].Value];

            /// <summary>
            /// Passing false requests the buffer lookup with write access.
            /// </summary>
            public static PlacesRW Initialize(SystemBase system) => new PlacesRW {
                _root = GetRoot(system),
                _placeElementRW = system.GetBufferFromEntity<PlaceElement>(false)
            };
        }

        #endregion
        #region Metadata
        //metadata stands for meta data and is a single component stored on the "place entity"

        //ro stands for read only
        public struct MetadataRO {
            TowerPlacesUtility _root;
            [ReadOnly] ComponentDataFromEntity<PlaceElementsMetadata> _placeElementsMetadataRO;

            public bool HasPlaces(Entity towerEntity) => _root.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _root.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _root.GetTowerReference(placeEntity);
            /// <summary>
            /// A tower counts as empty when its place entity's UnitOnTowerCount is zero; like every
            /// lookup here, this needs the tower to have a TowerPlaceReference.
            /// </summary>
            public bool IsEmpty(Entity towerEntity) => _placeElementsMetadataRO[_root._towerPlaceReferenceRO[towerEntity].Value].UnitOnTowerCount == 0;
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _placeElementsMetadataRO[_root._towerPlaceReferenceRO[towerEntity].Value];

            public static MetadataRO Initialize(SystemBase system) => new MetadataRO {
                _root = GetRoot(system),
                _placeElementsMetadataRO = system.GetComponentDataFromEntity<PlaceElementsMetadata>(true)
            };
        }

        //rw stands for readwrite
        public struct MetadataRW {
            TowerPlacesUtility _root;
            /// <summary>
            /// Same parallel write rule as the buffer lookup in PlacesRW, applied to metadata.
            /// </summary>
            [NativeDisableParallelForRestriction] ComponentDataFromEntity<PlaceElementsMetadata> _placeElementsMetadataRW;

            public bool HasPlaces(Entity towerEntity) => _root.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _root.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _root.GetTowerReference(placeEntity);
            public bool IsEmpty(Entity towerEntity) => _placeElementsMetadataRW[_root._towerPlaceReferenceRO[towerEntity].Value].UnitOnTowerCount == 0;
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _placeElementsMetadataRW[_root._towerPlaceReferenceRO[towerEntity].Value];
            /// <summary>
            /// Writes through the tower's reference, so the metadata lands on the place entity, not
            /// on the tower.
            /// </summary>
            public void SetPlacesMetadata(Entity towerEntity, PlaceElementsMetadata metadata) => _placeElementsMetadataRW[_root._towerPlaceReferenceRO[towerEntity].Value] = metadata;

            public static MetadataRW Initialize(SystemBase system) => new MetadataRW {
                _root = GetRoot(system),
                _placeElementsMetadataRW = system.GetComponentDataFromEntity<PlaceElementsMetadata>(false)
            };
        }
        #endregion
        #region Combined
        /// <summary>
        /// The combined views forward each call to the matching single view. Each half's Initialize
        /// builds its own root from the same system.
        /// </summary>
        public struct PlacesROMetadataRO {
            PlacesRO _placesRO;
            MetadataRO _metadataRO;

            public bool HasPlaces(Entity towerEntity) => _placesRO.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _placesRO.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _placesRO.GetTowerReference(placeEntity);
            public bool IsEmpty(Entity towerEntity) => _metadataRO.IsEmpty(towerEntity);
            public DynamicBuffer<PlaceElement> GetReadablePlacesBuffer(Entity towerEntity) => _placesRO.GetReadablePlacesBuffer(towerEntity);
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _metadataRO.GetPlacesMetadata(towerEntity);


            public static PlacesROMetadataRO Initialize(SystemBase system) => new PlacesROMetadataRO {
                _placesRO = PlacesRO.Initialize(system),
                _metadataRO = MetadataRO.Initialize(system)
            };
        }

        public struct PlacesRWMetadataRW {
            PlacesRW _placesRW;
            MetadataRW _metadataRW;

            public bool HasPlaces(Entity towerEntity) => _placesRW.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _placesRW.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _placesRW.GetTowerReference(placeEntity);
            public bool IsEmpty(Entity towerEntity) => _metadataRW.IsEmpty(towerEntity);
            public DynamicBuffer<PlaceElement> GetWritablePlacesBuffer(Entity towerEntity) => _placesRW.GetWritablePlacesBuffer(towerEntity);
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _metadataRW.GetPlacesMetadata(towerEntity);
            public void SetPlacesMetadata(Entity towerEntity, PlaceElementsMetadata metadata) => _metadataRW.SetPlacesMetadata(towerEntity, metadata);

            public static PlacesRWMetadataRW Initialize(SystemBase system) => new PlacesRWMetadataRW {
                _placesRW = PlacesRW.Initialize(system),
                _metadataRW = MetadataRW.Initialize(system)
            };
        }

        /// <summary>
        /// Writable buffer with read-only metadata, so this view has no SetPlacesMetadata.
        /// </summary>
        public struct PlacesRWMetadataRO {
            PlacesRW _placesRW;
            MetadataRO _metadataRO;

            public bool HasPlaces(Entity towerEntity) => _placesRW.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _placesRW.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _placesRW.GetTowerReference(placeEntity);
            public bool IsEmpty(Entity towerEntity) => _metadataRO.IsEmpty(towerEntity);
            public DynamicBuffer<PlaceElement> GetWritablePlacesBuffer(Entity towerEntity) => _placesRW.GetWritablePlacesBuffer(towerEntity);
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _metadataRO.GetPlacesMetadata(towerEntity);

            public static PlacesRWMetadataRO Initialize(SystemBase system) => new PlacesRWMetadataRO {
                _placesRW = PlacesRW.Initialize(system),
                _metadataRO = MetadataRO.Initialize(system)
            };
        }

        /// <summary>
        /// Read-only buffer with writable metadata.
        /// </summary>
        public struct PlacesROMetadataRW {
            PlacesRO _placesRO;
            MetadataRW _metadataRW;

            public bool HasPlaces(Entity towerEntity) => _placesRO.HasPlaces(towerEntity);
            public TowerPlaceReference GetPlaceReference(Entity towerEntity) => _placesRO.GetPlaceReference(towerEntity);
            public PlaceTowerReference GetTowerReference(Entity placeEntity) => _placesRO.GetTowerReference(placeEntity);
            public bool IsEmpty(Entity towerEntity) => _metadataRW.IsEmpty(towerEntity);
            public DynamicBuffer<PlaceElement> GetReadablePlacesBuffer(Entity towerEntity) => _placesRO.GetReadablePlacesBuffer(towerEntity);
            public PlaceElementsMetadata GetPlacesMetadata(Entity towerEntity) => _metadataRW.GetPlacesMetadata(towerEntity);
            public void SetPlacesMetadata(Entity towerEntity, PlaceElementsMetadata metadata) => _metadataRW.SetPlacesMetadata(towerEntity, metadata);

            public static PlacesROMetadataRW Initialize(SystemBase system) => new PlacesROMetadataRW {
                _placesRO = PlacesRO.Initialize(system),
                _metadataRW = MetadataRW.Initialize(system)
            };
        }
        #endregion

        /// <summary>
        /// Both reference lookups are read-only in every view; only the buffer and metadata lookups
        /// differ between read and write.
        /// </summary>
        [ReadOnly] ComponentDataFromEntity<TowerPlaceReference> _towerPlaceReferenceRO;
        [ReadOnly] ComponentDataFromEntity<PlaceTowerReference> _placeTowerReferenceRO;

        /// <summary>
        /// Tests only for TowerPlaceReference on the tower, not whether the place entity still has
        /// its buffer or metadata.
        /// </summary>
        bool HasPlaces(Entity towerEntity) => _towerPlaceReferenceRO.HasComponent(towerEntity);
        TowerPlaceReference GetPlaceReference(Entity towerEntity) => _towerPlaceReferenceRO[towerEntity];
        PlaceTowerReference GetTowerReference(Entity placeEntity) => _placeTowerReferenceRO[placeEntity];

        static TowerPlacesUtility GetRoot(SystemBase system) => new TowerPlacesUtility {
            _towerPlaceReferenceRO = system.GetComponentDataFromEntity<TowerPlaceReference>(true),
            _placeTowerReferenceRO = system.GetComponentDataFromEntity<PlaceTowerReference>(true)
        };

        /// <summary>
        /// Main-thread counterpart to the views' writable buffer access; it goes through the
        /// EntityManager, so it needs no lookup setup.
        /// </summary>
        public static DynamicBuffer<PlaceElement> GetWritablePlacesBuffer(EntityManager entityManager, Entity towerEntity, GameWorldLoaderSystem safety) =>
            entityManager.GetBuffer<PlaceElement>(entityManager.GetComponentData<TowerPlaceReference>(towerEntity).Value);

        /// <summary>
        /// Records creation of the place entity and both links in the command buffer. The returned
        /// entity is a placeholder that is valid only within that buffer until playback.
        /// </summary>
        public static Entity InitializePlaceReference(EntityCommandBuffer changeBuffer, Entity towerEntity, bool isSection) {
            Entity placeReferenceEntity = changeBuffer.CreateEntity();

            changeBuffer.AddComponent(towerEntity, new TowerPlaceReference() { Value = placeReferenceEntity });

            changeBuffer.AddComponent(placeReferenceEntity, new PlaceTowerReference() { Value = towerEntity });
            // New places start with UnitTowerSize.Non and no units, so IsEmpty is true until the
            // metadata is set.
            changeBuffer.AddComponent(placeReferenceEntity, new PlaceElementsMetadata() { UnitTowerSize = UnitTowerSize.Non, UnitOnTowerCount = 0 });
            changeBuffer.AddBuffer<PlaceElement>(placeReferenceEntity);
            // Only section towers get PlaceMergeTag on their place entity.
            if (isSection) changeBuffer.AddComponent<PlaceMergeTag>(placeReferenceEntity);
            return placeReferenceEntity;
        }
        public static Entity InitializePlaceReference(EntityManager entityManager, Entity towerEntity, bool isSection) {
            // The place entity is created with PlaceElementsMetadata only, so both paths end with
            // the same components on the place entity.
            Entity placeReferenceEntity = entityManager.CreateEntity(typeof(PlaceElementsMetadata));

            // Applied immediately as a structural change, so the links exist as soon as this
            // method returns.
            entityManager.AddComponentData(towerEntity, new TowerPlaceReference() { Value = placeReferenceEntity });

            entityManager.AddComponentData(placeReferenceEntity, new PlaceTowerReference() { Value = towerEntity });
            // Set rather than Add, because the component already exists from CreateEntity.
            entityManager.SetComponentData(placeReferenceEntity, new PlaceElementsMetadata() { UnitTowerSize = UnitTowerSize.Non, UnitOnTowerCount = 0 });
            entityManager.AddBuffer<PlaceElement>(placeReferenceEntity);
            if (isSection) entityManager.AddComponent<PlaceMergeTag>(placeReferenceEntity);

            return placeReferenceEntity;
        }

        #region Safety Checks

        [Conditional("UNITY_EDITOR")]
        void ProperlyInitialized() {
        }
        [Conditional("UNITY_EDITOR")]
        void ReferenceTowerSafetyCheck(Entity placeEntity) {
        }

        [Conditional("UNITY_EDITOR")]
        void ReferencePlaceSafetyCheck(Entity towerEntity) {
        }

        [Conditional("UNITY_EDITOR")]
        void PlaceSafetyCheck(Entity towerEntity, BufferFromEntity<PlaceElement> buffer) {
        }
        [Conditional("UNITY_EDITOR")]
        void MetadataSafetyCheck(Entity towerEntity, ComponentDataFromEntity<PlaceElementsMetadata> data) {
        }
        #endregion
    }
}
