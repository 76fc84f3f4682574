/*
 * Gathers, for every entity the query matches, what is needed to draw its area of effect on the
 * cell grid: a radius, whether its footprint is odd-sized, a byte of highlight flags, and a 2D
 * anchor position. Schedule wires the read-only handles and the two output lists into the job.
 * Execute walks each chunk and appends exactly one int3 and one float2 per entity, so the two
 * lists stay index-aligned for UpdateRadiusJob, which reads them pairwise by index to mark grid
 * cells. Both lists are filled with AddNoResize, so the caller must reserve capacity for every
 * matched entity beforehand.
 */
using Components;
using Components.RawComponents;
using Components.RawComponents.ResearchComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

using Utility;

namespace Systems.GameStateSystems
{
    [BurstCompile]
    public struct FillRadiusesJob : IJobEntityBatch
    {
        [ReadOnly]
        private EntityTypeHandle _entityTypeHandle;
        [ReadOnly]
        private ComponentTypeHandle<PriceBase> _priceBaseHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.WorkRadius> _workRadiusTypeHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Unity.Transforms.Translation> _translationTypeHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.BuildingBase> _buildingBaseTypeHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.HospitalBase> _hospitalBaseHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.RawComponents.WorkTargetLink> _workTargetLinkHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.CursedGroundSpreader> _cursedGroundSpreaderHandlerRO;
        [ReadOnly]
        private ComponentTypeHandle<ProduceSpeedAffector> _produceSpeedAffectorTypeHandlerRO;
        [ReadOnly]
        private ComponentTypeHandle<MaxHousematesAffector> _maxHousematesAffectorTypeHandlerRO;
        [ReadOnly]
        private Unity.Entities.ComponentTypeHandle<Components.RawComponents.CurrentBuildingForConstruction> _currentBuildingForConstructionHandlerRO;
        [ReadOnly]
        private BufferTypeHandle<WorkerPlace> _workerPlaceBufferHandlerRO;
        /// <summary>
        /// Lets Execute ask, per entity, whether it carries the food-consuming research component
        /// and read its radius, without a chunk-level handle.
        /// </summary>
        [ReadOnly]
        private ResearchAffectUtility<ResearchFoodConsumingAffectData, FoodConsumingAffector, AffectorParametersFloat> _foodConsumingResearchUtility;

        /// <summary>
        /// Output entry per entity: x is the radius, y is 1 for an odd footprint and 0 otherwise, z
        /// is the RadiusHighlightFlag bits cast to byte. It is only appended to through the
        /// ParallelWriter, never indexed.
        /// </summary>
        private NativeList<int3>.ParallelWriter _radiusAndOdds;
        /// <summary>
        /// Anchor of each radius in world XZ; entry i belongs to the same entity as entry i of
        /// _radiusAndOdds.
        /// </summary>
        private NativeList<float2>.ParallelWriter _positions;

        private float _cellSize;
        /// <summary>
        /// Precomputed half cell, used to move a snapped position from a cell's corner to its
        /// centre.
        /// </summary>
        private float _cellSizeHalf;

