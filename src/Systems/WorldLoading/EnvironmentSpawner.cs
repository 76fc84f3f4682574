/*
 * Places environment prefabs on the global cell map in two phases. StartSpawnCalculationAsync
 * copies the EnvironmentPrefab data of every prefab entity, then runs the placement on a worker
 * thread. On that thread, BuildSpawnData puts one metadata entry per prefab size into a heap.
 * BuildPrefabSpawnData pops each entry and calls TryToFitPrefabOnMap repeatedly to pack footprints
 * onto free biome cells. The result is a list of PrefabSpawnData that the caller receives through
 * the callback. ProcessEnvironmentSpawn then turns that list into entities: ground and water tiles
 * are merged into one mesh per 40-unit chunk, and every other prefab becomes its own instance,
 * with resource, progress-bar and obstacle data set up for it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Components;
using Components.SingletonComponents;
using DG.Tweening;
using Unity.Entities;
using Unity.Mathematics;
using ScriptableObjectDefinitions;
using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Extensions = Utility.Extensions;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;
using Components.RawComponents;

namespace Systems.WorldLoading
{
	/// <summary>
	///     Получение информации о всех префабах, что находятся на сцене, но нужны для загрузки
	/// </summary>
	public class EnvironmentSpawner
	{
		/// <summary>
		/// Shader property IDs for the shoreline globals, resolved once and reused by
		/// ProcessEnvironmentSpawn.
		/// </summary>
		private readonly static int ShorelineMapSDF = Shader.PropertyToID("_ShorelineMapSDF");
		private readonly static int MapCellSize = Shader.PropertyToID("_MapCellSize");
		private readonly static int MapCellSizeHalf = Shader.PropertyToID("_MapCellSizeHalf");
		private readonly static int MapWidth = Shader.PropertyToID("_MapWidth");
		private readonly static int MapWidthHalf = Shader.PropertyToID("_MapWidthHalf");
		private readonly static int MapWidthFull = Shader.PropertyToID("_MapWidthFull");
		private readonly static int MapWidthFullHalf = Shader.PropertyToID("_MapWidthFullHalf");
		private readonly static int ShorelineMapSDFMaxDistance = Shader.PropertyToID("_ShorelineMapSDFMaxDistance");
		private readonly static int BlendValue = Shader.PropertyToID("_BlendValue");
		private readonly static int NoiseScale = Shader.PropertyToID("_NoiseScale");
		private readonly static int NoiseFalloff = Shader.PropertyToID("_NoiseFalloff");
		private readonly static int NoiseOffset = Shader.PropertyToID("_NoiseOffset");
		/// <summary>
		/// Added to the sortIndex of top-priority (resource) sets. SetMetadata.CompareTo checks for
		/// it to lift those entries above plain area ordering.
		/// </summary>
		private const int PRIORITY_OFFSET = 50000;

		/// <summary>
		/// Holds the most recent shoreline SDF texture. Each ProcessEnvironmentSpawn call replaces
		/// it, and it is bound as a global shader texture.
		/// </summary>
		private static Texture2D _shorelineSDF = null;

		/// <summary>
		/// Returns immediately. The callback runs later on the newly started worker thread, not on
		/// the caller's thread, so the receiver must marshal any Unity or ECS work back itself.
		/// EntityManager is used only in the loop before the thread starts.
		/// </summary>
		public static void StartSpawnCalculationAsync(EntityManager entityManager,
		                                              CurrentSettingsSingleton settings,
		                                              GlobalMap globalMap,
		                                              NativeParallelHashMap<int, Entity> prefabsMap,
		                                              bool fromLoad,
		                                              bool TEMP_ONLY_FOR_SAVES_BELOW_V4,
		                                              System.Action<List<PrefabSpawnData>> callback)
		{
			// Keyed by the same int prefab id used in prefabsMap and stored in
			// PrefabSpawnData.prefab. Entities without EnvironmentPrefab are left out, so
			// TryToFitPrefabOnMap throws if a set lists such a prefab.
			var prefabsValidatorMapping = new Dictionary<int, EnvironmentPrefab>();
			var enumerator              = prefabsMap.GetEnumerator();
			while (enumerator.MoveNext())
			{
				var entity = enumerator.Current.Value;
				var key    = enumerator.Current.Key;
				if (entityManager.HasComponent<EnvironmentPrefab>(entity)) prefabsValidatorMapping.Add(key, entityManager.GetComponentData<EnvironmentPrefab>(entity));
			}

			enumerator.Dispose();
			// From here on the worker touches only the copied dictionary, the settings, and
			// globalMap. BuildCellsMetadataForBiom can write cell flags into globalMap while this
			// runs.
			new Thread(() =>
			{
				var stopwatch = new Stopwatch();
				stopwatch.Start();
				BuildSpawnData(globalMap, settings, prefabsValidatorMapping, fromLoad, TEMP_ONLY_FOR_SAVES_BELOW_V4, out var prefabsSpawnList);
				stopwatch.Stop();
				Debug.Log($"{stopwatch.Elapsed.TotalMilliseconds}");
				// prefabsSpawnList is always a fresh, non-null list. It may be empty if no set
				// found room.
				callback.Invoke(prefabsSpawnList);
			}).Start();
		}

		/// <summary>
		/// Decides which prefab sets take part, based on the two flags. A fresh map (fromLoad
		/// false) uses biomes, forest biomes, berry bushes, resources, single trees and single
		/// stones. A load with TEMP_ONLY_FOR_SAVES_BELOW_V4 uses biomes, resources, single trees
		/// and stones. Any other load uses only biomes and single stones.
		/// </summary>
		private static void BuildSpawnData(GlobalMap globalMap,
		                                   CurrentSettingsSingleton settings,
		                                   Dictionary<int, EnvironmentPrefab> prefabsValidatorMapping,
		                                   bool fromLoad,
		                                   bool TEMP_ONLY_FOR_SAVES_BELOW_V4,
		                                   out List<PrefabSpawnData> prefabsSpawnList)
		{
			prefabsSpawnList = new List<PrefabSpawnData>();

			var mapSettings = settings.missionDifficultyConfiguration.mapGenerator.data;

			// Maps biome id to the cells that match that biome's mask, together with each cell's
			// edge orientation. Dictionary.Add throws if two biome entries share an id.
			var cellsMapForBioms = new Dictionary<int, Dictionary<int, LookOrientation>>();

			// Allocated with capacity 1 and grown by PushGrow. It is disposed once
			// BuildPrefabSpawnData has drained it.
			var prefabsSetMetadataHeap = new NativeHeap<SetMetadata>(1, Allocator.Persistent);

			// Both counters are shared across every set built below. Later sets get higher
			// sortIndex values, and each set gets its own groupIndex.
			var groupIndex = 0;
			var sortIndex  = 0;

			// Only the main biomes pass checkGroundAndWater = true, so only their placements can
			// become ground or water tiles that get mesh-merged later.
			for (var i = 0; i < mapSettings.bioms.Length; i++)
			{
				BuildPrefabsSetMetadata(ref sortIndex,
				                        ref groupIndex,
				                        mapSettings.bioms[i].prefabsSet,
				                        mapSettings.bioms[i].id,
				                        prefabsSetMetadataHeap,
				                        false,
				                        false,
				                        mapSettings.bioms[i].cellMask,
				                        true);
				// Main biomes honour fromLoad when collecting cells. Forest and berry biomes pass
				// false, which matches the fact that they are only built when fromLoad is false.
				cellsMapForBioms.Add(mapSettings.bioms[i].id, BuildCellsMetadataForBiom(globalMap, mapSettings.bioms[i].cellMask, fromLoad));
			}

			// Resource sets and the single-tree spawner register no cell map of their own. They
			// place into an existing biome through placeBiomId, so that id must be among the keys
			// added above.
			if (!fromLoad || TEMP_ONLY_FOR_SAVES_BELOW_V4)
			{
				// Nested inside the outer condition, this branch runs only when fromLoad is false.
				if (!TEMP_ONLY_FOR_SAVES_BELOW_V4)
				{
					var forestSettings = mapSettings.forestGenerationConfig;
					for (var i = 0; i < forestSettings.forestBioms.Length; i++)
					{
						BuildPrefabsSetMetadata(ref sortIndex,
						                        ref groupIndex,
						                        forestSettings.forestBioms[i].prefabsSet,
						                        forestSettings.forestBioms[i].id,
						                        prefabsSetMetadataHeap,
						                        false,
						                        false,
						                        forestSettings.forestBioms[i].cellMask,
						                        false);
						cellsMapForBioms.Add(forestSettings.forestBioms[i].id, BuildCellsMetadataForBiom(globalMap, forestSettings.forestBioms[i].cellMask, false));
					}

					BuildPrefabsSetMetadata(ref sortIndex,
					                        ref groupIndex,
					                        mapSettings.berryBushes.biom.prefabsSet,
					                        mapSettings.berryBushes.biom.id,
					                        prefabsSetMetadataHeap,
					                        false,
					                        false,
					                        mapSettings.berryBushes.biom.cellMask,
					                        false);
					cellsMapForBioms.Add(mapSettings.berryBushes.biom.id,
					                     BuildCellsMetadataForBiom(globalMap, mapSettings.berryBushes.biom.cellMask, false));
				}

				var resources = mapSettings.resources;
				for (var i = 0; i < resources.Length; i++)
				{
					BuildPrefabsSetMetadata(ref sortIndex,
					                        ref groupIndex,
					                        resources[i].prefabsSet,
					                        resources[i].placeBiomId,
					                        prefabsSetMetadataHeap,
					                        true,
					                        resources[i].replaceBiomPrefabWithResourcePrefab,
					                        resources[i].setMask,
					                        false);
				}

				BuildPrefabsSetMetadata(ref sortIndex,
				                        ref groupIndex,
				                        mapSettings.singleTreeSpawner.prefabsSet,
				                        mapSettings.singleTreeSpawner.placeBiomId,
				                        prefabsSetMetadataHeap,
				                        false,
				                        false,
				                        mapSettings.singleTreeSpawner.setMask,
				                        false);
			}

			// Built in every case. Its placeBiomId must therefore name one of the main biomes,
			// because on a load those are the only cell maps that exist.
			BuildPrefabsSetMetadata(ref sortIndex,
			                        ref groupIndex,
			                        mapSettings.singleStoneSpawner.prefabsSet,
			                        mapSettings.singleStoneSpawner.placeBiomId,
			                        prefabsSetMetadataHeap,
			                        false,
			                        false,
			                        mapSettings.singleStoneSpawner.setMask,
			                        false);

			// Consumes the heap completely. By the time this returns, Length is 0 and only
			// disposal remains.
			BuildPrefabSpawnData(globalMap, settings, prefabsValidatorMapping, cellsMapForBioms, prefabsSetMetadataHeap, prefabsSpawnList, fromLoad, TEMP_ONLY_FOR_SAVES_BELOW_V4);

			prefabsSetMetadataHeap.Dispose();
		}

		/// <summary>
		/// Pushes one SetMetadata per size variant of a set. Sizes with a null or empty prefab
		/// list, or whose first prefab id is 0, are skipped and do not advance sortIndex. Example:
		/// with sortIndex 4 and a set of three sizes where the second is empty, two entries are
		/// pushed with sortIndex 4 and 5, the counter ends at 6, and groupIndex rises by exactly 1.
		/// For a top-priority set the stored sortIndex is 50004 and 50005, but the shared counter
		/// is not offset.
		/// </summary>
		private static void BuildPrefabsSetMetadata(ref int sortIndex,
		                                            ref int groupIndex,
		                                            EnvironmentPrefabsSet prefabsSet,
		                                            int placeBiome,
		                                            NativeHeap<SetMetadata> prefabsSetMetadataHeap,
		                                            bool isTopPriority,
		                                            bool overrideCellPrefab,
		                                            GlobalMapCellFlags setMask,
		                                            bool checkGroundAndWater)
		{
			// Вся эта беда вокруг sortIndex и groupIndex необходимы для корректной работы последующей сортировки в куче,
			// дабы наибольшие по площади префабы распихать максимально далеко вглубь списка, тем самым дав шанс компановщику заполнить все пробелы маленькими префабами.
			for (var j = 0; j < prefabsSet.sizes.Length; j++)
			{
				// Biome id 1 marks ground tiles and id 0 marks water tiles, but only when
				// checkGroundAndWater is true. Otherwise both flags stay false, whatever the id.
				var setMetadata = new SetMetadata
				{
					sortIndex             = sortIndex + (isTopPriority ? PRIORITY_OFFSET : 0),
					groupIndex            = groupIndex,
					setElement            = prefabsSet.sizes[j],
					setMask               = setMask,
					placeBiom             = placeBiome,
					overrideCellprefab    = overrideCellPrefab,
					isGround = checkGroundAndWater && placeBiome == 1,
					isWater = checkGroundAndWater && placeBiome == 0
				};

				// The stored value is still pushed only after this check, so a rejected size
				// consumes no sortIndex.
				if (setMetadata.setElement.prefabs == null || setMetadata.setElement.prefabs.Length == 0 || setMetadata.setElement.prefabs[0] == 0) continue;

				prefabsSetMetadataHeap.PushGrow(setMetadata);
				sortIndex = sortIndex + 1;
			}

			// Advanced once per call, even when every size was skipped. All sizes of one set
			// therefore share one groupIndex, and so share blocked cells in BuildPrefabSpawnData.
			groupIndex = groupIndex + 1;
		}

		/// <summary>
		/// Scans every cell of the full map and keeps those whose flags include every bit of
		/// currentBiomCellMask. For each kept cell it stores the LookOrientation computed by
		/// LookRotationMaskCalculator for that mask.
		/// </summary>
		private static Dictionary<int, LookOrientation> BuildCellsMetadataForBiom(GlobalMap globalMap, GlobalMapCellFlags currentBiomCellMask, bool fromLoad)
		{
			var result = new Dictionary<int, LookOrientation>();
			for (var i = 0; i < globalMap.MapFullCellSizeSquared; i++)
			{
				var cellMask = globalMap.FullCellMap[i];
				// On a load, grass cells that lack Walkable are treated as walkable for the mask
				// test and for the orientation calculation. The local cellMask copy gets the bit
				// for the mask test.
				var logic    = fromLoad && UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.Grass) && !UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.Walkable);
				if (logic) UtilityMethods.SetBit(ref cellMask, GlobalMapCellFlags.Walkable);
				// From the first matching cell onward, currentBiomCellMask no longer contains
				// InPlayableMap. Both the orientation calculation and the tests on later cells use
				// that reduced mask.
				if (UtilityMethods.IsAllBitSet(cellMask, currentBiomCellMask))
				{
					//А тут мы убираем признак этой клетки как клетки из playable карты, чтобы она отдельно не ушла в "дефолтный" биом
					UtilityMethods.UnsetBit(ref currentBiomCellMask, GlobalMapCellFlags.InPlayableMap);
					// The orientation calculator reads neighbouring cells from globalMap, so the
					// Walkable bit is written into the map itself before the call.
					if (logic) globalMap.UpdateFullMapCellIndexByIndex(i, GlobalMapCellFlags.Walkable, true);
					//Дабы проще было определить предел поиска мы также храним маску для проверки во время расчета ориентации, это нужно для корректной отработки углов
					var lookOrientation = LookRotationMaskCalculator.CalculateCellOrientationMask(globalMap, i, currentBiomCellMask);
					// Clears the temporary Walkable bit again. The stored cell flags end up as
					// they were, and only the orientation result reflects the assumption.
					if (logic) globalMap.UpdateFullMapCellIndexByIndex(i, GlobalMapCellFlags.Walkable, false);
					result.Add(i, lookOrientation);
				}
			}

			return result;
		}

		/// <summary>
		/// Drains the heap in the order set by SetMetadata.CompareTo. For each set it rebuilds the
		/// candidate cells from the biome map, then places up to a threshold count of prefabs.
		/// Cells taken by one set are blocked only within its own group, plus, for overriding
		/// resource sets, for every later set. Other groups may therefore use cells another group
		/// already occupies.
		/// </summary>
		private static void BuildPrefabSpawnData(GlobalMap globalMap,
		                                         CurrentSettingsSingleton settings,
		                                         Dictionary<int, EnvironmentPrefab> prefabsValidatorMapping,
		                                         Dictionary<int, Dictionary<int, LookOrientation>> cellsMetadataMap,
		                                         NativeHeap<SetMetadata> prefabsSetMetadataHeap,
		                                         List<PrefabSpawnData> prefabsSpawnList,
		                                         bool fromLoad,
		                                         bool TEMP_ONLY_FOR_SAVES_BELOW_V4)
		{
			// Seeded from the map seed plus 1, so the same settings and map give the same
			// placement sequence.
			var random = Unity.Mathematics.Random.CreateFromIndex((uint)(settings.missionDifficultyConfiguration.mapGenerator.data.seed + 1));

			// Collects cells claimed by sets with overrideCellprefab. Every later set treats them
			// as unavailable.
			var resourceCellsOverrides = new HashSet<int>();
			// Maps groupIndex to occupied cells, so the size variants of one prefab set never
			// overlap each other.
			var blockedCellForGroup    = new Dictionary<int, HashSet<int>>();

			//Разумеется не самый прогрессивный способ(а что как не лучший?),
			//но проблема в том, что у префабов может быть разное кол-во клеток, что делает наиболее крупные префабы проблемными, если ставить их в максимально живых условий.
			//Дело в том что у любой клетки нет истории где она была в отличии от префабов, которые не имеют доступа к более расположенным клеткам.
			//По сути напрашиваются два решения, первое - сортировать массив крупным префабам отдавать высший приоритет, но в этом случае клеток в меньших
			//префабах будет существенно не хватать, особенно на этапе заполнения пробелов относительно небольших размеров в разметке префабов крупных размеров.
			//Второй способ, а именно этот, смириться с тем, что мы можем не сразу выбрать удачный способ для данного префаба, но увеличить время сходимости 
			while (prefabsSetMetadataHeap.Length > 0)
			{
				var setMetadata = prefabsSetMetadataHeap.Pop();
				// Both returned dictionaries start with the same filtered cells. currentBiomMap
				// loses cells when a prefab is placed, and cellsForCheck loses candidates when a
				// fit fails.
				var currentBiomMap = GetCellForPrefabSetPlacement(setMetadata.placeBiom,
				                                                  cellsMetadataMap,
				                                                  setMetadata,
				                                                  globalMap,
				                                                  out var cellsForCheck,
				                                                  fromLoad,
				                                                  TEMP_ONLY_FOR_SAVES_BELOW_V4);
				var threshold = 0;
				if (!blockedCellForGroup.ContainsKey(setMetadata.groupIndex)) blockedCellForGroup.Add(setMetadata.groupIndex, new HashSet<int>());
				var currentBlockedClells = blockedCellForGroup[setMetadata.groupIndex];

				// A positive limitRange.y gives an inclusive random count. For example, limitRange
				// (2, 5) yields a threshold from 2 to 5, because NextInt's upper bound is
				// exclusive.
				if (setMetadata.setElement.limitRange.y > 0)
				{
					threshold = random.NextInt(setMetadata.setElement.limitRange.x, setMetadata.setElement.limitRange.y + 1);
				}
				else
				{
					// With no limit, the threshold is the number of available cells. In practice
					// the set is then placed until candidates run out.
					threshold = currentBiomMap.Count;
				}
				
				// The loop ends because every failed attempt removes one candidate from
				// cellsForCheck and every success lowers threshold. A candidate covered by an
				// earlier placement stays in cellsForCheck, but it fails its next check and is
				// then removed.
				while (cellsForCheck.Count > 0 && threshold > 0)
				{
					var result = TryToFitPrefabOnMap(globalMap,
					                                 setMetadata,
					                                 prefabsValidatorMapping,
					                                 currentBiomMap,
					                                 cellsForCheck,
					                                 prefabsSpawnList,
					                                 resourceCellsOverrides,
					                                 currentBlockedClells,
					                                 ref random);
					if (result)
						threshold -= 1;
				}
			}
		}

		/// <summary>
		/// Builds the working cell set for one SetMetadata from the registered cells of placeBiom.
		/// It throws KeyNotFoundException if that biome id was never registered. Each surviving
		/// cell goes into both the returned map and cellsForCheck.
		/// </summary>
		private static Dictionary<int, LookOrientation> GetCellForPrefabSetPlacement(int placeBiom,
		                                                                             Dictionary<int, Dictionary<int, LookOrientation>> cellsMetadataMap,
		                                                                             SetMetadata setMetadata,
		                                                                             GlobalMap globalMap,
		                                                                             out Dictionary<int, LookOrientation> cellsForCheck,
		                                                                             bool fromLoad,
		                                      bool TEMP_ONLY_FOR_SAVES_BELOW_V4)
		{
			var currentBiomMap = new Dictionary<int, LookOrientation>();

			cellsForCheck = new Dictionary<int, LookOrientation>();

			// Reads the current globalMap flags, so cells changed after BuildCellsMetadataForBiom
			// are filtered with their new state.
			foreach (var kv in cellsMetadataMap[placeBiom])
			{
				var cellMask = globalMap.FullCellMap[kv.Key];
				var logic    = fromLoad && UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.Grass) && !UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.Walkable);
				if (logic) UtilityMethods.SetBit(ref cellMask, GlobalMapCellFlags.Walkable);
				// `&` binds tighter than `&&`, so this reads (not TEMP & fromLoad) && (...). The
				// filter runs only on loads without the TEMP_ONLY_FOR_SAVES_BELOW_V4 flag. It then
				// drops cells already holding an empty source, an immortal enemy structure, stone
				// of either kind, or iron on a small or big cliff.
				if (!TEMP_ONLY_FOR_SAVES_BELOW_V4 & fromLoad && (
				                                                UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.EmptySource)             ||
				                                                UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.EnemyImmortalStructure)  ||
				                                                UtilityMethods.IsAnyBitSet(cellMask, GlobalMapCellFlags.StoneResource | GlobalMapCellFlags.InfiniteStoneResource) ||
				                                                UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.IronResource | GlobalMapCellFlags.SmallCliff) ||
				                                                UtilityMethods.IsAllBitSet(cellMask, GlobalMapCellFlags.IronResource | GlobalMapCellFlags.BigCliff)
				                                                ))
					continue;

				//Чистим от случайно назначившихся клеток с других биомов. На самом деле вопрос к тому, что так происходить не должно но, почему происходит так?
				//Если на уровне первоначального заполнения карты, потребности в этом точно не возникает и все настройки правильные, в обратном случае нам оставят еще множество
				//лишних проверок по всей программе.

				if (!UtilityMethods.IsAllBitSet(cellMask, setMetadata.setMask)) continue;

				// A key can occur only once in one biome's dictionary, so this branch always adds.
				// The else branch would need a repeated key in that source dictionary.
				if (currentBiomMap.TryAdd(kv.Key, kv.Value))
				{
					cellsForCheck.Add(kv.Key, kv.Value);
				}
				else
				{
					Debug.LogError($"Cell duplicates in different biomes!");
				}
			}

			return currentBiomMap;
		}

		/// <summary>
		/// Makes one placement attempt around a random candidate cell, using a random prefab from
		/// the set. It tries the footprint in four orientations. The first orientation where every
		/// footprint cell is free and the edge masks agree produces a PrefabSpawnData and returns
		/// true. If none fit, the candidate is dropped from cellsForCheck and false is returned.
		/// The caller guarantees that cellsForCheck is non-empty.
		/// </summary>
		private static bool TryToFitPrefabOnMap(GlobalMap globalMap,
		                                        SetMetadata setMetadata,
		                                        Dictionary<int, EnvironmentPrefab> prefabsValidatorMapping,
		                                        Dictionary<int, LookOrientation> cellsForSet,
		                                        Dictionary<int, LookOrientation> cellsForCheck,
		                                        List<PrefabSpawnData> prefabsSpawnList,
		                                        HashSet<int> resourceCellsOverrides,
		                                        HashSet<int> blockedCellsForGroup,
		                                        ref Unity.Mathematics.Random random)
		{
			//Так или иначе нам для рандома нужен лист, поэтому создание несущественно по производительности и работает только на момент первоначальной компановки, которая сама по себе
			//это асинхронный процесс и непосредственно себя на производительности не сказывает.
			var cellKeysForCheck = cellsForCheck.Keys.ToArray();
			// NextInt(0, n) picks an index from 0 to n - 1. The caller's loop ensures n is at
			// least 1.
			var cellForEval      = cellKeysForCheck[random.NextInt(0, cellKeysForCheck.Length)];

			//Всё равно вычисляем для канидата, поэтому создавать доп. лист не имеет смысла(разве что только сами вычисленные значения и не касаться случайной величины)
			var prefab          = setMetadata.setElement.prefabs[random.NextInt(0, setMetadata.setElement.prefabs.Length)];
			// The prefab id must be a key of the copied EnvironmentPrefab mapping, or the indexer
			// throws.
			var environmentData = prefabsValidatorMapping[prefab].value.Value;

			var prefabSpawnDataSize = setMetadata.setElement.spawnCellSize;

			var prefabCurrentOrientation = environmentData.sides;
			// The cell index is decoded row-major. With MapFullCellSize 64, index 130 gives (2,
			// 2).
			var cellCoords               = new int2(cellForEval % globalMap.MapFullCellSize, cellForEval / globalMap.MapFullCellSize);
			// The end coordinates are exclusive. A (3, 2) footprint at (2, 2) covers x 2..4 and y
			// 2..3.
			var prefabEndCoords          = cellCoords + prefabSpawnDataSize;

			//Первоначально мы обрамляем префаб, чтобы расширить фильтрацию лейаута для маски,
			//также у нас есть два входных значения - размер префаба и его маска в двумерном формате,
			//следующим шагом мы сопоставляем этот слой(в масштабе целой главы и префаба с маской) со списком масок, который был построен в начале процесса в метаданных.
			//После этого мы на основании извлечённых условий выбираем какую точку размещения префаба будет очередной, далее чтобы можно было лёгким движением руки повернуть префаб
			//мы поворотом по часовой с каждым новым шагом приведем маску распределения префаба в верное положение с учётом также разреза размеров префаба.
			//На завершение часть кода про заполнение данных для рендера, добавляем вручную награвший prefab основываясь на месте которое нашли, его маске и размере
			//и заполняем метаданные для последующей выборки.

			var attemptCounter = 4;
			// Each pass uses the current footprint and orientation mask. On failure, the bottom of
			// the loop swaps width and height and rotates the mask clockwise, and the pass number
			// selects Constants.Rotations[0..3].
			while (attemptCounter > 0)
			{
				var validOutdatedPrefab    = false;
				// Rejects footprints that cross the right or top map edge. Example: width 3 at x =
				// 62 on a 64-wide map gives 65 > 64. The inner loop also rejects negative indices.
				var outOffBounds           = math.any((cellCoords + prefabSpawnDataSize) > globalMap.MapFullCellSize);
				if (!outOffBounds)
				{
					//Контроль и расчет метаданных префаба для случаев внутренних и полных разметок
					LookOrientation currentCellOrientation = LookOrientation.None;
					// Every footprint cell must still be in this set's map, not claimed by an
					// overriding resource, and not blocked for the group. Any miss rejects the
					// whole orientation.
					for (var k = cellCoords.y; k < prefabEndCoords.y; k++)
					{
						for (var n = cellCoords.x; n < prefabEndCoords.x; n++)
						{
							var coords = new int2(n, k);
							// True for cells in the first or last row or column of the footprint.
							// In a 3×3 footprint starting at (2, 2), only (3, 3) is interior.
							var edgeCellConut = !math.all(coords > new int2(cellCoords.x, cellCoords.y))
							                 || !math.all(coords < new int2(prefabEndCoords.x - 1, prefabEndCoords.y - 1));
							var currentCellIndex = globalMap.GetFullMapCellIndexByCellPos(coords);
							if (currentCellIndex < 0 || !cellsForSet.ContainsKey(currentCellIndex) || resourceCellsOverrides.Contains(currentCellIndex) || blockedCellsForGroup.Contains(currentCellIndex))
							{
								outOffBounds = true;
								break;
							}

							var currentCellMask = cellsForSet[currentCellIndex];

							// ORs the edge orientations of all covered cells together. This
							// combined mask is compared with the prefab's mask after the scan.
							currentCellOrientation |= currentCellMask;

							//Проверка на сопоставление внешних стен для формата empty на совпадения с областью синтезируемого префаба
							if (edgeCellConut && environmentData.externalSidesMaskObligatory && prefabCurrentOrientation != LookOrientation.None && prefabCurrentOrientation.IsAnyBitSet(LookOrientation.All))
							{
								// Each border column or row where the prefab shows a side must lie
								// on cells that carry that same side bit. For example, the left
								// column needs Left wherever the prefab has Left.
								if (coords.x == cellCoords.x             && prefabCurrentOrientation.IsAllBitSet(LookOrientation.Left)    && !currentCellMask.IsAllBitSet(LookOrientation.Left)    ||
								    coords.y == cellCoords.y             && prefabCurrentOrientation.IsAllBitSet(LookOrientation.Down)    && !currentCellMask.IsAllBitSet(LookOrientation.Down)    ||
								    coords.x == prefabEndCoords.x - 1 && prefabCurrentOrientation.IsAllBitSet(LookOrientation.Right) && !currentCellMask.IsAllBitSet(LookOrientation.Right) ||
								    coords.y == prefabEndCoords.y - 1 && prefabCurrentOrientation.IsAllBitSet(LookOrientation.Up)    && !currentCellMask.IsAllBitSet(LookOrientation.Up))
								{
									outOffBounds = true;
									break;
								}
							}

							//Обработка предусмотренных ситуаций, чтобы вдруг не ломать существующие, вроде бы такого варника быть не может,
							//но пока не понятно почему при первичной разметке некоторые префабы просматривают номиналы, в которые не могут встать вообще.
							if (prefabCurrentOrientation == LookOrientation.None && currentCellOrientation > LookOrientation.None)
							{
								outOffBounds = true;
								break;
							}
						}

						if (outOffBounds) break;
					}

					//Выбор нового префаба
					if (!outOffBounds)
					{
						//Вариант когда нам как бы норм
						if (currentCellOrientation == prefabCurrentOrientation)
						{
							validOutdatedPrefab = true;
						}
						//Гладь озера
						else if (currentCellOrientation == LookOrientation.None && environmentData.allowedAsInner)
						{
							validOutdatedPrefab = true;
						}
						//Всем холмам за гладью озера
						else if (environmentData.externalSidesMaskObligatory)
						{
							// Obligatory prefabs accept any covered area that contains every side
							// bit they show, even if the cells carry extra sides.
							if (currentCellOrientation.IsAllBitSet(prefabCurrentOrientation)) validOutdatedPrefab = true;
						}
						else
						{
							// Other prefabs need just one side bit in common with the covered
							// cells.
							if (currentCellOrientation.IsAnyBitSet(prefabCurrentOrientation)) validOutdatedPrefab = true;
						}
					}
				}

				// A pass that fails leaves validOutdatedPrefab false. It falls through to the
				// rotation step below without changing any shared state.
				if (validOutdatedPrefab)
				{
					//Заметь, проверка выше, на полный слой mask для префаба и для ячеек и одновременно допуске внутренней разметки при значении префаба None,
					//Разрешена также потому, что в префабе может лежать также и положительная проходимость и непроходимость, что будет вызывать наведение порядка в навигационном отдела 
					for (var outdatedCompensationK = cellCoords.y; outdatedCompensationK < prefabEndCoords.y; outdatedCompensationK++)
					{
						for (var outdatedCompensationN = cellCoords.x; outdatedCompensationN < prefabEndCoords.x; outdatedCompensationN++)
						{
							var outdatedCompensationCoords    = new int2(outdatedCompensationN, outdatedCompensationK);
							var outdatedCompensationCellIndex = globalMap.GetFullMapCellIndexByCellPos(outdatedCompensationCoords);
							// Claims the footprint. The cells leave this set's map, are blocked
							// for the whole group, and, for overriding sets, are also reserved
							// against every later set.
							cellsForSet.Remove(outdatedCompensationCellIndex);
							blockedCellsForGroup.Add(outdatedCompensationCellIndex);
							if (setMetadata.overrideCellprefab) resourceCellsOverrides.Add(outdatedCompensationCellIndex);
						}
					}

					//Определяем возможность рандомизации префабов по вращению для тех, которые имеют одинаковые размеры со всех сторон
					var allowedRandomizedStepRotation = environmentData.randomizeStepRotation;
					// The pass number picks the rotation that matches the current footprint and
					// orientation mask: pass 1 uses Rotations[0], pass 4 uses Rotations[3].
					var rotation = Constants.Rotations[(4 - attemptCounter)];
					// For a non-square prefab, only a 180° flip can be added, since it keeps the
					// same footprint. The later random quarter-turn is then switched off.
					if (allowedRandomizedStepRotation && environmentData.cellSize.x != environmentData.cellSize.y)
					{
						rotation = random.NextBool() ? math.mul(rotation, quaternion.RotateY(math.radians(180F))) : rotation;
						//Для префабов с кастомными размерами мы запрещаем дальнейшую рандомизацию
						allowedRandomizedStepRotation = false;
					}

					//Добаление метаданных для префаба
					var prefabCenter = globalMap.GetPosFromFullMapCell(cellCoords).ToF3() + ((float2)prefabSpawnDataSize * globalMap.CellSize).ToF3() / 2F;

					// The position is the footprint's origin cell position offset by half the
					// footprint's world size. For a (2, 3) footprint with CellSize 4 the offset is
					// (4, 6). With randomizePositionAndRotation, a jitter of up to CellSizeHalf -
					// 1.01 per axis and a random yaw are added. Otherwise square prefabs may take
					// a random quarter-turn.
					prefabsSpawnList.Add(new PrefabSpawnData
					{
						prefab = prefab,
						position = environmentData.randomizePositionAndRotation
							           ? prefabCenter + random.NextFloat2(-globalMap.CellSizeHalf + 1.01F, globalMap.CellSizeHalf - 1.01F).ToF3()
							           : prefabCenter,
						rotation = environmentData.randomizePositionAndRotation ? quaternion.Euler(0, math.radians(random.NextFloat(0, 360)), 0)
							           : allowedRandomizedStepRotation ? Constants.Rotations[random.NextInt(0, 4)] : rotation,
						isGroundTile = setMetadata.isGround,
						isWaterTile = setMetadata.isWater

					});
					return true;
				}
				
				// Swaps width and height so the next pass tests the footprint rotated by 90°.
				var swap = prefabSpawnDataSize;
				prefabSpawnDataSize.x = swap.y;
				prefabSpawnDataSize.y = swap.x;

				prefabEndCoords = cellCoords + prefabSpawnDataSize;
				// Keeps the orientation mask aligned with the swapped footprint and with the next
				// Constants.Rotations entry.
				LookRotationMaskCalculator.RotateClockwise(ref prefabCurrentOrientation);
				attemptCounter -= 1;
			}

			// The candidate is removed only after all four orientations fail. A successful
			// placement leaves it in cellsForCheck.
			cellsForCheck.Remove(cellForEval);
			
			return false;
		}

		/// <summary>
		/// Must run on the thread that owns the EntityManager, after the worker has produced
		/// prefabsSpawnList. Shoreline shader globals are set first. Ground and water tiles are
		/// collected for mesh merging, and all other entries are instantiated one by one. Deferred
		/// bar changes are applied afterwards, and the chunk meshes are built last.
		/// </summary>
		public static void ProcessEnvironmentSpawn(EntityManager entityManager, CurrentSettingsSingleton settings, GlobalMap globalMap, NativeParallelHashMap<int, Entity> prefabsMap,
		                                           List<PrefabSpawnData>  prefabsSpawnList)
		{
			var plainSize = settings.missionDifficultyConfiguration.mapGenerator.data.common.cellSize;
			// The shoreline material comes from the first prefab of the first size of biome index
			// 1. That RenderMesh's material is shared by every combined tile mesh.
			var shorelineMaterial = entityManager.GetSharedComponentData<RenderMesh>(prefabsMap[settings.missionDifficultyConfiguration.mapGenerator.data.bioms[1].prefabsSet.sizes[0].prefabs[0]]).material;
			
			// Replaces the static texture on every call. The shader reads it through the global
			// _ShorelineMapSDF property.
			_shorelineSDF = globalMap.GenerateShorelineTexture();
			// This is the map diagonal in cells: a 100×100 map gives sqrt(20000) ≈ 141.42. It is
			// also used as the downward extent of the wall mesh bounds.
			var maxDistanceInMap = math.sqrt(globalMap.MapFullCellSizeSquared * 2);
			Shader.SetGlobalTexture(ShorelineMapSDF,                _shorelineSDF);
			Shader.SetGlobalFloat(MapCellSize,                      globalMap.CellSize);
			Shader.SetGlobalFloat(MapCellSizeHalf,                  globalMap.CellSizeHalf);
			Shader.SetGlobalFloat(MapWidth,                         globalMap.MapFullCellSize);
			Shader.SetGlobalFloat(MapWidthHalf,                     globalMap.MapFullCellSize / 2);
			Shader.SetGlobalFloat(MapWidthFull,                     globalMap.MapFullCellSize * globalMap.CellSize);
			Shader.SetGlobalFloat(MapWidthFullHalf,                 globalMap.MapFullCellSize * globalMap.CellSizeHalf);
			Shader.SetGlobalFloat(ShorelineMapSDFMaxDistance,       maxDistanceInMap);
			Shader.SetGlobalFloat(BlendValue,                       shorelineMaterial.GetFloat(BlendValue));
			Shader.SetGlobalFloat(NoiseScale,                       shorelineMaterial.GetFloat(NoiseScale));
			Shader.SetGlobalFloat(NoiseFalloff,                     shorelineMaterial.GetFloat(NoiseFalloff));
			Shader.SetGlobalVector(NoiseOffset,                     shorelineMaterial.GetVector(NoiseOffset));
			// Keyed by 40-unit chunk coordinates. Each list later becomes one combined mesh
			// entity.
			var grassMeshes = new Dictionary<int2, List<CombineData>>();
			var wallMeshes  = new Dictionary<int2, List<CombineData>>();
			
			// Collects bar and obstacle changes during the loop. They take effect only at Playback
			// after all instances exist.
			var buffer = new EntityCommandBuffer(Allocator.Temp);

			for (var i = 0; i < prefabsSpawnList.Count; i++)
			{
				var spawnData = prefabsSpawnList[i];
				// Ground and water entries are not instantiated from their prefab. Only their
				// meshes are merged, and water additionally gets a bare obstacle entity.
				if (spawnData.isGroundTile || spawnData.isWaterTile)
				{
					var sortedTiles = spawnData.isGroundTile ? grassMeshes : wallMeshes;
					
					// The chunk comes from flooring the xz position over 40. Example: position
					// (95, y, -10) lands in chunk (2, -1), so the local offset is (15, 30) in xz.
					var currentChunk = (int2)math.floor(spawnData.position.xz / 40F);
					// Positions inside the combined mesh are relative to the chunk origin, where
					// CombineTiles places the entity.
					var localPosition = spawnData.position - ((float2)currentChunk * 40F).ToF3();

					if (!sortedTiles.ContainsKey(currentChunk))
					{
						var newCombineList = new List<CombineData>();
						sortedTiles.Add(currentChunk, newCombineList);
					}

					sortedTiles[currentChunk].Add(new CombineData
					{
						matrix = float4x4.TRS(localPosition, spawnData.rotation, (float3)1F),
						mesh   = entityManager.GetSharedComponentData<RenderMesh>(prefabsMap[spawnData.prefab]).mesh
					});

					if (spawnData.isWaterTile)
					{
						// The water obstacle entity has a transform and the prefab's
						// NavigationObstacleBase data, but no render components of its own.
						var waterInstance = entityManager.CreateEntity(
							typeof(Translation),
							typeof(Rotation),
							typeof(Static),
							typeof(NavigationObstacleBase),
							typeof(LocalToWorld));

						entityManager.SetComponentData(waterInstance, new Translation {Value = spawnData.position});
						entityManager.SetComponentData(waterInstance, new Rotation
						{
							Value = spawnData.rotation
						});

						entityManager.SetComponentData(waterInstance, entityManager.GetComponentData<NavigationObstacleBase>(prefabsMap[spawnData.prefab]));
					}
				}
				else
				{
					// The playable area is centred on the origin with half-width
					// PlayableMapCellSize × cellSize / 2. For 50 cells of size 4, x and z must lie
					// in [-100, 100).
					var outsideRange = spawnData.position.x < -globalMap.PlayableMapCellSize * plainSize / 2f ||
					                   spawnData.position.x >= globalMap.PlayableMapCellSize * plainSize / 2f   ||
					                   spawnData.position.z < -globalMap.PlayableMapCellSize * plainSize / 2f   ||
					                   spawnData.position.z >= globalMap.PlayableMapCellSize * plainSize / 2f;

					// Berry bushes outside the playable area are not spawned at all. Other
					// decoration outside is still spawned, with gameplay components removed below.
					if (outsideRange && entityManager.HasComponent<BerryBush>(prefabsMap[spawnData.prefab])) continue;

					//Да простят меня боги оптимизации за такое, но простое создание занимает в один поток 5-23 млс, если использвать
					//thread-safe способ создания, то всё поднимается до 15-21млс(типичный показатель конкуренции за основной ресурс).
					//Инстанциирование непродуктивный режим в относительной перспективе, но для первоначального пула этот вариант будет верен и мы списываем его на debug с потенциалом для замены на полноценный способ
					var instance = entityManager.Instantiate(prefabsMap[spawnData.prefab]);

					// These transforms are set right after instantiation, before anything reads
					// the instance's position.
					entityManager.SetComponentData(instance, new Translation {Value = spawnData.position});
					entityManager.SetComponentData(instance, new Rotation {Value    = spawnData.rotation});
					entityManager.AddComponent<Static>(instance);

					// Gives each animated linked child of a resource a random start time between 0
					// and 10. It uses UnityEngine.Random, which is independent of the map seed.
					if (entityManager.HasComponent<ResourceSource>(instance) && entityManager.HasComponent<LinkedEntityGroup>(instance))
					{
						var linkedEntities = entityManager.GetBuffer<LinkedEntityGroup>(instance);

						for (int j = 0; j < linkedEntities.Length; j++)
						{
							if (entityManager.HasComponent<MmAnimationPropertyTime>(linkedEntities[j].Value))
								entityManager.SetComponentData(linkedEntities[j].Value,
								                               new MmAnimationPropertyTime {Value = Random.Range(0F, 10F)});
						}
					}

					// Receives the final position and rotation directly. Its buffered changes wait
					// for the Playback below.
					UtilityMethods.PrecomputeProjectileObstacles(entityManager, instance, spawnData.position, spawnData.rotation, ref buffer);

					// Only instances inside the playable area get their progress bar set to full.
					if (!outsideRange)
						ProcessProgressBars(entityManager, instance, ref buffer);
					// Called for every non-tile instance. It decides inside itself whether to
					// register the resource or strip it.
					ProcessResourceSources(entityManager, instance, globalMap, spawnData, settings, outsideRange, ref buffer);
					// Decoration outside the playable area loses its Tree and
					// GatheringAnimationData components, so those systems ignore it.
					if (outsideRange)
					{
						if (entityManager.HasComponent<Components.Tree>(instance))
							entityManager.RemoveComponent<Components.Tree>(instance);
						if (entityManager.HasComponent<GatheringAnimationData>(instance))
							entityManager.RemoveComponent<GatheringAnimationData>(instance);
					}
				}
			}

			// Applies the queued bar fills, bar offsets and obstacle data after all direct
			// EntityManager changes in the loop.
			buffer.Playback(entityManager);
			
			CombineTiles(entityManager, shorelineMaterial, grassMeshes, true,  maxDistanceInMap);
			CombineTiles(entityManager, shorelineMaterial,  wallMeshes, false,  maxDistanceInMap);
		}

		/// <summary>
		/// Creates one static render entity per non-empty chunk. All tile meshes of the chunk are
		/// merged, using only submesh 0 of each mesh.
		/// </summary>
		private static void CombineTiles(EntityManager entityManager, Material mat, Dictionary<int2, List<CombineData>> meshFilters, bool isGround, float maxDistance)
		{
			// The layer is resolved by name. It is applied only to ground meshes, while wall
			// meshes use layer 0.
			var nameToLayer = LayerMask.NameToLayer("IgnoreSilhouettesHighlight");
			foreach (var meshTileIndex in meshFilters.Keys)
			{
				if(meshFilters[meshTileIndex].Count == 0) continue;
				
				var worldPosition = (float2)meshTileIndex * 40F;

				var combine = new CombineInstance[meshFilters[meshTileIndex].Count];

				int i = 0;
				for (; i < meshFilters[meshTileIndex].Count; i++)
				{
					combine[i].mesh         = meshFilters[meshTileIndex][i].mesh;
					combine[i].subMeshIndex = 0;
					combine[i].transform    = meshFilters[meshTileIndex][i].matrix;
				}

				// 32-bit indices let a chunk's combined mesh exceed 65535 vertices.
				var combinedMesh = new Mesh() { indexFormat = IndexFormat.UInt32 };
				
				// The transforms here are chunk-local TRS matrices with unit scale, built in
				// ProcessEnvironmentSpawn.
				combinedMesh.CombineMeshes(combine);
				combinedMesh.RecalculateBounds();

				// Water or wall meshes have their bounds lowered to -maxDistance in y, so frustum
				// culling tests against this taller box.
				if (!isGround)
				{
					var newBound = combinedMesh.bounds;
					var newMin = newBound.min;
					newMin.y = -maxDistance;
					newBound.min = newMin;
					combinedMesh.bounds = newBound;
				}
				
				// The entity sits at the chunk origin (chunk × 40 in xz), matching the local
				// offsets stored in the mesh.
				var combinedMeshEntity = entityManager.CreateEntity(typeof(Rotation), typeof(Translation), typeof(Static));
				entityManager.SetComponentData(combinedMeshEntity, new Translation{ Value = worldPosition.ToF3() });
				entityManager.AddComponent<Static>(combinedMeshEntity);
				// Ground chunks are tagged with GroundTag and use the named layer. Both variants
				// disable shadow casting, receive shadows, and force no motion vectors.
				if (isGround)
				{
					entityManager.AddComponent<GroundTag>(combinedMeshEntity);
					RenderMeshUtility.AddComponents(
						combinedMeshEntity,
						entityManager, new RenderMeshDescription(
							mesh: combinedMesh,
							material: mat,
							shadowCastingMode: ShadowCastingMode.Off,
							receiveShadows: true,
							motionVectorGenerationMode: MotionVectorGenerationMode.ForceNoMotion,
							layer: nameToLayer,
							culling: RenderMeshCullingOption.FrustumCulling
						));
				}
				else
				{
					RenderMeshUtility.AddComponents(
						combinedMeshEntity,
						entityManager, new RenderMeshDescription(
							mesh: combinedMesh,
							material: mat,
							shadowCastingMode: ShadowCastingMode.Off, 
							receiveShadows: true,
							motionVectorGenerationMode: MotionVectorGenerationMode.ForceNoMotion,
							layer: 0,
							culling: RenderMeshCullingOption.FrustumCulling
						));
				}
			}
		}
		
		/// <summary>
		/// Does nothing for instances without ResourceSourceBase. Outside the playable area it
		/// strips the resource and destroys its bar immediately. Inside, it registers the covered
		/// cells and queues a bar height change.
		/// </summary>
		private static void ProcessResourceSources(EntityManager entityManager, Entity instance, GlobalMap globalMap, PrefabSpawnData spawnData, CurrentSettingsSingleton settings, bool outsideRange, ref EntityCommandBuffer buffer)
		{
			if (!entityManager.HasComponent<ResourceSourceBase>(instance))
			{
				return;
			}

			//Решил оставить проверку здесь, чтобы немного разгрузить поиск для главного метода, думаю в том случае, когда объект является частью ресурса но
			//находится за пределами лвл зоны, то он бы утёк в основную карту, где его наличие бы подразумевалось как обычного ресурса равного по классу со всеми другими.
			if (outsideRange)
			{
				// Both components are removed together. Any instance that has ResourceSourceBase
				// is assumed to also carry ResourceSource.
				entityManager.RemoveComponent<ResourceSourceBase>(instance);
				entityManager.RemoveComponent<ResourceSource>(instance);
				if (entityManager.HasComponent<ProgressBarReference>(instance))
				{
					var bar = entityManager.GetComponentData<ProgressBarReference>(instance).Bar;
					entityManager.DestroyEntity(bar);
					entityManager.RemoveComponent<ProgressBarReference>(instance);
				}

				return;
			}

			// Reads the instance's own EnvironmentPrefab for its cell size. The instance must
			// therefore keep that component.
			FillResourceSourcesMap(instance, spawnData.position, spawnData.rotation, entityManager.GetComponentData<EnvironmentPrefab>(instance), globalMap);

			if (entityManager.HasComponent<ProgressBarReference>(instance))
			{
				var bar         = entityManager.GetComponentData<ProgressBarReference>(instance).Bar;
				var barOffset   = 0F;
				// The height offset is looked up from the flags of the cell under the instance's
				// centre.
				var currentCell = globalMap.GetFullMapCellValueByPos(spawnData.position.xz);
				if (currentCell.IsAllBitSet(GlobalMapCellFlags.SmallCliff))
				{
					barOffset = settings.globalSettings.data.smallCliffResourceBarOffset;
				}
				if (currentCell.IsAllBitSet(GlobalMapCellFlags.BigCliff))
				{
					barOffset = settings.globalSettings.data.bigCliffResourceBarOffset;
				}

				// The checks run in order, so a later match overwrites an earlier one. A cell with
				// both SmallCliff and FishResource ends up with the fish offset.
				if (currentCell.IsAllBitSet(GlobalMapCellFlags.FishResource))
				{
					barOffset = settings.globalSettings.data.fishResourceBarOffset;
				}

				// Keeps the bar's current xz and sets its height to the chosen offset, which is 0
				// when no flag matched.
				buffer.SetComponent(bar, new Translation { Value = entityManager.GetComponentData<Translation>(bar).Value.xz.ToF3(barOffset) });
			}

		}
		
		/// <summary>
		/// Queues a full (1) fill value for the instance's bar, if it has one. The change takes
		/// effect at Playback.
		/// </summary>
		private static void ProcessProgressBars(EntityManager entityManager, Entity instance, ref EntityCommandBuffer buffer)
		{
			if (entityManager.HasComponent<ProgressBarReference>(instance))
			{
				var bar = entityManager.GetComponentData<ProgressBarReference>(instance).Bar;
				buffer.SetComponent(bar, new BarFillPercent { Value = 1F });
			}
		}
		
		/// <summary>
		/// Adds an entry to globalMap.ResourceSources for every playable cell under the prefab's
		/// rotated footprint. Each entry points at this instance.
		/// </summary>
		public static void FillResourceSourcesMap(Entity instance, float3 position, quaternion rotation, EnvironmentPrefab environmentPrefab, GlobalMap globalMap)
		{
			// The local corners are the footprint half-extent minus 0.1 cell, scaled to world
			// units. Shrinking keeps the sample points off shared cell borders.
			var leftBottom = new float2(-(float2)environmentPrefab.value.Value.cellSize / 2F + 0.1F).ToF3() * globalMap.CellSize;
			var rightTop   = new float2((float2)environmentPrefab.value.Value.cellSize / 2F - 0.1F).ToF3() * globalMap.CellSize;

			// Unit-scale TRS, so only the rotation and the translation move the corners.
			var matrix = float4x4.TRS(position, rotation, (float3)1F);

			float3 worldLeftBottom = math.mul(matrix, new float4(leftBottom, 1F)).xyz;
			float3 worldRightTop   = math.mul(matrix, new float4(rightTop, 1F)).xyz;

			// Re-sorts the transformed corners per axis. After a 90° rotation, min and max are
			// still an axis-aligned box.
			var beginCell = math.min(worldLeftBottom, worldRightTop).xz;
			var endCell   = math.max(worldLeftBottom, worldRightTop).xz;


			// Samples start at the box minimum and advance one cell size at a time. Example: a
			// 2-cell width with CellSize 4 spans 7.2 units, giving samples at +0 and +4, one in
			// each covered cell.
			for (var i = beginCell.y; i < endCell.y; i += globalMap.CellSize)
			{
				for (var k = beginCell.x; k < endCell.x; k += globalMap.CellSize)
				{
					globalMap.ResourceSources.Add(globalMap.GetPlayableMapCellIndex(new float2(k, i)), instance);
				}
			}
		}
		
		/// <summary>
		/// A heap entry for one size variant of one prefab set, with the placement rules it
		/// carries. HeapIndex is the slot used by NativeHeap.
		/// </summary>
		private struct SetMetadata : INativeHeapItem<SetMetadata>, System.IComparable<SetMetadata>, System.IEquatable<SetMetadata>
		{
			public EnvironmentPrefabsElement setElement;
			public GlobalMapCellFlags setMask;
			public int sortIndex;
			public int groupIndex;
			public int placeBiom;
			public bool overrideCellprefab;

			public int HeapIndex { get; set; }
			public bool isWater;
			public bool isGround;

			/// <summary>
			/// Orders by footprint area in cells, plus PRIORITY_OFFSET for top-priority entries.
			/// Example: a 2×3 biome size compares as 6, while a 1×1 resource size compares as
			/// 50001.
			/// </summary>
			[Attributes.ExcludeFromDocs]
			public int CompareTo(SetMetadata other) =>
				(setElement.spawnCellSize.x * setElement.spawnCellSize.y + (sortIndex >= PRIORITY_OFFSET ? PRIORITY_OFFSET : 0))
				.CompareTo((other.setElement.spawnCellSize.x * other.setElement.spawnCellSize.y) + (other.sortIndex >= PRIORITY_OFFSET ? PRIORITY_OFFSET : 0));

			/// <summary>
			/// Equality looks only at sortIndex, which is unique per pushed entry because
			/// BuildPrefabsSetMetadata increments it after each push.
			/// </summary>
			[Attributes.ExcludeFromDocs]
			public bool Equals(SetMetadata other) => sortIndex == other.sortIndex;

			/// <summary>
			/// Consistent with Equals, since both use only sortIndex.
			/// </summary>
			[Attributes.ExcludeFromDocs]
			public override int GetHashCode() => sortIndex;
		}
	}
}
