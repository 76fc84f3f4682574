/*
 * Works out, cell by cell, where the current construction mode may place a building and writes the
 * result into a shared per-cell flag grid. It then checks the footprint under the cursor, tints
 * the preview and manages wall-merge helper entities. FillAllowedCellJob runs once per uniform
 * cell index and, depending on the mode, adds Allowed, Blocked, Wall or Building flags from the
 * global map flags and the building cache. FillConstructionCellJob reads those flags over the
 * current bound, marks the bound as Target and writes one yes/no into _constructionIsAllowed.
 * SetBuildingColorJob reads that answer and _resourceEnough to pick the preview colour, while
 * ClearBuildingMergeJob and UpdateBuildingMergeJob undo and rebuild merge entities through command
 * buffers that are played back at once.
 */
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using Components.Structs;
using static ScriptableObjectDefinitions.MissionConfiguration;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using SharedContainerSingletons = Components.SharedContainerSingletons;

namespace Systems.ConstructionSystems {
	/// <summary>
	/// System for process construction of buildings
	/// </summary>
	public partial class ConstructionSystem : SystemBaseSimulation {

		/// <summary>
		/// Per-cell job over the uniform grid: each Execute call gets one uniform index and may add
		/// flags to that cell or, for restricted placement, to neighbouring cells as well.
		/// </summary>
		[BurstCompile]
		private struct FillAllowedCellJob : IJobFor {
			