        /// <summary>
        /// Captures the handles and the grid cell size from GameState at scheduling time and chains
        /// the job after handle; the returned handle must complete before either list is read.
        /// </summary>
        public static JobHandle Schedule(SystemBase system, EntityQuery query, JobHandle handle, NativeList<int3>.ParallelWriter radiusAndOdds, NativeList<float2>.ParallelWriter positions)
        {
            // Schedule rather than ScheduleParallel runs the chunks one after another, which keeps
            // the appends to the two lists in the same order.
            handle = new FillRadiusesJob
            {
                _entityTypeHandle = system.GetEntityTypeHandle(),

                _translationTypeHandlerRO = system.GetComponentTypeHandle<Unity.Transforms.Translation>(true),
                _buildingBaseTypeHandlerRO = system.GetComponentTypeHandle<Components.BuildingBase>(true),
                _workRadiusTypeHandlerRO = system.GetComponentTypeHandle<Components.WorkRadius>(true),
                _hospitalBaseHandlerRO = system.GetComponentTypeHandle<Components.HospitalBase>(true),
                _workTargetLinkHandlerRO = system.GetComponentTypeHandle<Components.RawComponents.WorkTargetLink>(true),
                _cursedGroundSpreaderHandlerRO = system.GetComponentTypeHandle<Components.CursedGroundSpreader>(true),
                _produceSpeedAffectorTypeHandlerRO = system.GetComponentTypeHandle<ProduceSpeedAffector>(true),
                _maxHousematesAffectorTypeHandlerRO = system.GetComponentTypeHandle<MaxHousematesAffector>(true),
                _priceBaseHandlerRO = system.GetComponentTypeHandle<PriceBase>(true),
                _currentBuildingForConstructionHandlerRO = system.GetComponentTypeHandle<Components.RawComponents.CurrentBuildingForConstruction>(true),

                _workerPlaceBufferHandlerRO = system.GetBufferTypeHandle<WorkerPlace>(true),
                _foodConsumingResearchUtility = ResearchAffectUtility<ResearchFoodConsumingAffectData, FoodConsumingAffector, AffectorParametersFloat>.Get(system),

                _radiusAndOdds = radiusAndOdds,
                _positions = positions,

                _cellSize = GameState.CommonState.cellSize,
                _cellSizeHalf = GameState.CommonState.cellSize * 0.5f,
            }.Schedule(query, handle);
            return handle;
        }

