/*
 * Works out where each selected unit should stand when a command sends the selection to a target
 * point. It lays each unit group out as a rectangle and updates the cursor entities that show
 * those rectangles. A caller resets the state with ResetStates, pushes every selected unit through
 * ParallelWriter.Push, then calls ProcessFormations. ProcessFormations chains PrepareJob,
 * ProcessUnitPositionJob (left out in view-only mode) and the two cursor jobs on one job handle.
 * PrepareJob places the target on the map, works out the facing, sizes each group, applies a
 * requested width or density step and stacks the groups in priority order; the unit job then sorts
 * each group's units into grid slots. Results are read through Reader once the handle has
 * completed, and GetMathContext uses the same FormationMath steps on its own to lay out a single
 * spawned group.
 */
using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility.EnumsStorage;
using Extensions = Utility.Extensions;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Holds the native containers behind one formation command. Native containers are handles, so
    /// the copies of this struct given to ParallelWriter, Reader and the jobs read and write the
    /// same storage. Only _settings and _initializeData are plain values, captured at the moment of
    /// each copy.
    /// </summary>
    public struct NativeFormationUtility : IDisposable
    {
        /// <summary>
        /// Capacities, the move and attack colour pairs and the query of cursor entities, fixed for
        /// the lifetime of the utility.
        /// </summary>
        private readonly InitializeData _initializeData;
        /// <summary>
        /// Replaced by ResetStates; a ParallelWriter or job created before that call keeps the old
        /// copy.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Number of pushed units; PrepareJob divides the centroid sums by it when no direction is
        /// set.
        /// </summary>
        private NativeCounter _unitCounter;
        /// <summary>
        /// Distinct group ids collected by PrepareJob. ProcessUnitPositionJob is scheduled over it
        /// as a deferred array, so its length, and with it the number of parallel indices, is only
        /// known once PrepareJob has run.
        /// </summary>
        private NativeList<int> _objectIdDefer;
        /// <summary>
        /// Running sums of the pushed x and y positions. They are filled only when
        /// Settings.hasDirection is false, and together with _unitCounter they give the centroid of
        /// the selection.
        /// </summary>
        private NativeFloatCounter _xCentroidCounter;
        private NativeFloatCounter _yCentroidCounter;
        /// <summary>
        /// Distinct group ids seen by Push after sub-group remapping; PrepareJob iterates it to
        /// build one FormationData per group.
        /// </summary>
        private NativeParallelHashSet<int> _objectHasSet;
        /// <summary>
        /// Per group id: unit count, grid size, world size and centre of its rectangle. PrepareJob
        /// writes it, and the unit and cursor jobs read it.
        /// </summary>
        private NativeParallelHashMap<int, FormationData> _formationData;
        /// <summary>
        /// Target point, facing direction, world-to-local matrix and area id. An areaId below zero
        /// marks the target as not placed on the map, and the unit, cursor and arrow jobs then skip
        /// their work.
        /// </summary>
        private NativeReference<TargetData> _targetData;
        /// <summary>
        /// Final world position for each placed unit entity, filled by ProcessUnitPositionJob and
        /// read through Reader.TryGetUnitPosition.
        /// </summary>
        private NativeParallelHashMap<Entity, float2> _unitResultMap;
        /// <summary>
        /// Units pushed for each group id, each with the world position it had when pushed.
        /// </summary>
        private NativeParallelMultiHashMap<int, FormationUnitItem> _formationUnits;

        /// <summary>
        /// Reports on _objectIdDefer alone; the other containers are created in the same
        /// constructor and disposed in the same Dispose.
        /// </summary>
        public bool IsCreated => _objectIdDefer.IsCreated;
        
        /// <summary>
        /// The initial capacities come from maxUnitTypeCount; ResetStates later grows the two
        /// per-unit maps to Settings.maxUnitCount.
        /// </summary>
        public NativeFormationUtility(InitializeData initializeData, Allocator allocator)
        {
            _initializeData = initializeData;
            _settings = default;
            _unitCounter = new NativeCounter(Allocator.Persistent);
            _objectIdDefer = new NativeList<int>(initializeData.maxUnitTypeCount, allocator);
            _xCentroidCounter = new NativeFloatCounter(allocator);
            _yCentroidCounter = new NativeFloatCounter(allocator);
            _objectHasSet = new NativeParallelHashSet<int>(initializeData.maxUnitTypeCount, allocator);
            _formationData = new NativeParallelHashMap<int, FormationData>(initializeData.maxUnitTypeCount, allocator);
            _targetData = new NativeReference<TargetData>(allocator);
            _unitResultMap = new NativeParallelHashMap<Entity, float2>(initializeData.maxUnitTypeCount, allocator);
            _formationUnits = new NativeParallelMultiHashMap<int, FormationUnitItem>(initializeData.maxUnitTypeCount, allocator);
        }

        /// <summary>
        /// Containers are released one by one, and any that reports not created is skipped. Jobs
        /// scheduled by ProcessFormations read and write these containers, so their handle has to
        /// be completed before this runs.
        /// </summary>
        public void Dispose()
        {
            if (_unitCounter.IsCreated)
            {
                _unitCounter.Dispose();
            }
            
            if (_objectIdDefer.IsCreated)
            {
                _objectIdDefer.Dispose();
            }

            if (_xCentroidCounter.IsCreated)
            {
                _xCentroidCounter.Dispose();
            }

            if (_yCentroidCounter.IsCreated)
            {
                _yCentroidCounter.Dispose();
            }

            if (_formationData.IsCreated)
            {
                _formationData.Dispose();
            }

            if (_objectHasSet.IsCreated)
            {
                _objectHasSet.Dispose();
            }

            if (_targetData.IsCreated)
            {
                _targetData.Dispose();
            }

            if (_formationUnits.IsCreated)
            {
                _formationUnits.Dispose();
            }

            if (_unitResultMap.IsCreated)
            {
                _unitResultMap.Dispose();
            }
        }

        /// <summary>
        /// Lays out a single group for spawning without scheduling any jobs. The steps run in a
        /// fixed order because each one reads what the previous wrote: matrix, size, start point,
        /// centre, then slot context. Afterwards GetUnitPosition with indices from zero to count
        /// minus one returns slot positions around the spawn centre.
        /// </summary>
        public static FormationMathContext GetMathContext(SystemBase system, ScriptableObjectDefinitions.Structs.InitialArmyData spawnData)
        {
            var mathContext = new FormationMathContext();
            var formationContainer = system.GetSingleton<Components.SharedContainerSingletons.FormationEnvironmentSingleton>().Container;
            var radiusData = formationContainer.UnitRadiusMap[spawnData.prefab];
            // Rotating the forward axis about Y by formationAngle gives (sin a, 0, cos a), and its
            // xz pair is the 2D facing; for example, 90 degrees gives (1, 0).
            var direction = math.forward(quaternion.RotateY(math.radians(spawnData.formationAngle)));

            // Because the factor's y equals the full count, the exact-match branch of
            // GetFormationUniformSize applies and the width is used as is. For example, width 5
            // with 12 units gives 5 columns by 3 rows.
            mathContext.formationFactor = new int2(spawnData.formationWidth, spawnData.count);
            mathContext.formationDensity = spawnData.formationDensity;
            mathContext.sizeCurrentOffset = 0f;
            mathContext.groupStartPoint = default;
            mathContext.settings = new Settings()
            {
                hasDirection = true,
                maxUnitCount = spawnData.count,
                targetPosition = spawnData.spawnCenterPosition,
                targetDirection = direction.xz,
            };
            mathContext.targetData = new TargetData
            {
                position = spawnData.spawnCenterPosition,
                direction = direction.xz,
            };
            mathContext.formationData = new FormationData
            {
                unitCount = spawnData.count,
                unitRadius = radiusData.GetRadius(spawnData.formationDensity),
            };
            mathContext.radiusData = radiusData;
            
            FormationMath.UpdateWorldToLocal(ref mathContext);
            FormationMath.UpdateFormationDataSize(ref mathContext);
            
            // hasAlign is false on this fresh FormationData, so WorldSize is the plain worldSize.
            var totalSize = mathContext.formationData.WorldSize.y;
            // Worked example: depth 6, centre (0,0), facing (0,1). The start point is (0,3);
            // UpdateFormationPosition then subtracts half the depth plus the zero offset, putting
            // the formation centre back on (0,0).
            FormationMath.UpdateGroupStartPoint(ref mathContext, totalSize);
            FormationMath.UpdateFormationPosition(ref mathContext);
            FormationMath.UpdateUnitContext(ref mathContext);

            return mathContext;
        }
        
        /// <summary>
        /// Cursor entities are created through changeEcb, so they exist only after that buffer
        /// plays back; ShowFormationCursorJob later matches them to groups by their priority
        /// component.
        /// </summary>
        public JobHandle InitializeFormationView(SystemBase systemBase, EntityCommandBuffer changeEcb, JobHandle jobHandle)
        {
            return InitializeFormationViewJob.Schedule(systemBase, changeEcb, jobHandle);
        }

        /// <summary>
        /// Starts a new command. It must run before units are pushed and before AsParallelWriter
        /// captures the settings. areaId is set to -1 so the target counts as unplaced until
        /// PrepareJob puts it on the map.
        /// </summary>
        public void ResetStates(Settings settings)
        {
            _settings = settings;
            var targetData = new TargetData
            {
                areaId = -1,
                position = settings.targetPosition,
                direction = settings.targetDirection,
            };
            _targetData.Value = targetData;
            _unitCounter.Count = 0;
            _objectHasSet.Clear();
            _formationData.Clear();
            _unitResultMap.Clear();
            _formationUnits.Clear();
            _objectIdDefer.Clear();
            _xCentroidCounter.Count = 0f;
            _yCentroidCounter.Count = 0f;

            // Parallel writers cannot resize these maps, so capacity has to cover every unit that
            // may be pushed before Push runs. Capacity is only ever grown here, never reduced.
            if (_unitResultMap.Capacity < _settings.maxUnitCount)
            {
                _unitResultMap.Capacity = _settings.maxUnitCount;
            }

            if (_formationUnits.Capacity < _settings.maxUnitCount)
            {
                _formationUnits.Capacity = _settings.maxUnitCount;
            }
        }

        /// <summary>
        /// All jobs are chained on one handle and run one after another. PrepareJob fills the group
        /// data and target that every later job reads. The unit placement job is left out in
        /// view-only mode, so Reader then finds no unit positions, while the cursors are still
        /// drawn. The struct is passed by value, so the settings in effect at this call are the
        /// ones the jobs use.
        /// </summary>
        public JobHandle ProcessFormations(SystemBase system, EntityCommandBuffer changeBuffer, EntityCommandBuffer.ParallelWriter changeParallelBuffer, JobHandle jobHandle)
        {
            jobHandle = PrepareJob.Schedule(system, this, jobHandle);

            if (!_settings.isViewOnly)
            {
                jobHandle = ProcessUnitPositionJob.ScheduleParallel(system, this, jobHandle);
            }

            jobHandle = ShowFormationCursorJob.ScheduleParallel(system, this, changeParallelBuffer, jobHandle);
            jobHandle = ShowFormationCursorArrowJob.Schedule(system, this, changeBuffer, jobHandle);
            return jobHandle;
        }

        /// <summary>
        /// The container supplies the sub-group map that Push uses to remap ids. Create the writer
        /// after ResetStates so it carries the current settings.
        /// </summary>
        public ParallelWriter AsParallelWriter(FormationEnvironmentContainer container) => new ParallelWriter(this, container);

        /// <summary>
        /// The area id, direction and unit positions are valid only after the handle returned by
        /// ProcessFormations has completed.
        /// </summary>
        public Reader AsReader() => new Reader(this);
        
        /// <summary>
        /// Attack colours unless the command is a move; GetBackColor makes the same choice for the
        /// back colour.
        /// </summary>
        private float4 GetMainColor()
        {
            return !_settings.isMoveCommand ? _initializeData.mainAttackColor : _initializeData.mainMoveColor;
        }

        private float4 GetBackColor()
        {
            return !_settings.isMoveCommand ? _initializeData.backAttackColor : _initializeData.backMoveColor;
        }

        /// <summary>
        /// Per-unit entry point for parallel jobs gathering the selection; every member only
        /// appends through a parallel writer.
        /// </summary>
        public struct ParallelWriter
        {
            [ReadOnly] private readonly Settings _settings;
            [ReadOnly] private NativeParallelMultiHashMap<int, int> _subGroupMap;
            [WriteOnly] private NativeCounter.ParallelWriter _unitCounter;
            [WriteOnly] private NativeFloatCounter.ParallelWriter _xCentroidCounter;
            [WriteOnly] private NativeFloatCounter.ParallelWriter _yCentroidCounter;
            [WriteOnly] private NativeParallelHashSet<int>.ParallelWriter _objectHasSet;
            [WriteOnly] private NativeParallelMultiHashMap<int, FormationUnitItem>.ParallelWriter _formationUnits;

            internal ParallelWriter(NativeFormationUtility utility, FormationEnvironmentContainer container)
            {
                _settings = utility._settings;
                _subGroupMap = container.SubGroupMap;
                _unitCounter = utility._unitCounter.AsParallelWriter();
                _xCentroidCounter = utility._xCentroidCounter.AsParallelWriter();
                _yCentroidCounter = utility._yCentroidCounter.AsParallelWriter();
                _objectHasSet = utility._objectHasSet.AsParallelWriter();
                _formationUnits = utility._formationUnits.AsParallelWriter();
            }

            /// <summary>
            /// Records one unit under its group. An id present in the sub-group map is replaced by
            /// the first value stored for it, so those units are counted, sized and placed together
            /// with the mapped group. The position is kept in the item's distance field and later
            /// converted to target-local coordinates.
            /// </summary>
            public void Push(Entity e, int objectId, float2 position)
            {
                if (_subGroupMap.ContainsKey(objectId))
                {
                    _subGroupMap.TryGetFirstValue(objectId, out objectId, out _);
                }

                _objectHasSet.Add(objectId);

                // Centroid sums are needed only when PrepareJob must derive the facing from the
                // selection's centre.
                if (!_settings.hasDirection)
                {
                    _xCentroidCounter.Increment(position.x);
                    _yCentroidCounter.Increment(position.y);
                }

                _unitCounter.Increment();
                _formationUnits.Add(objectId, new FormationUnitItem(e, position));
            }
        }
        
        /// <summary>
        /// Read-only view of the results for code that runs after the formation jobs.
        /// </summary>
        public struct Reader
        {
            [ReadOnly] private NativeReference<TargetData> _targetData;
            [ReadOnly] private NativeParallelHashMap<Entity, float2> _unitResultMap;

            internal Reader(NativeFormationUtility utility)
            {
                _targetData = utility._targetData;
                _unitResultMap = utility._unitResultMap;
            }

            /// <summary>
            /// Negative when the target could not be placed on the map; the other results are then
            /// empty or unchanged.
            /// </summary>
            public int GetAreaId() => _targetData.Value.areaId;

            public float2 GetTargetDirection() => _targetData.Value.direction;

            /// <summary>
            /// Returns false with a zero position for an entity that got no slot. That happens in
            /// view-only mode, when the target had no area, or when the entity was never pushed.
            /// </summary>
            public bool TryGetUnitPosition(Entity e, out float2 position)
            {
                position = float2.zero;
                if (!_unitResultMap.ContainsKey(e))
                {
                    return false;
                }

                position = _unitResultMap[e];
                return true;
            }
        }
        
        /// <summary>
        /// Per-command options, copied in by ResetStates.
        /// </summary>
        [Serializable]
        public struct Settings
        {
            /// <summary>
            /// Leaves out unit placement and the cursor animation tag, so only the cursors are
            /// shown.
            /// </summary>
            public bool isViewOnly;
            /// <summary>
            /// When false, the facing is computed from the pushed units' centroid toward the
            /// target; when true, targetDirection is used as given.
            /// </summary>
            public bool hasDirection;
            /// <summary>
            /// Selects the move colours instead of the attack colours.
            /// </summary>
            public bool isMoveCommand;
            /// <summary>
            /// Requests one step of the column count. It is checked before updateFormationDensity,
            /// so when both are set only the width changes.
            /// </summary>
            public bool updateFormationFactor;
            public bool updateFormationDensity;
            public int maxUnitCount;
            /// <summary>
            /// Added or subtracted according to formationFactorDirection; the resulting density is
            /// clamped to the range 0 to 1.
            /// </summary>
            public float densityChangeStep;
            public float2 targetPosition;
            public float2 targetDirection;
            /// <summary>
            /// Positive steps up; any other value steps down.
            /// </summary>
            public DirectionActionType formationFactorDirection;

            public bool HasChanges => updateFormationFactor || updateFormationDensity;
        }
        
        /// <summary>
        /// Size and placement of one group's rectangle. uniformSize is columns by rows, and
        /// worldSize is that grid times the unit diameter. The align pair is the alternative used
        /// when the group is stretched to the widest group, and hasAlign chooses which pair
        /// UniformSize and WorldSize return. position is the rectangle's centre.
        /// </summary>
        [Serializable]
        public struct FormationData
        {
           public float2 position;
           public float2 worldSize;
           public float2 alignWorldSize;
           public int2 uniformSize;
           public int2 alignUniformSize;
           public float unitRadius;
           public int unitCount;
           public bool hasAlign;
           
           public int2 UniformSize => hasAlign ? alignUniformSize : uniformSize;
           public float2 WorldSize => hasAlign ? alignWorldSize : worldSize;
        }

        /// <summary>
        /// Static layout steps that all work on a FormationMathContext passed by reference;
        /// PrepareJob, ProcessUnitPositionJob and GetMathContext share them.
        /// </summary>
        [Serializable]
        public struct FormationMath
        {
            /// <summary>
            /// If the target lies outside every area, it is moved to the first free position the
            /// map offers, and the area id is then looked up again. Returns true only with a
            /// non-negative area id. When no free position is found, the method returns before
            /// touching areaId, so areaId keeps its previous value.
            /// </summary>
            public static bool AlignTargetPosition(GlobalMap globalMap, ref FormationMathContext context)
            {
                if (globalMap.GetAreaIdByPosition(context.targetData.position) < 0 && !globalMap.GetFirstFreePosition(context.targetData.position, out context.targetData.position))
                {
                    return false;
                }
                
                context.targetData.areaId = globalMap.GetAreaIdByPosition(context.targetData.position);
                return context.targetData.areaId >= 0;
            }

            public static void UpdateCentroidDirection(ref FormationMathContext context,
                float x, float y, int unitCount)
            {
                // Example: units at (0,0), (2,0) and (4,0) sum to (6,0), so with a count of 3 the
                // centroid is (2,0). A target at (2,5) then gives the direction (0,1).
                var centroid = new float2(x, y) / unitCount;
                context.targetData.direction = math.normalizesafe(context.targetData.position - centroid);
                
                // A zero vector means the target sits on the centroid; the facing then falls back
                // to (0,1).
                if (!math.any(context.targetData.direction))
                {
                    context.targetData.direction = new float2(0f, 1f);
                }
            }
            
            public static void UpdateWorldToLocal(ref FormationMathContext context)
            {
                // Inverse of the target's transform, facing the direction with Y up; FillUnitList
                // uses it to express unit positions relative to the target.
                var rotation = quaternion.LookRotation(context.targetData.direction.ToF3(), new float3(0f, 1f, 0f));
                context.targetData.worldToLocal = math.inverse(float4x4.TRS(context.targetData.position.ToF3(), rotation, new float3(1f)));
            }
            
            /// <summary>
            /// Applies one requested change. A width step starts from the column count the largest
            /// group would have now and steps it with ClampCircleStep between 1 and the largest
            /// group's size. It stores that size as factor.y, so later sizing scales every group
            /// from the largest one.
            /// </summary>
            public static void UpdateDensityAndFactor(ref FormationMathContext context)
            {
                var isPositive = context.settings.formationFactorDirection == DirectionActionType.Positive;
                if (context.settings.updateFormationFactor)
                {
                    var factorX = GetFormationUniformSize(context, context.maxGroupUnitCount).x;
                    factorX = UtilityMethods.ClampCircleStep(factorX, isPositive, 1, context.maxGroupUnitCount);
                    context.formationFactor = new int2(factorX, context.maxGroupUnitCount);
                }
                else if (context.settings.updateFormationDensity)
                {
                    // Example: density 0.9 with a step of 0.25 in the positive direction gives
                    // 1.15, which is clamped to 1.
                    var step = context.settings.densityChangeStep * (isPositive ? 1 : -1);
                    context.formationDensity = math.clamp(context.formationDensity + step, 0f, 1f);
                }
            }
            
            /// <summary>
            /// Sizes the group held in context.formationData. It also keeps two running maxima
            /// across the groups of a pass: alignWidth, the widest real width, and alignMathWidth,
            /// the widest width measured with the density 0.5 diameter. Callers reset both before a
            /// pass, and UpdateAlignSource reads them afterwards.
            /// </summary>
            public static void UpdateFormationDataSize(ref FormationMathContext context)
            {
                var diameter = context.radiusData.GetDiameter(context.formationDensity);
                var uniformSize = GetFormationUniformSize(context, context.formationData.unitCount);
                // Only non-aligned groups report a change in column count here. The comparison is
                // against the size stored by the previous pass, which is zero for a freshly built
                // FormationData.
                if (!context.formationData.hasAlign && uniformSize.x != context.formationData.uniformSize.x)
                {
                    context.hasFormationChanges = true;
                }

                context.formationData.uniformSize = uniformSize;
                // Example: diameter 2 and a grid of 4 by 3 give a world size of 8 by 6.
                context.formationData.worldSize = diameter * (float2)context.formationData.uniformSize;
                context.formationData.unitRadius = context.radiusData.GetRadius(context.formationDensity);

                var mathDiameter = context.radiusData.GetDiameter(0.5f) * context.formationData.uniformSize.x;
                context.alignMathWidth = math.max(context.alignMathWidth, mathDiameter);
                context.alignWidth = math.max(context.alignWidth, context.formationData.worldSize.x);
            }

            /// <summary>
            /// The start point is half the total depth ahead of the target along the facing. Groups
            /// are stacked backward from it, so the whole set is centred on the target.
            /// </summary>
            public static void UpdateGroupStartPoint(ref FormationMathContext context, float totalSize)
            {
                context.groupStartPoint = context.targetData.position + (context.targetData.direction * totalSize/2f);
            }

            /// <summary>
            /// Stretches an aligned group to the widest width of the pass. The column count is how
            /// many density 0.5 diameters fit in alignMathWidth, at least 1 and at most the group's
            /// unit count, and the rows follow from it. Example: alignMathWidth 8, diameter 2 and
            /// 10 units give 4 columns and ceil(10 / 4) = 3 rows. At a current diameter of 1.5 the
            /// depth is 4.5, while the width is alignWidth.
            /// </summary>
            public static void UpdateAlignSource(ref FormationMathContext context)
            {
                var diameter = context.radiusData.GetDiameter(0.5f);
                var formationData = context.formationData;
                var remainder = (int)math.floor(context.alignMathWidth / diameter);
                var alignX = math.min(math.max(1, remainder), formationData.unitCount);
                if (alignX != formationData.alignUniformSize.x)
                {
                    context.hasFormationChanges = true;
                }

                formationData.alignUniformSize.x = alignX;
                formationData.alignUniformSize.y = (formationData.unitCount > alignX) ? (int)math.ceil((float)formationData.unitCount / alignX) : 1;

                var alignDiameter = context.radiusData.GetDiameter(context.formationDensity);
                formationData.alignWorldSize.x = context.alignWidth;
                formationData.alignWorldSize.y = formationData.alignUniformSize.y * alignDiameter;

                // formationData was edited as a local copy, so it is written back here.
                context.formationData = formationData;
            }

            /// <summary>
            /// Places the current group behind those already placed. Its centre is half its own
            /// depth plus sizeCurrentOffset behind the start point, and the offset then grows by
            /// its depth. Example: start (0,5), facing (0,1), depths 4 then 6. The first centre is
            /// (0,3), the offset becomes 4, and the second centre is (0,-2), covering 5 down to -5
            /// around a target at (0,0).
            /// </summary>
            public static void UpdateFormationPosition(ref FormationMathContext context)
            {
                var offset = ((context.formationData.WorldSize.y * 0.5f) + context.sizeCurrentOffset) * context.targetData.direction;
                context.formationData.position = context.groupStartPoint - offset;
                context.sizeCurrentOffset += context.formationData.WorldSize.y; 
            }

            /// <summary>
            /// Precomputes what the slot functions need. offset is the local x of the left column's
            /// centre and the local y of the front edge. localToWorld places the rectangle at the
            /// group centre, facing the target direction.
            /// </summary>
            public static void UpdateUnitContext(ref FormationMathContext context)
            {
                var halfWorld = context.formationData.WorldSize / 2f;
                var radius = context.radiusData.GetRadius(context.formationDensity);
                var rotation = quaternion.LookRotation(context.targetData.direction.ToF3(), new float3(0f, 1f, 0f));
                var localToWorld = float4x4.TRS(context.formationData.position.ToF3(), rotation, new float3(1f));

                var processUnitContext = new ProcessUnitContext
                {
                    count = context.formationData.unitCount,
                    uniform = context.formationData.UniformSize,
                    radius = radius,
                    diameter = 2f * radius,
                    world = context.formationData.WorldSize,
                    offset = new float2(radius - halfWorld.x, halfWorld.y),
                    localToWorld = localToWorld,
                };
                context.unitContext = processUnitContext;
            }

            public static float2 GetUnitPosition(FormationMathContext context, int unitIndex)
            {
                // Works row by row: unitIndex divided by the column count is the row, and length
                // is how many units that row actually holds. length is below the column count only
                // in the last row.
                var lineIndex = (int)math.floor((float)unitIndex / context.unitContext.uniform.x);
                var count = (lineIndex + 1) * context.unitContext.uniform.x;
                var length = math.min(context.unitContext.count, count) - lineIndex * context.unitContext.uniform.x;
                var start = context.unitContext.offset;
                // A short last row is centred by shifting it by half the unused width. Example: 10
                // units, 4 columns, radius 1, width 8, depth 6. Index 9 is in row 2 with length 2,
                // and start x is -3 + (8 - 4) / 2 = -1. Local x is then -1 + 2 = 1 and local y is
                // 3 - 5 = -2.
                if (length < context.unitContext.uniform.x)
                {
                    start.x += (context.unitContext.world.x - length * context.unitContext.diameter)/2f;
                }

                var localIndex = unitIndex - lineIndex * context.unitContext.uniform.x;
                var local = start + context.unitContext.radius * new float2(2 * localIndex, -1 - (2 * lineIndex));
                
                // The local point is mapped through localToWorld and returned as a world xz pair.
                return UtilityMethods.FastMulXZ(context.unitContext.localToWorld, local);
            }
            
            /// <summary>
            /// Aligned variant: instead of packing units at diameter spacing, each row spreads its
            /// units evenly across the full width, and a row of one unit is centred.
            /// </summary>
            public static float2 GetUnitAlignPosition(FormationMathContext context, int unitIndex)
            {
                var processUnitContext = context.unitContext;
                var lineIndex = (int)math.floor((float)unitIndex / processUnitContext.uniform.x);
                var count = (lineIndex + 1) * processUnitContext.uniform.x;
                var length = math.min(processUnitContext.count, count) - lineIndex * processUnitContext.uniform.x;
                var start = context.unitContext.offset;
                var y = context.unitContext.radius * (-1 - (2 * lineIndex));
                float2 local;
                
                if (length == 1)
                {
                    local = start + new float2((processUnitContext.world.x - processUnitContext.diameter) / 2f, y);
                }
                else
                {
                    // Example: width 8, diameter 2 and three units in the row give a step of (8 -
                    // 2) / 2 = 3. With start x at 1 - 4 = -3, the local x values are -3, 0 and 3.
                    var step = (processUnitContext.world.x - processUnitContext.diameter) / (length - 1);
                    var localIndex = unitIndex - lineIndex * processUnitContext.uniform.x;
                    local = start + new float2(step * localIndex, y);
                }
                
                return UtilityMethods.FastMulXZ(processUnitContext.localToWorld, local);
            }
            
            /// <summary>
            /// Returns columns by rows for a group. A group whose size equals factor.y uses
            /// factor.x columns. Any other group scales the columns by the square root of its size
            /// ratio, clamped between 1 and its unit count, so rows and columns keep about the same
            /// ratio. Example: factor (10, 100) and 25 units give 10 * sqrt(0.25) = 5 columns and 5
            /// rows.
            /// </summary>
            private static int2 GetFormationUniformSize(FormationMathContext context, int unitCount)
            {
                if (context.formationFactor.y == unitCount)
                {
                    return new int2(context.formationFactor.x, (int)math.ceil((float)unitCount / context.formationFactor.x));
                }

                var x = (int)math.ceil(math.clamp(context.formationFactor.x * math.sqrt((float)unitCount/context.formationFactor.y), 1f, unitCount));
                var y = (int)math.ceil((float)unitCount / x);
                return new int2(x, y);
            }
        }
        
        /// <summary>
        /// Single-threaded job that turns the pushed units into per-group rectangles and a placed,
        /// oriented target.
        /// </summary>
        [BurstCompile]
        private struct PrepareJob : IJob
        {
            [ReadOnly] private Settings _settings;
            [ReadOnly] private GlobalMap _globalMap;
            [ReadOnly] private NativeCounter _unitCounter;
            [ReadOnly] private NativeArray<int> _priorityMap;
            [ReadOnly] private NativeFloatCounter _xCentroidCounter;
            [ReadOnly] private NativeFloatCounter _yCentroidCounter;
            [ReadOnly] private NativeParallelHashSet<int> _objectHasSet;
            [ReadOnly] private NativeParallelHashSet<int> _alignUnitHashSet;
            [ReadOnly] private NativeParallelHashMap<int, FormationRadiusData> _unitRadiusMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, FormationUnitItem> _formationUnits;
            /// <summary>
            /// Column factor and density live in the shared formation container. They are read at
            /// the start of Execute and written back at the end, so the next run starts from the
            /// values this run left.
            /// </summary>
            private NativeReference<int2> _formationFactor;
            private NativeReference<float> _formationDensity;
            private NativeReference<TargetData> _targetData;
            private NativeParallelHashMap<int, FormationData> _formationData;
            /// <summary>
            /// Filled here with every group id; the parallel unit job uses its final length.
            /// </summary>
            [WriteOnly] private NativeList<int> _objectIdDefer;

            /// <summary>
            /// Takes a read dependency on the friendly global map and a write dependency on the
            /// formation container, which this job changes. It then registers the new handle for
            /// both, so other users of those containers wait for it.
            /// </summary>
            public static JobHandle Schedule(SystemBase system, NativeFormationUtility utility, JobHandle jobHandle)
            {
                var globalMap = system.GetSingleton<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>().Container;
                var container = system.GetSingleton<Components.SharedContainerSingletons.FormationEnvironmentSingleton>().Container;
                var job = new PrepareJob
                {
                    _settings = utility._settings,
                    _globalMap = globalMap,
                    _unitCounter = utility._unitCounter,
                    _priorityMap = container.PriorityMap,
                    _xCentroidCounter = utility._xCentroidCounter,
                    _yCentroidCounter = utility._yCentroidCounter,
                    _objectHasSet = utility._objectHasSet,
                    _unitRadiusMap = container.UnitRadiusMap,
                    _alignUnitHashSet = container.AlignUnitHashSet,
                    _formationUnits = utility._formationUnits,
                    _formationFactor = container.FormationFactor,
                    _formationDensity = container.FormationDensity,
                    _targetData = utility._targetData,
                    _formationData = utility._formationData,
                    _objectIdDefer = utility._objectIdDefer,
                };
                jobHandle = SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(system, jobHandle);
                jobHandle = SharedNativeContainersUtility.GetWriteDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                jobHandle = job.Schedule(jobHandle);
                SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.GlobalMapFriendlySingleton>(system, jobHandle);
                SharedNativeContainersUtility.AddWriteDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                return jobHandle;
            }
            
            /// <summary>
            /// Group data is always collected, but sizing and positioning run only when the target
            /// has an area. The factor, density and target are written back in every case.
            /// </summary>
            public void Execute()
            {
                var context = new FormationMathContext
                {
                    formationFactor = _formationFactor.Value,
                    formationDensity = _formationDensity.Value,
                    targetData = _targetData.Value,
                    settings = _settings,
                };
                
                PrepareTargetData(ref context);
                PrepareFormationData(ref context);

                if (context.targetData.areaId >= 0)
                {
                    ProcessFormationDataSize(ref context);
                    if (context.hasAlignGroups)
                    {
                        ProcessAlignSources(ref context);
                    }

                    UpdateDensityAndFactor(ref context);
                    UpdateFormationPositions(context);
                }
                
                _formationFactor.Value = context.formationFactor;
                _formationDensity.Value = context.formationDensity;
                _targetData.Value = context.targetData;
            }

            /// <summary>
            /// Выравнивание точки клика по поверхности
            /// </summary>
            private void PrepareTargetData(ref FormationMathContext context)
            {
                // Without an area, the facing and the matrix are left unchanged.
                if (!FormationMath.AlignTargetPosition(_globalMap, ref context))
                {
                    return;
                }

                // Если направление "строя" не задано в настройках, то высчитываем центроид, который будет,
                // направлять строй ровно по центру цели, когда мы двигаем юнитов
                if (!_settings.hasDirection)
                {
                    var x = _xCentroidCounter.Count;
                    var y = _yCentroidCounter.Count;
                    FormationMath.UpdateCentroidDirection(ref context, x, y, _unitCounter.Count);
                }
                
                // Обновляем матрицу для дальнейшей обработки позиции юнитов последним
                FormationMath.UpdateWorldToLocal(ref context);
            }

            /// <summary>
            /// Сбор информации для формации из рассчетов полученных с каждго юнита
            /// </summary>
            private void PrepareFormationData(ref FormationMathContext context)
            {
                // Builds one FormationData per distinct group, holding only its unit count and
                // whether it is aligned. The largest group's size is kept for width steps.
                context.maxGroupUnitCount = 0;
                var objectHasSetEnumerator = _objectHasSet.GetEnumerator();
                while (objectHasSetEnumerator.MoveNext())
                {
                    var objectId = objectHasSetEnumerator.Current;
                    var unitCount = _formationUnits.CountValuesForKey(objectId);
                    var formationData = new FormationData
                    {
                        unitCount = unitCount,
                        hasAlign = _alignUnitHashSet.Contains(objectId)
                    };
                    
                    context.maxGroupUnitCount = math.max(context.maxGroupUnitCount, formationData.unitCount);
                    
                    if (formationData.hasAlign)
                    {
                        context.hasAlignGroups = true;
                    }

                    // The id order follows the hash set's enumeration; the unit job handles each
                    // id on its own.
                    _objectIdDefer.Add(objectId);
                    _formationData.Add(objectId, formationData);
                }

                objectHasSetEnumerator.Dispose();
            }
            
            /// <summary>
            /// One sizing pass over every group. The running maxima and the change flag are reset
            /// first, because UpdateFormationDataSize only ever raises them. The total depth
            /// collects non-aligned groups here and aligned ones in ProcessAlignSources, which
            /// needs this pass to finish first to know the widest width.
            /// </summary>
            private void ProcessFormationDataSize(ref FormationMathContext context)
            {
                context.alignWidth = 0f;
                context.alignMathWidth = 0f;
                context.totalFormationSize = 0f;
                context.hasFormationChanges = false;
                var objectHasSetEnumerator = _objectHasSet.GetEnumerator();
                while (objectHasSetEnumerator.MoveNext())
                {
                    var objectId = objectHasSetEnumerator.Current;
                    context.formationData = _formationData[objectId];
                    context.radiusData = _unitRadiusMap[objectId];
                    FormationMath.UpdateFormationDataSize(ref context);
                    if (!context.formationData.hasAlign)
                    {
                        context.totalFormationSize += context.formationData.worldSize.y;
                    }

                    _formationData[objectId] = context.formationData;
                }

                objectHasSetEnumerator.Dispose();
            }

            /// <summary>
            /// Second pass, for aligned groups only, run once all widths are known.
            /// </summary>
            private void ProcessAlignSources(ref FormationMathContext context)
            {
                var objectHasSetEnumerator = _objectHasSet.GetEnumerator();
                while (objectHasSetEnumerator.MoveNext())
                {
                    var objectId = objectHasSetEnumerator.Current;
                    context.formationData = _formationData[objectId];
                    if (!context.formationData.hasAlign)
                    {
                        continue;
                    }
                    
                    context.radiusData = _unitRadiusMap[objectId];
                    FormationMath.UpdateAlignSource(ref context);
                    context.totalFormationSize += context.formationData.WorldSize.y;
                    _formationData[objectId] = context.formationData;
                }
                
                objectHasSetEnumerator.Dispose();
            }

            /// <summary>
            /// Nothing happens unless a change was requested and the largest group has more than
            /// one unit. A density change, or any change without aligned groups, is applied once. A
            /// width step with aligned groups is repeated, re-sizing every group each time, until
            /// some group's column count actually changes. An aligned group's columns come from the
            /// shared width, so a single step can leave every grid as it was.
            /// </summary>
            private void UpdateDensityAndFactor(ref FormationMathContext context)
            {
                if (!context.settings.HasChanges || context.maxGroupUnitCount <= 1)
                {
                    return;
                }

                if (!context.hasAlignGroups || !context.settings.updateFormationFactor)
                {
                    FormationMath.UpdateDensityAndFactor(ref context);
                    return;
                }
                
                // The counter limits the loop to maxGroupUnitCount - 1 steps, for example 4 steps
                // for a largest group of 5 units, so the loop ends even if no step changes a grid.
                var proceedCounter = 1;
                context.hasFormationChanges = false;

                while (!context.hasFormationChanges && proceedCounter < context.maxGroupUnitCount)
                {
                    proceedCounter++;
                    FormationMath.UpdateDensityAndFactor(ref context);
                    ProcessFormationDataSize(ref context);
                    ProcessAlignSources(ref context);
                }
            }
            
            /// <summary>
            /// Takes the context by value; only the per-group positions written into _formationData
            /// leave this method. Groups are stacked in priority map order, the first id present
            /// sitting closest to the start point. Ids with no group in this command are skipped.
            /// </summary>
            private void UpdateFormationPositions(FormationMathContext context)
            {
                FormationMath.UpdateGroupStartPoint(ref context, context.totalFormationSize);
                context.sizeCurrentOffset = 0f;
                for (var i = 0; i < _priorityMap.Length; i++)
                {
                    var objectId = _priorityMap[i];
                    if (!_formationData.ContainsKey(objectId))
                    {
                        continue;
                    }
                    
                    context.formationData = _formationData[objectId];
                    FormationMath.UpdateFormationPosition(ref context);
                    _formationData[objectId] = context.formationData;
                }
            }
        }

        /// <summary>
        /// Parallel job with one index per group id; it places that group's units into its grid
        /// slots.
        /// </summary>
        [BurstCompile]
        internal struct ProcessUnitPositionJob : IJobParallelForDefer
        {
            [ReadOnly] private NativeArray<int> _objectIdDefer;
            [ReadOnly] private NativeReference<TargetData> _targetData;
            [ReadOnly] private NativeReference<float> _formationDensity;
            [ReadOnly] private NativeParallelHashMap<int, FormationData> _formationData;
            [ReadOnly] private NativeParallelHashMap<int, FormationRadiusData> _unitRadiusMap;
            [ReadOnly] private NativeParallelMultiHashMap<int, FormationUnitItem> _formationUnits;
            [WriteOnly] private NativeParallelHashMap<Entity, float2>.ParallelWriter _unitResultMap;

            public static JobHandle ScheduleParallel(SystemBase system, NativeFormationUtility utility,
                JobHandle jobHandle)
            {
                var container = system.GetSingleton<Components.SharedContainerSingletons.FormationEnvironmentSingleton>().Container;
                var processUnitPositionJob = new ProcessUnitPositionJob
                {
                    _objectIdDefer = utility._objectIdDefer.AsDeferredJobArray(),
                    _targetData = utility._targetData,
                    _formationDensity = container.FormationDensity,
                    _formationData = utility._formationData,
                    _unitRadiusMap = container.UnitRadiusMap,
                    _formationUnits = utility._formationUnits,
                    _unitResultMap = utility._unitResultMap.AsParallelWriter()
                };
                jobHandle = SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                // Batch size 1, with a length read from _objectIdDefer when the job starts, after
                // PrepareJob has filled it.
                jobHandle = processUnitPositionJob.Schedule(utility._objectIdDefer, 1, jobHandle);
                SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                return jobHandle;
            }
            
            /// <summary>
            /// Collects the group's units in target-local coordinates, sorts them into rows, builds
            /// the slot context, then gives the i-th sorted unit the i-th slot. The list holds
            /// exactly formationData.unitCount items, because both counts come from the same multi
            /// map key.
            /// </summary>
            public void Execute(int index)
            {
                if (_targetData.Value.areaId < 0)
                {
                    return;
                }
                
                var objectId = _objectIdDefer[index];
                var unitList = new NativeList<FormationUnitItem>(32, Allocator.Temp);
                FillUnitList(objectId, unitList);
                SortingUnits(objectId, unitList);
                
                // Only the fields that UpdateUnitContext and the slot functions read are filled;
                // the density is the value PrepareJob has just written back.
                var context = new FormationMathContext
                {
                    formationDensity = _formationDensity.Value,
                    targetData = _targetData.Value,
                    formationData = _formationData[objectId],
                    radiusData = _unitRadiusMap[objectId]
                };
                FormationMath.UpdateUnitContext(ref context);

                for (var i = 0; i < context.formationData.unitCount; i++)
                {
                    var unit = unitList[i].UnitEntity;
                    var position = context.formationData.hasAlign
                        ? FormationMath.GetUnitAlignPosition(context, i)
                        : FormationMath.GetUnitPosition(context, i);
                    
                    // TryAdd keeps the first position if an entity already has one.
                    _unitResultMap.TryAdd(unit, position);
                }
            }

            /// <summary>
            /// Works on copies of the stored items: each world position is moved into the target's
            /// local frame, with local z stored in distance.x and local x in distance.y. The multi
            /// map itself is not changed.
            /// </summary>
            private void FillUnitList(int objectId, NativeList<FormationUnitItem> unitList)
            {
                var targetData = _targetData.Value;
                var split = _formationUnits.GetValuesForKey(objectId);
                while (split.MoveNext())
                {
                    var unit = split.Current;
                    unit.distance = math.mul(targetData.worldToLocal, new float4(unit.distance.ToF3(), 1f)).zx;
                    unitList.Add(unit);
                }
                
                split.Dispose();
            }
            
            /// <summary>
            /// Orders units so that slot order follows their spread around the target. The first
            /// sort puts the largest distance.x first, breaking ties by smaller distance.y, so each
            /// block of UniformSize.x items forms one row. Each row is then sorted on its own by
            /// distance.y, ascending. The last row may be shorter, hence the min on its end index.
            /// </summary>
            private void SortingUnits(int objectId, NativeList<FormationUnitItem> unitList)
            {
                var array = unitList.AsArray();
                var formationData = _formationData[objectId];
                array.Sort(new FormationUnitComparer());
                for (var i = 0; i < formationData.UniformSize.y; i++)
                {
                    var start = formationData.UniformSize.x * i;
                    var end = math.min(start + formationData.UniformSize.x, formationData.unitCount);
                    array.GetSubArray(start, end - start).Sort(new FormationLineComparer());
                }
            }
        }
        
        /// <summary>
        /// Creates one cursor entity per key in DefaultUnitMap and tags it with that key as its
        /// priority. The colour components are added empty and filled by the cursor jobs.
        /// </summary>
        [BurstCompile]
        private struct InitializeFormationViewJob : IJob
        {
            [ReadOnly] private Entity _prefab;
            [ReadOnly] private NativeParallelHashMap<int, FormationGroupObject> _unitMap;
            [WriteOnly] private EntityCommandBuffer _changeEcb;
            
            public static JobHandle Schedule(SystemBase system, EntityCommandBuffer changeEcb, JobHandle jobHandle)
            {
                var gameSettings = system.GetSingleton<Components.SingletonComponents.CurrentSettingsSingleton>().globalSettings.data;
                var prefabsMap = system.GetSingleton<Components.SingletonComponents.PrefabsMapSingleton>().prefabsMap;
                var container = system.GetSingleton<Components.SharedContainerSingletons.FormationEnvironmentSingleton>().Container;
                var job = new InitializeFormationViewJob
                {
                    _prefab = prefabsMap[gameSettings.formationGroundView],
                    _unitMap = container.DefaultUnitMap,
                    _changeEcb = changeEcb,
                };
                jobHandle = SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                jobHandle = job.Schedule(jobHandle);
                SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                return jobHandle;
            }
            
            public void Execute()
            {
                foreach (var kv in _unitMap)
                {
                    var priority = kv.Key;
                    var instance = _changeEcb.Instantiate(_prefab);

                    _changeEcb.AddComponent(instance, new Components.FormationViewPriority
                    {
                        priority = priority
                    });
                    _changeEcb.AddComponent<Components.FormationViewMainColor>(instance);
                    _changeEcb.AddComponent<Components.FormationViewBackColor>(instance);
                }
            }
        }
        
        /// <summary>
        /// Updates each cursor entity in the query, chunk by chunk. A cursor whose priority matches
        /// a group id in this command gets colours, scale, grid parameters, pose and draw
        /// parameters. Any other cursor gets zeroed parameters and a zero scale. The chunk index
        /// serves as the sort key for the parallel command buffer.
        /// </summary>
        [BurstCompile]
        internal struct ShowFormationCursorJob : IJobEntityBatch
        {
            [ReadOnly] private bool _isAnimated;
            [ReadOnly] private float4 _mainColor;
            [ReadOnly] private float4 _backColor;
            [ReadOnly] private quaternion _rotationQuaternion;
            [ReadOnly] private NativeReference<float> _formationDensity;
            [ReadOnly] private NativeReference<TargetData> _targetData;
            [ReadOnly] private NativeParallelHashMap<int, FormationData> _formationData;
            [ReadOnly] private NativeParallelHashMap<int, FormationRadiusData> _unitRadiusMap;
            [ReadOnly] private EntityTypeHandle _entityType;
            [ReadOnly] private ComponentTypeHandle<Components.FormationViewPriority> _formationViewPriority;
            [WriteOnly] private EntityCommandBuffer.ParallelWriter _changeEcb;

            public static JobHandle ScheduleParallel(SystemBase system, NativeFormationUtility utility, EntityCommandBuffer.ParallelWriter changeEcb, JobHandle jobHandle)
            {
                var container = system.GetSingleton<Components.SharedContainerSingletons.FormationEnvironmentSingleton>().Container;
                var job = new ShowFormationCursorJob
                {
                    _isAnimated = !utility._settings.isViewOnly,
                    _mainColor = utility.GetMainColor(),
                    _backColor = utility.GetBackColor(),
                    _rotationQuaternion = quaternion.Euler(math.radians(90f), math.radians(0f), math.radians(0f)),
                    _formationDensity = container.FormationDensity,
                    _targetData = utility._targetData,
                    _formationData = utility._formationData,
                    _unitRadiusMap = container.UnitRadiusMap,
                    _entityType = system.GetEntityTypeHandle(),
                    _formationViewPriority = system.GetComponentTypeHandle<Components.FormationViewPriority>(true),
                    _changeEcb = changeEcb,
                };
                jobHandle = SharedNativeContainersUtility.GetReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                jobHandle = job.ScheduleParallel(utility._initializeData.DrawCursorQueue, jobHandle);
                SharedNativeContainersUtility.AddReadDependency<Components.SharedContainerSingletons.FormationEnvironmentSingleton>(system, jobHandle);
                return jobHandle;
            }
            
            public void Execute(ArchetypeChunk chunk, int chunkIndex)
            {
                if (_targetData.Value.areaId < 0)
                {
                    return;
                }
                
                var entityArray = chunk.GetNativeArray(_entityType);
                var priorityArray = chunk.GetNativeArray(_formationViewPriority);
                for (var i = 0; i < entityArray.Length; i++)
                {
                    var entity = entityArray[i];
                    var priority = priorityArray[i].priority;
                    if (!_formationData.ContainsKey(priority))
                    {
                        _changeEcb.SetComponent(chunkIndex, entity, new Components.FormationViewParameters());
                        _changeEcb.SetComponent(chunkIndex, entity, new NonUniformScale());
                        continue;
                    }

                    var formationData = _formationData[priority];
                    // worldX is the unit count of the last row, with a full row reported as the
                    // column count: 10 units in 4 columns give 2, and 8 units give 4.
                    var worldX = formationData.unitCount % formationData.UniformSize.x;
                    worldX = worldX == 0 ? formationData.UniformSize.x : worldX;
                    _changeEcb.SetComponent(chunkIndex, entity, new Components.FormationViewMainColor { Value = _mainColor });
                    _changeEcb.SetComponent(chunkIndex, entity, new Components.FormationViewBackColor { Value = _backColor });
                    _changeEcb.SetComponent(chunkIndex, entity, new NonUniformScale
                    {
                        Value = new float3(formationData.WorldSize.x, formationData.WorldSize.y, 1f)
                    });
                    // Fourth component: for an aligned group, the unit diameter as a fraction of
                    // the rectangle width; otherwise 0.
                    _changeEcb.SetComponent(chunkIndex, entity, new Components.FormationViewParameters
                    {
                        Value = new float4(formationData.UniformSize, worldX, formationData.hasAlign ? 2f * formationData.unitRadius / formationData.WorldSize.x : 0f),
                    });
                    
                    // The facing rotation is combined with a 90 degree turn about X, which is
                    // applied first.
                    var rotation = quaternion.LookRotationSafe(_targetData.Value.direction.ToF3(), float2.zero.ToF3(1f));
                    _changeEcb.SetComponent(chunkIndex, entity, new Translation
                    {
                        Value = formationData.position.ToF3(0.1f)
                    });
                    _changeEcb.SetComponent(chunkIndex, entity, new Rotation
                    {
                        Value = math.mul(rotation, _rotationQuaternion)
                    });

                    // The group id also serves as the key into the radius map. View radius and
                    // border are measured in units of the current diameter and clamped to 0..0.5;
                    // for example, a view radius of 0.4 with diameter 2 gives 0.2.
                    var radiusData = _unitRadiusMap[priority];
                    var diameter = radiusData.GetDiameter(_formationDensity.Value);
                    var viewRadius = math.clamp(radiusData.formationViewRadius / diameter, 0f, 0.5f);
                    var viewBorder = math.clamp(radiusData.formationViewBorder / diameter, 0f, 0.5f);
                    _changeEcb.SetComponent(chunkIndex, entity, new Components.FormationDrawParameters
                    {
                        Value = new float4(viewRadius, 1f, viewBorder, 1f)
                    });
                    
                    // The animation tag is added only when units are actually being placed.
                    if (_isAnimated)
                    {
                        _changeEcb.AddComponent<Components.FormationViewAnimated>(chunkIndex, entity);
                    }
                }
            }
        }
        
        /// <summary>
        /// Places the single arrow entity ahead of all groups and gives it the command's colours.
        /// </summary>
        [BurstCompile]
        private struct ShowFormationCursorArrowJob : IJob
        {
            [ReadOnly] private float4 _mainColor;
            [ReadOnly] private float4 _backColor;
            [ReadOnly] private Entity _arrowEntity;
            [ReadOnly] private quaternion _rotationQuaternion;
            [ReadOnly] private NativeReference<TargetData> _targetData;
            [ReadOnly] private NativeParallelHashMap<int, FormationData> _formationData;
            [WriteOnly] private EntityCommandBuffer _ecb;

            public static JobHandle Schedule(SystemBase system, NativeFormationUtility utility, EntityCommandBuffer changeEcb, JobHandle jobHandle)
            {
                var job = new ShowFormationCursorArrowJob
                {
                    _mainColor = utility.GetMainColor(),
                    _backColor = utility.GetBackColor(),
                    _arrowEntity = system.GetSingletonEntity<Components.FormationArrowData>(),
                    _rotationQuaternion = quaternion.Euler(math.radians(90f), math.radians(0f), math.radians(0f)),
                    _targetData = utility._targetData,
                    _formationData = utility._formationData,
                    _ecb = changeEcb,
                };
                return job.Schedule(jobHandle);
            }
            
            public void Execute()
            {
                if (_targetData.Value.areaId < 0)
                {
                    return;
                }

                // Sums the depth of every group in this command, aligned or not.
                var groupWidth = 0f;
                foreach (var data in _formationData)
                {
                    groupWidth += data.Value.WorldSize.y;
                }
                
                var position = _targetData.Value.position;
                var direction = _targetData.Value.direction;
                // The arrow sits 2 units beyond the group start point: target plus direction times
                // (2 + total / 2). Example: target (0,0), facing (0,1) and a total depth of 10
                // give (0,7).
                var arrowPosition = math.mad(direction, 2f + (groupWidth/2f), position);
                var rotation = quaternion.LookRotationSafe(direction.ToF3(), float2.zero.ToF3(1f));
                _ecb.SetComponent(_arrowEntity, new Translation
                {
                    Value = arrowPosition.ToF3(0.1f)
                });
                _ecb.SetComponent(_arrowEntity, new Rotation
                {
                    Value = math.mul(rotation, _rotationQuaternion)
                });
                _ecb.SetComponent(_arrowEntity, new Components.FormationViewMainColor
                {
                    Value = _mainColor
                });
                _ecb.SetComponent(_arrowEntity, new Components.FormationViewBackColor
                {
                    Value = _backColor
                });
                // Value is set to 1 on each run with a valid target.
                _ecb.SetComponent(_arrowEntity, new Components.FormationArrowData
                {
                    Value = 1f
                });
            }
        }
        
        /// <summary>
        /// One pushed unit. distance first holds the unit's world position and, in FillUnitList's
        /// copies, its target-local coordinates.
        /// </summary>
        [Serializable]
        private struct FormationUnitItem
        {
            public float2 distance;
            public Entity UnitEntity;

            public FormationUnitItem(Entity unitEntity, float2 distance)
            {
                this.distance = distance;
                UnitEntity = unitEntity;
            }
        }

        /// <summary>
        /// Row split order: largest distance.x first, then smaller distance.y first.
        /// </summary>
        private struct FormationUnitComparer : IComparer<FormationUnitItem>
        {
            public int Compare(FormationUnitItem x, FormationUnitItem y)
            {
                var cmp = x.distance.x.CompareTo(y.distance.x) * -1;
                if (cmp != 0)
                {
                    return cmp;
                }

                return x.distance.y.CompareTo(y.distance.y);
            }
        }
        
        /// <summary>
        /// Order within a row: smaller distance.y first, then larger distance.x.
        /// </summary>
        private struct FormationLineComparer : IComparer<FormationUnitItem>
        {
            public int Compare(FormationUnitItem x, FormationUnitItem y)
            {
                var cmp = x.distance.y.CompareTo(y.distance.y);
                if (cmp != 0)
                {
                    return cmp;
                }

                return x.distance.x.CompareTo(y.distance.x) * -1;
            }
        }

        /// <summary>
        /// Scratch state passed by reference through FormationMath. The group-level fields
        /// (formationData, radiusData, unitContext) are replaced for each group, while the
        /// accumulators keep their values across the groups of a pass.
        /// </summary>
        [Serializable]
        public struct FormationMathContext
        {
            /// <summary>
            /// Set when any group of the command is aligned; decides whether ProcessAlignSources
            /// runs.
            /// </summary>
            public bool hasAlignGroups;
            /// <summary>
            /// Raised by the sizing steps when a group's column count differs from the stored one;
            /// it ends the width-step loop.
            /// </summary>
            public bool hasFormationChanges;
            /// <summary>
            /// Unit count of the largest group, used as factor.y for width steps.
            /// </summary>
            public int maxGroupUnitCount;
            /// <summary>
            /// Depth of all groups stacked together, used to find the group start point.
            /// </summary>
            public float totalFormationSize;
            public float alignWidth;
            public float alignMathWidth;
            public int2 formationFactor;
            public float formationDensity;
            /// <summary>
            /// Depth already taken by the groups placed before the current one.
            /// </summary>
            public float sizeCurrentOffset;
            /// <summary>
            /// Point half the total depth ahead of the target, from which groups are stacked
            /// backward.
            /// </summary>
            public float2 groupStartPoint;
            public Settings settings;
            public TargetData targetData;
            public FormationData formationData;
            public ProcessUnitContext unitContext;
            public FormationRadiusData radiusData;
        }

        [Serializable]
        public struct InitializeData
        {
            /// <summary>
            /// Initial capacity for the per-group containers and for the two per-unit maps.
            /// </summary>
            public int maxUnitTypeCount;
            public float4 mainMoveColor;
            public float4 backMoveColor;
            public float4 mainAttackColor;
            public float4 backAttackColor;
            /// <summary>
            /// Query whose entities ShowFormationCursorJob updates.
            /// </summary>
            public EntityQuery DrawCursorQueue;
        }

        /// <summary>
        /// Per-group values derived once by UpdateUnitContext, so each slot is computed from its
        /// index alone.
        /// </summary>
        [Serializable]
        public struct ProcessUnitContext
        {
            public int count;
            public int2 uniform;
            public float radius;
            public float diameter;
            public float2 world;
            /// <summary>
            /// Local x of the left column's centre and local y of the front edge.
            /// </summary>
            public float2 offset;
            public float4x4 localToWorld;
        }

        [Serializable]
        public struct TargetData
        {
            /// <summary>
            /// Set by UpdateWorldToLocal; in the jobs, only FillUnitList reads it.
            /// </summary>
            public float4x4 worldToLocal;
            public float2 position;
            public float2 direction;
            /// <summary>
            /// Negative when the target has not been placed in any map area.
            /// </summary>
            public int areaId;
        }
    }
}