			[ReadOnly] private ConstructionModeType _modeType;
			[ReadOnly] private SectionBuildingData _sectionBuildingData;
			/// <summary>
			/// Maps object ids to prefab entities; IsSectionAllowed uses it to step one level
			/// further along the next-level chain.
			/// </summary>
			[ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
			/// <summary>
			/// Holds building entities; _boundLayout maps a uniform index to a slot in this cache.
			/// </summary>
			[ReadOnly] private NativeIndexedList<Entity> _cache;
			/// <summary>
			/// Besides the slot lookup, gives each building's bound, and its Space converts between
			/// uniform indices and local int2 positions.
			/// </summary>
			[ReadOnly] private NativeUniformBoundLayout _boundLayout;
			[ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
			[ReadOnly] private ComponentDataFromEntity<NextLevelBase> _nextLevelBase;
			[ReadOnly] private ComponentDataFromEntity<WallMerge> _wallMerge;
			[ReadOnly] private ComponentDataFromEntity<GateBase> _gateBase;
			[ReadOnly] private ComponentDataFromEntity<InUpgrade> _inUpgrade;
			[ReadOnly] private ComponentDataFromEntity<InConstruction> _inBuild;
			[ReadOnly] private ComponentDataFromEntity<DelayedDestroy> _delayedDestroy;
			[ReadOnly] private BuildingBaseData _buildingBaseData;
			[ReadOnly] private GameFaction _faction;
			[ReadOnly] private GlobalMap _globalMap;
			/// <summary>
			/// Writes go to indices other than the one being executed (the side bounds in
			/// restricted placement), which this attribute permits. The same container belongs to
			/// the system and is read later by FillConstructionCellJob and UpdateBuildingMergeJob.
			/// </summary>
			[NativeDisableParallelForRestriction] private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
			
			/// <summary>
			/// Gathers everything the job reads from the system and its singletons; every component
			/// lookup is requested read-only.
			/// </summary>
			public static FillAllowedCellJob GetJob(ConstructionSystem system, BuildingBaseData buildingBaseData) {
				// Called for both shared singletons before GetSingleton fetches their containers,
				// so the job copies the cache and friendly global map only after that point.
				SharedNativeContainersUtility.CompleteDependencies<SharedContainerSingletons.BuildingCacheSingleton>(system);
				SharedNativeContainersUtility.CompleteDependencies<SharedContainerSingletons.GlobalMapFriendlySingleton>(system);
				BuildingCacheContainer cacheContainer = system.GetSingleton<SharedContainerSingletons.BuildingCacheSingleton>().Container;
				GlobalMap globalMap = system.GetSingleton<SharedContainerSingletons.GlobalMapFriendlySingleton>().Container;
				return new FillAllowedCellJob {
					_modeType = system._modeType,
					_sectionBuildingData = system._sectionBuildData.SectionItemsObjectIds,
					_prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
					_cache = cacheContainer.Cache,
					_boundLayout = cacheContainer.BoundLayout,
					_globalMap = globalMap,
					_sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
					_nextLevelBase = system.GetComponentDataFromEntity<NextLevelBase>(true),
					_wallMerge = system.GetComponentDataFromEntity<WallMerge>(true),
					_gateBase = system.GetComponentDataFromEntity<GateBase>(true),
					_inUpgrade = system.GetComponentDataFromEntity<InUpgrade>(true),
					_inBuild = system.GetComponentDataFromEntity<InConstruction>(true),
					_delayedDestroy = system.GetComponentDataFromEntity<DelayedDestroy>(true),
					_buildingBaseData = buildingBaseData,
					_cellFlags = system._cellFlags,
					_faction = system.GetSingleton<CurrentSettingsSingleton>().missionConfiguration.faction
				};
			}

			/// <summary>
			/// Dispatches on the construction mode; Single, Farm and Traps share the plain walkable
			/// check, and a mode not listed here, such as PlacementCells, adds no flags in this
			/// job.
			/// </summary>
			public void Execute(int uniformIndex) {
				switch (_modeType) {
					case ConstructionModeType.Single:
					case ConstructionModeType.Farm:
					case ConstructionModeType.Traps:
						CheckSingleAvailable(uniformIndex);
						return;
					
					case ConstructionModeType.RestrictedPlacement:
						CheckRestrictedCellsAvailable(uniformIndex);
						return;
					
					case ConstructionModeType.Tower:
						CheckTowerAvailable(uniformIndex);
						return;
					
					case ConstructionModeType.Section:
						IsSectionAllowed(uniformIndex);
						return;
				}
			}
			
			/// <summary>
			/// Сheck if in the target position now nothing is built
			/// </summary>
			private void CheckSingleAvailable(int uniformIndex) {
				// Also fails for Forbidden cells, mineral deposits and, for the Undead faction,
				// uncursed cells, because HasGlobalFlag folds those rules in.
				if (!HasGlobalFlag(uniformIndex, GlobalMapCellFlags.Walkable)) {
					return;
				}
				_cellFlags.Add(uniformIndex, ConstructionCellType.Allowed);
			}
		
			/// <summary>
			/// Check that now in any restricted cell of construction have not building 
			/// </summary>
			private void CheckRestrictedCellsAvailable(int uniformIndex) {
				// The anchor cell itself must carry the building's restricted flag before any line
				// or side is examined.
				GlobalMapCellFlags restrictedFlag = _buildingBaseData.restrictedFlag;
				if (!HasGlobalFlag(uniformIndex, restrictedFlag)) {
					return;
				}
				
				// restrictedLength counts cells past the anchor along the restricted edge, and
				// sideDepth how far the building reaches away from that edge. Example: length 3,
				// width 2, side Left gives restrictedLength 2 and sideDepth 2. Any other side
				// value leaves both at zero.
				int restrictedLength = 0;
				int sideDepth = 0;
				switch (_buildingBaseData.restrictedSide) {
					case LookOrientation.Left:
					case LookOrientation.Right:
						restrictedLength = _buildingBaseData.length - 1;
						sideDepth = _buildingBaseData.width;
						break;
					case LookOrientation.Top:
					case LookOrientation.Bottom:
						restrictedLength = _buildingBaseData.width - 1;
						sideDepth = _buildingBaseData.length;
						break;
				}
				
				// Two orientations are tested together: x for a horizontal run from the anchor, y
				// for a vertical run. Each drops out at its first cell without the restricted
				// flag, and the loop ends once both have failed.
				bool2 isLineAvailable = new bool2(true);
				// Example: anchor (5,5) with restrictedLength 2 tests (6,5) and (7,5) for x, and
				// (5,6) and (5,7) for y.
				int2 localPosition = _boundLayout.Space.IndexToLocal(uniformIndex);
				for (int i = 1; i <= restrictedLength; i++) {
					if (isLineAvailable.x) {
						int2 position = localPosition;
						position.x += i;
						if (!HasGlobalFlag(position, restrictedFlag)) {
							isLineAvailable.x = false;
						}
					}
					if (isLineAvailable.y) {
						int2 position = localPosition;
						position.y += i;
						if (!HasGlobalFlag(position, restrictedFlag)) {
							isLineAvailable.y = false;
						}
					}
					if (!math.any(isLineAvailable)) {
						break;
					}
				}
				
				// A surviving horizontal run gets a band of sideDepth rows checked on each side.
				// With the numbers above, the bounds are (5,3,7,4) below and (5,6,7,7) above. Each
				// side is judged on its own, so one side can be Allowed while the other is Blocked
				// or unmarked.
				if (isLineAvailable.x) {
					CheckBoundAvailable(new int4(localPosition.x, localPosition.y - sideDepth, localPosition.x + restrictedLength, localPosition.y - 1));
					CheckBoundAvailable(new int4(localPosition.x, localPosition.y + 1, localPosition.x + restrictedLength, localPosition.y + sideDepth));
				}
				// Same for a vertical run, with bands of sideDepth columns to the left and right.
				if (isLineAvailable.y) {
					CheckBoundAvailable(new int4(localPosition.x - sideDepth, localPosition.y, localPosition.x - 1, localPosition.y + restrictedLength));
					CheckBoundAvailable(new int4(localPosition.x + 1, localPosition.y, localPosition.x + sideDepth, localPosition.y + restrictedLength));
				}
			}
			
			/// <summary>
			/// Check construction bound which placed from oriented site for the building
			/// </summary>
			private void CheckBoundAvailable(int4 bound) {
				// Bounds here are built as min x, min y, max x, max y.
				UniformSpaceIterator iterator = new UniformSpaceIterator(bound);
				bool isBlocked = false;
				// The walk stops at the first problem. A cell that fails the Grass test (out of
				// space, Forbidden, mineral or uncursed for Undead included) leaves the whole
				// bound unmarked. A grass cell that is not walkable marks the whole bound Blocked,
				// and cells after it are not examined.
				while (iterator.Next(out int2 uniformPosition)) {
					if (!HasGlobalFlag(uniformPosition, GlobalMapCellFlags.Grass)) {
						return;
					}
					if (!HasGlobalFlag(uniformPosition, GlobalMapCellFlags.Walkable)) {
						isBlocked = true;
						break;
					}
				}
				
				if (isBlocked) {
					AddBlockFlags(bound);
					return;
				}
				AddAvailableFlags(bound);
			}

			/// <summary>
			/// Mark every cell of the bound as blocked
			/// </summary>
			private void AddBlockFlags(int4 bound) {
				// Flags every position of the bound as Blocked after converting it back to a
				// uniform index, including the grass cells around the blocking one.
				UniformSpaceIterator iterator = new UniformSpaceIterator(bound);
				while (iterator.Next(out int2 uniformPosition)) {
					_cellFlags.Add(_boundLayout.Space.LocalToIndex(uniformPosition), ConstructionCellType.Blocked);
				}
			}

			/// <summary>
			/// Mark every cell of the bound as allowed
			/// </summary>
			private void AddAvailableFlags(int4 bound) {
				// Reached only when every visited cell of the bound was both grass and walkable.
				UniformSpaceIterator iterator = new UniformSpaceIterator(bound);
				while (iterator.Next(out int2 uniformPosition)) {
					_cellFlags.Add(_boundLayout.Space.LocalToIndex(uniformPosition), ConstructionCellType.Allowed);
				}
			}

			/// <summary>
			/// Check if construction placed on not empty cell and is not building
			/// </summary>
			private void IsSectionAllowed(int uniformIndex) {
				// Forbidden cells are skipped before any map lookup.
				if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Forbidden)) {
					return;
				}
				
				// PlayableCellsIndexes turns the uniform index into the index used by FullCellMap
				// and Cursed.
				int playableIndex = _globalMap.PlayableCellsIndexes[uniformIndex];
				GlobalMapCellFlags globalMapFlag = _globalMap.FullCellMap[playableIndex];
				// The Undead faction may build only on cursed cells.
				if (_faction == GameFaction.Undead && !_globalMap.Cursed(playableIndex)) {
					return;
				}
				
				// A walkable cell is free ground and is allowed at once; the building checks below
				// apply only to non-walkable cells.
				if (globalMapFlag.IsAllBitSet(GlobalMapCellFlags.Walkable)) {
					_cellFlags.Add(uniformIndex, ConstructionCellType.Allowed);
					return;
				}
				
				// Non-walkable cells with no building in the layout get no flag at all.
				if (!_boundLayout.Has(uniformIndex)) {
					return;
				}
				
				// Resolves the building that occupies this cell through its bound layout slot.
				var e = _cache[_boundLayout[uniformIndex]];
				
				// Marking a wall does not end the checks, so one cell can end up with Wall,
				// Building and Allowed together.
				if (IsWallMerge(e, uniformIndex)) {
					_cellFlags.Add(uniformIndex, ConstructionCellType.Wall);
				}
				
				// Only section buildings count, and one marked for delayed destroy is ignored
				// after the Wall step.
				if (!_sectionBuilding.HasComponent(e) || _delayedDestroy.HasComponent(e)) {
					return;
				}
				
				_cellFlags.Add(uniformIndex, ConstructionCellType.Building);
				// A building still under construction or upgrade is flagged Building but cannot be
				// built over.
				if (_inBuild.HasComponent(e) || _inUpgrade.HasComponent(e)) {
					return;
				}
				
				if (!_nextLevelBase.HasComponent(e)) {
					return;
				}
				
				// The next-level id must belong to the section being placed. If it does not, the
				// prefab for that id is looked up and its own next level is tried. Example: a
				// level-1 section whose level 2 is missing from the section data but whose level-2
				// prefab points to a listed level 3 gets Allowed. No further levels are tried.
				int objectId = _nextLevelBase[e].value.Value.objectId;
				if (!_sectionBuildingData.Has(objectId)) {
					Entity prefabEntity = _prefabMap[objectId];
					if (!_nextLevelBase.HasComponent(prefabEntity)) {
						return;
					}
					
					objectId = _nextLevelBase[prefabEntity].value.Value.objectId;
					if (!_sectionBuildingData.Has(objectId)) {
						return;
					}
				}
				
				_cellFlags.Add(uniformIndex, ConstructionCellType.Allowed);
			}