        public void Execute(ArchetypeChunk chunk, int batchIndex)
        {
            NativeArray<Entity> entities = chunk.GetNativeArray(_entityTypeHandle);
            NativeArray<BuildingBase> buildingBases = chunk.GetNativeArray(_buildingBaseTypeHandlerRO);
            NativeArray<Unity.Transforms.Translation> translations = chunk.GetNativeArray(_translationTypeHandlerRO);
            NativeArray<Components.WorkRadius> workRadiuses = chunk.GetNativeArray(_workRadiusTypeHandlerRO);
            NativeArray<HospitalBase> hospitalBases = chunk.GetNativeArray(_hospitalBaseHandlerRO);
            NativeArray<WorkTargetLink> workTargetLinks = chunk.GetNativeArray(_workTargetLinkHandlerRO);
            NativeArray<CursedGroundSpreader> cursedGroundSpreaders = chunk.GetNativeArray(_cursedGroundSpreaderHandlerRO);
            NativeArray<ProduceSpeedAffector> produceSpeedAffectors = chunk.GetNativeArray(_produceSpeedAffectorTypeHandlerRO);
            NativeArray<MaxHousematesAffector> maxHousematesAffectors = chunk.GetNativeArray(_maxHousematesAffectorTypeHandlerRO);
            NativeArray<PriceBase> priceBases = chunk.GetNativeArray(_priceBaseHandlerRO);
            BufferAccessor<WorkerPlace> workerPlaces = chunk.GetBufferAccessor(_workerPlaceBufferHandlerRO);
            // Whole-chunk presence tests; a chunk carrying CurrentBuildingForConstruction makes
            // hospitals show their full radius.
            bool hasCurrentBuildForConstruction = chunk.Has(_currentBuildingForConstructionHandlerRO);
            bool hasWorkTargetLink = chunk.Has(_workTargetLinkHandlerRO);
            for (int entityNumber = 0; entityNumber < entities.Length; entityNumber++)
            {
                Entity entity = entities[entityNumber];
                // Defaults: an entity with none of the radius sources still emits an entry, with
                // radius 0 and no flags.
                int r = 0;
                RadiusHighlightFlag f = RadiusHighlightFlag.None;
                int w = 0;
                int l = 0;

                // Cursed ground spreaders take priority and always use their spread radius with
                // the WorkRadius flag, whatever else they carry. An empty array means the chunk
                // lacks the component.
                if (cursedGroundSpreaders.Length > 0)
                {
                    var spread = cursedGroundSpreaders[entityNumber];
                    r = spread.Value.Value.spreadRadius;
                    // Without a BuildingBase the footprint counts as 1 by 1.
                    w = buildingBases.Length > 0 ? buildingBases[entityNumber].value.Value.width : 1;
                    l = buildingBases.Length > 0 ? buildingBases[entityNumber].value.Value.length : 1;
                    f = RadiusHighlightFlag.WorkRadius;

                    // A building's translation is used as is; anything else is snapped to the
                    // centre of its cell, e.g. cellSize 2 and x = 5.3 gives floor(2.65) * 2 + 1 =
                    // 5.
                    if (buildingBases.Length > 0)
                        _positions.AddNoResize(translations[entityNumber].Value.xz);
                    else _positions.AddNoResize(math.floor(translations[entityNumber].Value.xz / _cellSize) * _cellSize + _cellSizeHalf);
                }
                else
                {
                    // Read unconditionally, so every entity in the query that is not a spreader
                    // must have BuildingBase.
                    var buildingBase = buildingBases[entityNumber];
                    // The radius comes from the first source present, in this order; later sources
                    // do not change r but still add their flag below.
                    if (workRadiuses.Length > 0) r = workRadiuses[entityNumber].Value;
                    else if (_foodConsumingResearchUtility.HasBaseComponent(entity)) r = _foodConsumingResearchUtility.GetData(entity).radius;
                    else if (produceSpeedAffectors.Length > 0) r = produceSpeedAffectors[entityNumber].AffectorParameters.Value.radius;
                    else if (maxHousematesAffectors.Length > 0) r = maxHousematesAffectors[entityNumber].AffectorParameters.Value.radius;
                    else if (hospitalBases.Length > 0)
                    {
                        // Hospitals scale their heal radius by staffing: healRadius 10 with 3 of 4
                        // worker places filled gives ceil(7.5) = 8. While the chunk carries
                        // CurrentBuildingForConstruction the ratio is 1 and the full radius is
                        // used.
                        int fullPeople = priceBases[entityNumber].Value(false).peoplePrice;
                        int currentPeople = workerPlaces[entityNumber].Length;
                        float ratio = hasCurrentBuildForConstruction ? 1 : currentPeople / (float)fullPeople;
                        r = (int)math.ceil(hospitalBases[entityNumber].value.Value.healRadius * ratio);
                    }

                    // Flags accumulate from every source the entity has, not only the one that set
                    // r, so one entry can mark several highlight kinds at once.
                    if (produceSpeedAffectors.Length > 0) f |= RadiusHighlightFlag.ProduceSpeed;
                    if (maxHousematesAffectors.Length > 0) f |= RadiusHighlightFlag.MaxHousemates;
                    if (_foodConsumingResearchUtility.HasBaseComponent(entity)) f |= RadiusHighlightFlag.FoodConsume;
                    if (workRadiuses.Length > 0) f |= RadiusHighlightFlag.WorkRadius;
                    if (hospitalBases.Length > 0) f |= RadiusHighlightFlag.WorkRadius;

                    // Entities with a WorkTargetLink are anchored at the linked point with a zero
                    // footprint instead of the building's own position and size.
                    w = hasWorkTargetLink ? 0 : buildingBase.value.Value.width;
                    l = hasWorkTargetLink ? 0 : buildingBase.value.Value.length;
                    _positions.AddNoResize(hasWorkTargetLink ? workTargetLinks[entityNumber].Point : translations[entityNumber].Value.xz);
                }

                // The helper may adjust r through ref; its result records whether the footprint is
                // odd, which UpdateRadiusJob passes to its intersection test.
                bool isOdd = UtilityMethods.GetIsOddBuildingAndModifyRadius(
                    w,
                    l,
                    ref r);

                // Appended after the position, so both lists grow by exactly one entry per entity.
                _radiusAndOdds.AddNoResize(new int3
                {
                    x = r,
                    y = isOdd ? 1 : 0,
                    z = (byte)f,
                });
            }
        }
    }
}