			/// <summary>
			/// Check if construction placed on not empty cell and is not building
			/// </summary>
			private void CheckTowerAvailable(int uniformIndex) {
				// Same path as IsSectionAllowed, but without the Forbidden check, the construction
				// or upgrade test and the next-level matching: any section building not marked for
				// destroy makes the cell both Building and Allowed.
				int playableIndex = _globalMap.PlayableCellsIndexes[uniformIndex];
				GlobalMapCellFlags globalMapFlag = _globalMap.FullCellMap[playableIndex];
				if (_faction == GameFaction.Undead && !_globalMap.Cursed(playableIndex)) {
					return;
				}
				
				if (globalMapFlag.IsAllBitSet(GlobalMapCellFlags.Walkable)) {
					_cellFlags.Add(uniformIndex, ConstructionCellType.Allowed);
					return;
				}
				
				if (!_boundLayout.Has(uniformIndex)) {
					return;
				}
				
				var e = _cache[_boundLayout[uniformIndex]];
				
				if (IsWallMerge(e, uniformIndex)) {
					_cellFlags.Add(uniformIndex, ConstructionCellType.Wall);
				}
				
				if (!_sectionBuilding.HasComponent(e) || _delayedDestroy.HasComponent(e)) {
					return;
				}
				
				_cellFlags.Add(uniformIndex, ConstructionCellType.Building);
				_cellFlags.Add(uniformIndex, ConstructionCellType.Allowed);
			}

			/// <summary>
			/// Check some flag of target position from global cells data
			/// </summary>
			private bool HasGlobalFlag(int uniformIndex, GlobalMapCellFlags resourceCellFlag) {
				// Forbidden overrides every map flag.
				if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Forbidden)) {
					return false;
				}
				
				int playableIndex = _globalMap.PlayableCellsIndexes[uniformIndex];
				GlobalMapCellFlags mapFlag = _globalMap.FullCellMap[playableIndex];
				// A cell counts as a mineral when it has EmptySource together with a stone or iron
				// resource; such cells fail for any requested flag.
				bool hasMineral = mapFlag.IsAllBitSet(GlobalMapCellFlags.EmptySource)
				                  && (mapFlag.IsAllBitSet(GlobalMapCellFlags.StoneResource)
				                      || mapFlag.IsAllBitSet(GlobalMapCellFlags.IronResource));
				bool isFactionAllowed = _faction != GameFaction.Undead || _globalMap.Cursed(playableIndex);
				// IsAllBitSet needs every bit of the requested flag, so a combined restricted flag
				// must be fully present.
				return mapFlag.IsAllBitSet(resourceCellFlag) && !hasMineral && isFactionAllowed;
			}
			
			/// <summary>
			/// Check if the user allowed to place the object here 
			/// </summary>
			private bool HasGlobalFlag(int2 uniformPosition, GlobalMapCellFlags resourceCellFlag) {
				// Positions outside the layout space count as lacking the flag, so lines and side
				// bounds that leave the map fail.
				if (!_boundLayout.Space.IsInSpace(uniformPosition)) {
					return false;
				}
				int uniformIndex = _boundLayout.Space.LocalToIndex(uniformPosition);
				return HasGlobalFlag(uniformIndex, resourceCellFlag);
			}
		
			/// <summary>
			/// Check if the cell belongs to a mergeable wall or to a gate edge
			/// </summary>
			private bool IsWallMerge(Entity e, int uniformIndex) {
				// Walls marked for delayed destroy never count.
				if (!_wallMerge.HasComponent(e) || _delayedDestroy.HasComponent(e)) {
					return false;
				}
				// A wall that is not a gate marks every cell it occupies.
				if (!_gateBase.HasComponent(e)) {
					return true;
				}
		
				// For a gate, only cells whose x equals the bound's min or max x and whose y
				// equals its min or max y qualify, so only the four corners. Example: for gate
				// bound (10,10,12,13), (10,10) and (12,13) qualify, but (11,10) does not.
				int2 localPosition = _boundLayout.Space.IndexToLocal(uniformIndex);
				int4 bound = _boundLayout.GetBound(_boundLayout[uniformIndex]);
				return math.any(localPosition.x == bound.xz) 
				       && math.any(localPosition.y == bound.yw);
			}
		}

		/// <summary>
		/// Job which fill cell job and check ability to build building part in target position
		/// 
		/// NOTE:
		/// Not parallel job
		/// </summary>
		[BurstCompile]
		private struct FillConstructionCellJob : IJob {

			[ReadOnly] private ConstructionModeType _modeType;
			[ReadOnly] private UniformSpace _space;
			/// <summary>
			/// Bound of the building under the cursor in local space, read as min x, min y, max x,
			/// max y.
			/// </summary>
			[ReadOnly] private int4 _currentLocalBound;
			[ReadOnly] private NativeArray<SectionItem> _sectionItems;
			private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellFlags;
			/// <summary>
			/// One result shared with the system; SetBuildingColorJob.Run reads it back on the main
			/// thread.
			/// </summary>
			private NativeReference<bool> _constructionIsAllowed;

			/// <summary>
			/// Make the job at the context of ConstructionSystem
			/// </summary>
			public static FillConstructionCellJob GetJob(ConstructionSystem system) {
				return new FillConstructionCellJob {
					_modeType = system._modeType,
					_space = system._space,
					_currentLocalBound = system._currentLocalBound,
					_sectionItems = system._sectionBuildData.SectionItems,
					_cellFlags = system._cellFlags,
					_constructionIsAllowed = system._constructionIsAllowed
				};
			}

			/// <summary>
			/// Starts as allowed, and any failing cell clears it. An empty bound, or one fully
			/// outside the space, leaves it true.
			/// </summary>
			public void Execute() {
				_constructionIsAllowed.Value = true;
				// Section mode only marks each item's cell as Target and never clears the result;
				// IsSectionAllowed has already made the per-cell decisions.
				if (_modeType == ConstructionModeType.Section) {
					foreach (SectionItem sectionItem in _sectionItems) {
						// LocalToIndex is applied without an IsInSpace test, so section item
						// positions must lie inside the space.
						int uniformIndex = _space.LocalToIndex(sectionItem.uniformPosition);
						_cellFlags.Add(uniformIndex, ConstructionCellType.Target);
					}
					return;
				}
				// PlacementCells also needs the Walkable construction flag on every cell.
				if (_modeType == ConstructionModeType.PlacementCells) {
					UniformSpaceIterator placementIterator = new UniformSpaceIterator(_currentLocalBound);
					while (placementIterator.Next(out int2 uniformPosition)) {
						// Cells outside the space are skipped and do not block placement.
						if (!_space.IsInSpace(uniformPosition)) {
							continue;
						}
						int uniformIndex = _space.LocalToIndex(uniformPosition);
						if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Forbidden)
						    || !_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Allowed)
						    || !_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Walkable)) {
							_constructionIsAllowed.Value = false;
						}
						// Target is added even to failing cells, so the whole footprint stays
						// marked.
						_cellFlags.Add(uniformIndex, ConstructionCellType.Target);
					}
					return;
				}
				// All other modes need every in-space cell to be Allowed and not Forbidden.
				UniformSpaceIterator iterator = new UniformSpaceIterator(_currentLocalBound);
				while (iterator.Next(out int2 uniformPosition)) {
					if (!_space.IsInSpace(uniformPosition)) {
						continue;
					}

					int uniformIndex = _space.LocalToIndex(uniformPosition);
					if (_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Forbidden)
					    || !_cellFlags.HasFlag(uniformIndex, ConstructionCellType.Allowed)) {
						_constructionIsAllowed.Value = false;
					}
					_cellFlags.Add(uniformIndex, ConstructionCellType.Target);
				}
			}
		}
		
		/// <summary>
		/// Color building object depended from construction result
		/// </summary>
		[BurstCompile]
		private struct SetBuildingColorJob : IJob {
			[ReadOnly] private float4 _color;
			[ReadOnly] private Entity _constructionEntity;
			/// <summary>
			/// Written by Execute, so it is requested without the read-only flag.
			/// </summary>
			private ComponentDataFromEntity<ColorFiller> _colorFiller;
			[ReadOnly] private BufferFromEntity<LinkedEntityGroup> _linkedEntityGroup;

			/// <summary>
			/// Builds the job and runs it on the main thread. It reads _constructionIsAllowed and
			/// _resourceEnough directly, so the fill result must be complete before this call.
			/// </summary>
			public static void Run(ConstructionSystem system) {
				// Farm mode previews through a separate entity.
				Entity e = system._modeType == ConstructionModeType.Farm
					? system._constructionFarmEntity 
					: system._constructionEntity;
				// The colour defaults to float4.zero; the blocked fill colour from global settings
				// replaces it when placement is disallowed or resources are short.
				SetBuildingColorJob setBuildingColorJob = new SetBuildingColorJob {
					_color = float4.zero,
					_constructionEntity = e,
					_colorFiller = system.GetComponentDataFromEntity<ColorFiller>(),
					_linkedEntityGroup = system.GetBufferFromEntity<LinkedEntityGroup>(true),
				};
				if (!system._constructionIsAllowed.Value || !system._resourceEnough.Value) {
					setBuildingColorJob._color = 
						system.GetSingleton<CurrentSettingsSingleton>().globalSettings.data.blockedBuildingFillColor.ToFloat4();
				}
				setBuildingColorJob.Run();
			}

			public void Execute() {
				// An entity without a LinkedEntityGroup buffer is left untouched.
				if (!_linkedEntityGroup.HasComponent(_constructionEntity)) {
					return;
				}
				DynamicBuffer<LinkedEntityGroup> linkedEntityGroup = _linkedEntityGroup[_constructionEntity];
				// Only linked entities that carry ColorFiller are recoloured; each component is
				// copied, changed and written back.
				for (int i = 0; i < linkedEntityGroup.Length; i++) {
					Entity e = linkedEntityGroup[i].Value;
					if (_colorFiller.HasComponent(e)) {
						ColorFiller colorFiller = _colorFiller[e];
						colorFiller.Value = _color;
						_colorFiller[e] = colorFiller;
					}
				}
			}
		}
		
		/// <summary>
		/// Remove all merging construction system data
		/// </summary>
		[BurstCompile]
		private struct ClearBuildingMergeJob : IJob {
			[ReadOnly] private Entity _buildingEntity;
			[ReadOnly] private ComponentDataFromEntity<Disabled> _disabled;
			[ReadOnly] private ComponentDataFromEntity<SectionSkinning> _sectionSkinning;
			[ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
			[ReadOnly] private BufferFromEntity<WallMergeGroup> _wallMergeGroup;
			[WriteOnly] private EntityCommandBuffer _ecb;
			public static ClearBuildingMergeJob GetJob(ConstructionSystem system, Entity e, EntityCommandBuffer ecb) {
				return new ClearBuildingMergeJob {
					_buildingEntity = e,
					_disabled = system.GetComponentDataFromEntity<Disabled>(true),
					_sectionSkinning = system.GetComponentDataFromEntity<SectionSkinning>(true),
					_sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
					_wallMergeGroup = system.GetBufferFromEntity<WallMergeGroup>(true),
					_ecb = ecb
				};
			}
			/// <summary>
			/// Self-contained variant: records into its own TempJob buffer, plays it back at once
			/// and disposes it.
			/// </summary>
			public static void Run(ConstructionSystem system) {
				EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.TempJob);
				Run(system, ecb);
				ecb.Playback(system.EntityManager);
				ecb.Dispose();
			}

			/// <summary>
			/// Variant for callers that batch commands: always targets system._constructionEntity
			/// and leaves playback and disposal to the caller.
			/// </summary>
			public static void Run(ConstructionSystem system, EntityCommandBuffer ecb) {
				ClearBuildingMergeJob job = GetJob(system, system._constructionEntity, ecb);
				job.Run();
			}

			public void Execute() {
				// Without a merge buffer there is nothing to undo.
				if (!_wallMergeGroup.HasComponent(_buildingEntity)) {
					return;
				}
				// The removal takes effect only on playback, so the buffer can still be read
				// below.
				_ecb.RemoveComponent<WallMergeGroup>(_buildingEntity);
				DynamicBuffer<WallMergeGroup> wallMergeGroup = _wallMergeGroup[_buildingEntity];
				for (int i = 0; i < wallMergeGroup.Length; i++) {
					WallMergeGroup group = wallMergeGroup[i];
					// Each group has a merge entity and possibly an additional one, and both are
					// destroyed.
					_ecb.DestroyEntity(group.MergeEntity);
					if (group.AdditionalMergeEntity != Entity.Null) {
						_ecb.DestroyEntity(group.AdditionalMergeEntity);
					}
					// A target that is a section building with a skinning entity loses that entity
					// and its component, and its view entity gets Disabled removed if it has it.
					if (_sectionBuilding.HasComponent(group.TargetEntity) && _sectionSkinning.HasComponent(group.TargetEntity)) {
						SectionSkinning sectionSkinning = _sectionSkinning[group.TargetEntity];
						_ecb.DestroyEntity(sectionSkinning.entity);
						_ecb.RemoveComponent<SectionSkinning>(group.TargetEntity);
						SectionBuilding sectionBuilding = _sectionBuilding[group.TargetEntity];
						if (_disabled.HasComponent(sectionBuilding.viewEntity)) {
							_ecb.RemoveComponent<Disabled>(sectionBuilding.viewEntity);
						}
					}
				}
			}
		}

		/// <summary>
		/// Update construction system data about combining in one building object
		/// </summary>
		[BurstCompile]
		private partial struct UpdateBuildingMergeJob : IJob {
			[ReadOnly] private WallMergeUtility _wallMergeUtility;
			[ReadOnly] private Entity _buildingEntity;
			[ReadOnly] private NativeArray<quaternion> _rotationMap;
			[ReadOnly] private NativeParallelHashMap<int, Entity> _prefabMap;
			[ReadOnly] private NativeArray<SectionViewData> _signTypeMap;
			[ReadOnly] private NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> _cellType;
			[ReadOnly] private NativeUniformBoundLayout _boundLayout;
			[ReadOnly] private ComponentDataFromEntity<Disabled> _disabled;
			[ReadOnly] private ComponentDataFromEntity<ObjectId> _objectId;
			[ReadOnly] private ComponentDataFromEntity<Orientation> _orientation;
			[ReadOnly] private ComponentDataFromEntity<SectionSkinning> _sectionSkinning;
			[ReadOnly] private ComponentDataFromEntity<SectionSkinningTask> _sectionSkinningTask;
			[ReadOnly] private ComponentDataFromEntity<Translation> _translation;
			[ReadOnly] private ComponentDataFromEntity<Rotation> _rotation;
			[ReadOnly] private ComponentDataFromEntity<SectionBuilding> _sectionBuilding;
			[ReadOnly] private ComponentDataFromEntity<WallMerge> _wallMerge;
			[ReadOnly] private ComponentDataFromEntity<BuildingBase> _buildingBase;
			[ReadOnly] private ComponentDataFromEntity<GateBase> _gateBase;
			[WriteOnly] private EntityCommandBuffer _ecb;
			/// <summary>
			/// Fills the job with the merge utility, the rotation and sign maps, the shared cell
			/// flags and the cache bound layout, runs it on the main thread and plays back its
			/// TempJob command buffer.
			/// </summary>
			public static void Run(ConstructionSystem system) {
				EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.TempJob);
				BuildingCacheContainer cacheContainer = system.GetSingleton<SharedContainerSingletons.BuildingCacheSingleton>().Container;
				new UpdateBuildingMergeJob {
					// The merge utility is built from the system and the rotation map, which is
					// also passed to the job directly.
					_wallMergeUtility = WallMergeUtility.Create(system, system._rotationMap),
					_buildingEntity = system._constructionEntity,
					_rotationMap = system._rotationMap,
					_signTypeMap = SignTypeMap,
					_cellType = system._cellFlags,
					_prefabMap = system.GetSingleton<PrefabsMapSingleton>().prefabsMap,
					_boundLayout = cacheContainer.BoundLayout,
					_disabled = system.GetComponentDataFromEntity<Disabled>(true),
					_objectId = system.GetComponentDataFromEntity<ObjectId>(true),
					_orientation = system.GetComponentDataFromEntity<Orientation>(true),
					_sectionSkinning = system.GetComponentDataFromEntity<SectionSkinning>(true),
					_sectionSkinningTask = system.GetComponentDataFromEntity<SectionSkinningTask>(true),
					_translation = system.GetComponentDataFromEntity<Translation>(true),
					_rotation = system.GetComponentDataFromEntity<Rotation>(true),
					_sectionBuilding = system.GetComponentDataFromEntity<SectionBuilding>(true),
					_wallMerge = system.GetComponentDataFromEntity<WallMerge>(true),
					_buildingBase = system.GetComponentDataFromEntity<BuildingBase>(true),
					_gateBase = system.GetComponentDataFromEntity<GateBase>(true),
					_ecb = ecb
				}.Run();
				// Playback comes right after Run, so the structural changes are applied before
				// this method returns.
				ecb.Playback(system.EntityManager);
				ecb.Dispose();
			}
		}
	}
}
