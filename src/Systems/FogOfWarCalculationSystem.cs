/*
 * Keeps two fog-of-war grids up to date from the positions and radii of fog-affecting entities: a
 * "dynamic" grid of cells seen in the current cycle and a "static" grid of cells ever revealed.
 * Every FogUpdateRate seconds one of two paths fills private double buffers: a Burst job when
 * compute shaders are unsupported, or a compute shader whose results come back through
 * asynchronous GPU readbacks. DoMapsCopy then publishes those buffers to the public NativeArrays
 * and the SubUpdates compute buffers, and clears the dynamic double buffer so each cycle starts
 * with nothing visible while the static grid keeps accumulating. InitMaps must run before any
 * update path, and OnDestroy waits for jobs and readbacks before freeing memory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Components;
using Components.RawComponents;
using Components.SingletonComponents;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Utility;
using InterfacesStorage = Utility.InterfacesStorage;

namespace Systems
{
   /// <summary>
   /// Placed first in the simulation group, so systems later in the group read the maps published
   /// earlier in this same frame.
   /// </summary>
   [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
   public class FogOfWarCalculationSystem : SystemBase, InterfacesStorage.IReloadableSystem
   {
      /// <summary>
      /// Shader property IDs are resolved once and shared by every instance; the names must match
      /// the compute shader and the global buffer name the fog rendering reads.
      /// </summary>
      private static int              _affectorsPropertyId = Shader.PropertyToID("Affectors");
      private static int              _dynamicMapPropertyId = Shader.PropertyToID("DynamicMap");
      private static int              _staticMapPropertyId = Shader.PropertyToID("StaticMap");
      private static int              _affectorsCountPropertyId = Shader.PropertyToID("AffectorsCount");
      private static int              _halfMapSizePropertyId = Shader.PropertyToID("HalfMapSize");
      private static int              _mapSizePropertyId = Shader.PropertyToID("MapSize");
      /// <summary>
      /// Seconds between recalculations; both paths reload _fogUpdateTimer with it after starting a
      /// cycle.
      /// </summary>
      public static  float            FogUpdateRate = 0.3f;

      /// <summary>
      /// Created with SubUpdates so DoMapsCopy can write into them directly through
      /// BeginWrite/EndWrite instead of uploading with SetData.
      /// </summary>
      public static   ComputeBuffer       DynamicFogComputeBuffer;
      public static   ComputeBuffer       StaticFogComputeBuffer;

      /// <summary>
      /// Published dynamic grid, one int per cell in row-major order (key = y * mapSize + x); 1
      /// marks a cell seen in the last finished cycle.
      /// </summary>
      public static NativeArray<int> FogMapDynamic;
      /// <summary>
      /// Completed before FogMapDynamic is overwritten, so any job handle stored here by a reader
      /// finishes before the copy.
      /// </summary>
      public static JobHandle       FogMapDynamicDependency;
      /// <summary>
      /// Published static grid; cells only ever go from 0 to 1 because its double buffer is never
      /// cleared.
      /// </summary>
      public static NativeArray<int> FogMapStatic;

      //cache
      private EntityQuery            _affectors;
      /// <summary>
      /// Handle of the PopulateFogMaps job on the CPU path; it owns the double buffers until
      /// completed.
      /// </summary>
      private JobHandle              _populateDependency;
      /// <summary>
      /// Working copies that jobs, readbacks and uploads write; the public maps only change inside
      /// DoMapsCopy.
      /// </summary>
      private NativeArray<int>      _fogMapDynamicDoubleBuffer;
      private NativeArray<int>      _fogMapStaticDoubleBuffer;
      private ComputeBuffer          _affectorsBuffer;
      private ComputeBuffer          _fogMapDynamicPopulationBuffer;
      private ComputeBuffer          _fogMapStaticPopulationBuffer;
      /// <summary>
      /// False while a CPU cycle is scheduled but not yet completed.
      /// </summary>
      private bool                   _completedJobUpdate = true;
      private AsyncGPUReadbackRequest _requestDynamic;
      private AsyncGPUReadbackRequest _requestStatic;
      /// <summary>
      /// x is set when the dynamic readback has arrived and y when the static one has; the maps are
      /// published only when both are set.
      /// </summary>
      private bool2                  _doMapsCopy;

      private ComputeShader _fogOfWarComputeShader;
      private int           _fogOfWarComputeShaderKernel;
      /// <summary>
      /// Thread-group size of the kernel in x and y, used to work out how many groups to dispatch.
      /// </summary>
      private uint2         _fogOfWarKernelSize;
      private bool          _computeShaderSupported;
      /// <summary>
      /// Counts down by Time.DeltaTime in DoComputeShaderFogOfWar on every update; a cycle may
      /// start only once it reaches zero or below.
      /// </summary>
      private float         _fogUpdateTimer;

      public unsafe void InitMaps(int[] loadedMap = null)
      {
         // Makes repeated calls, such as each OnStartRunning, do nothing until OnDestroy has
         // disposed the maps.
         if (FogMapDynamic.IsCreated) return;

         var settings = this.GetSingleton<CurrentSettingsSingleton>();
         FogMapDynamic = new NativeArray<int>(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Allocator.Persistent);
         FogMapStatic = new NativeArray<int>(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Allocator.Persistent);
         // Every grid and buffer holds GlobalFieldSizeSqr ints, one per cell of a
         // GlobalFieldSize-by-GlobalFieldSize square.
         DynamicFogComputeBuffer = new ComputeBuffer(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Marshal.SizeOf(typeof(int)), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
         StaticFogComputeBuffer = new ComputeBuffer(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Marshal.SizeOf(typeof(int)), ComputeBufferType.Default, ComputeBufferMode.SubUpdates);
         // Only the dynamic compute buffer is bound globally; the static one is bound nowhere in
         // this system.
         Shader.SetGlobalBuffer(_dynamicMapPropertyId, DynamicFogComputeBuffer);
         _fogMapDynamicPopulationBuffer = new ComputeBuffer(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Marshal.SizeOf(typeof(int)));
         _fogMapStaticPopulationBuffer = new ComputeBuffer(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Marshal.SizeOf(typeof(int)));

         // With the sandbox cheat, every grid is filled with 1 once and the method returns before
         // the double buffers and the compute shader are set up, so OnUpdate must return early in
         // the same case.
         if (settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
         {
            var sandboxOverride = settings.sandboxOverride;
            if (sandboxOverride != null && sandboxOverride.Value.cheats.removeFogOfWar)
            {
               var fogMapDynamic = FogMapDynamic;
               var fogMapStatic = FogMapStatic;
               Job.WithCode(() =>
               {
                  for (var i = 0; i < fogMapDynamic.Length; i++)
                  {
                     fogMapDynamic[i] = 1;
                     fogMapStatic[i] = 1;
                  }
               }).Run();

               // The dynamic array is the source for both GPU buffers because both arrays were
               // just filled with the same values.
               var dynamicWrite = DynamicFogComputeBuffer.BeginWrite<int>(0, FogMapDynamic.Length);
               var staticWrite = StaticFogComputeBuffer.BeginWrite<int>(0, FogMapStatic.Length);
               // Byte count is cells times 4, the size of an int.
               var size = fogMapDynamic.Length * 4;
               var source = fogMapDynamic.GetUnsafeReadOnlyPtr();
               UnsafeUtility.MemCpy(dynamicWrite.GetUnsafePtr(), source, size);
               UnsafeUtility.MemCpy(staticWrite.GetUnsafePtr(), source, size);
               DynamicFogComputeBuffer.EndWrite<int>(DynamicFogComputeBuffer.count);
               StaticFogComputeBuffer.EndWrite<int>(StaticFogComputeBuffer.count);
               _fogMapDynamicPopulationBuffer.SetData(FogMapDynamic);
               _fogMapStaticPopulationBuffer.SetData(FogMapStatic);
               RenderFeatureUtilities.IsDirty<FogOfWarRenderFeature>();
               RefreshFogOfWarRenderFeature();
               return;
            }
         }

         // A save's explored map seeds only the static double buffer; CopyFrom requires loadedMap
         // to hold exactly GlobalFieldSizeSqr ints.
         _fogMapDynamicDoubleBuffer = new NativeArray<int>(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Allocator.Persistent);
         _fogMapStaticDoubleBuffer = new NativeArray<int>(settings.missionDifficultyConfiguration.GlobalFieldSizeSqr, Allocator.Persistent);
         if (loadedMap != null)
         {
            _fogMapStaticDoubleBuffer.CopyFrom(loadedMap);
         }

         _computeShaderSupported = SystemInfo.supportsComputeShaders;
         _fogOfWarComputeShader = settings.globalSettings.data.fogOfWarComputeShader;
         // The kernel is looked up by name, so renaming it in the shader breaks this call.
         _fogOfWarComputeShaderKernel = _fogOfWarComputeShader.FindKernel("CSCalculateFogFromCells");
         _fogOfWarComputeShader.GetKernelThreadGroupSizes(_fogOfWarComputeShaderKernel, out var x, out var y, out var z);
         _fogOfWarKernelSize = new uint2(x, y);

         // The kernel reads and writes the population buffers, which also go to the render
         // feature; the double buffers are uploaded into them before each dispatch.
         _fogOfWarComputeShader.SetBuffer(_fogOfWarComputeShaderKernel, _dynamicMapPropertyId, _fogMapDynamicPopulationBuffer);
         _fogOfWarComputeShader.SetBuffer(_fogOfWarComputeShaderKernel, _staticMapPropertyId, _fogMapStaticPopulationBuffer);

         RenderFeatureUtilities.IsDirty<FogOfWarRenderFeature>();
         RefreshFogOfWarRenderFeature();
      }

      [Attributes.ExcludeFromDocs]
      protected override void OnStartRunning()
      {
         InitMaps();
      }

      [Attributes.ExcludeFromDocs]
      protected override void OnCreate()
      {
         // The two descriptions are combined: the first takes live, placed, finished affectors,
         // and the second adds every entity with FogRevealerTag even if it also carries one of the
         // excluded components.
         _affectors = GetEntityQuery(new EntityQueryDesc
         {
            All = new[]
            {
               ComponentType.ReadOnly<AffectFogBase>(), ComponentType.ReadOnly<Translation>()
            },
            None = new[]
            {
               ComponentType.ReadOnly<Dead>(),
               ComponentType.ReadOnly<IsInside>(),
               ComponentType.ReadOnly<Exploded>(),
               ComponentType.ReadOnly<InTraining>(),
               ComponentType.ReadOnly<GhostCitizen>(),
               ComponentType.ReadOnly<DelayedDestroy>(),
               ComponentType.ReadOnly<InConstruction>(),
               ComponentType.ReadOnly<CurrentBuildingForConstruction>(),
            }
         }, new EntityQueryDesc
         {
            All = new[]
            {
               ComponentType.ReadOnly<FogRevealerTag>(), ComponentType.ReadOnly<AffectFogBase>(), ComponentType.ReadOnly<Translation>()
            }
         });

         // The system does not update until both singletons exist, which InitMaps and the update
         // methods rely on when they read settings.
         RequireSingletonForUpdate<CurrentSettingsSingleton>();
         RequireSingletonForUpdate<GameRunningSingleton>();
      }

      [Attributes.ExcludeFromDocs]
      protected override void OnDestroy()
      {
         // Pending readback callbacks write into the double buffers, so they must finish before
         // those arrays are disposed.
         AsyncGPUReadback.WaitAllRequests();
         // The CPU job still owns the double buffers until it completes.
         _populateDependency.Complete();
         if (_fogMapDynamicDoubleBuffer.IsCreated) _fogMapDynamicDoubleBuffer.Dispose();
         if (_fogMapStaticDoubleBuffer.IsCreated) _fogMapStaticDoubleBuffer.Dispose();

         if (FogMapDynamic.IsCreated) FogMapDynamic.Dispose();
         if (FogMapStatic.IsCreated) FogMapStatic.Dispose();

         _fogMapDynamicPopulationBuffer?.Release();
         _fogMapStaticPopulationBuffer?.Release();
         DynamicFogComputeBuffer?.Release();
         StaticFogComputeBuffer?.Release();
         _affectorsBuffer?.Dispose();
         _affectorsBuffer = null;
      }

      [Attributes.ExcludeFromDocs]
      protected override void OnUpdate()
      {
         if (RenderFeatureUtilities.IsDirty<FogOfWarRenderFeature>())
         {
            RefreshFogOfWarRenderFeature();
         }

         var settings = GameState.Settings;
         if (settings.missionConfiguration.type == MissionConfiguration.MissionType.Sandbox)
         {
            var sandboxOverride = settings.sandboxOverride;
            // Returns before the update paths run, since the double buffers were never created in
            // this mode.
            if (sandboxOverride != null && sandboxOverride.Value.cheats.removeFogOfWar)
            {
               return;
            }
         }

         // Only one path does work: the job path returns at once when compute shaders are
         // supported, and the compute path checks the opposite.
         DoJobsFogOfWar();
         DoComputeShaderFogOfWar();
      }

      private void RefreshFogOfWarRenderFeature()
      {
         if (RenderFeatureUtilities.TryGetRenderFeature<FogOfWarRenderFeature>(out var feature))
         {
            // The render feature receives the population buffers, which the compute kernel writes
            // and which the sandbox cheat fills with 1.
            feature.ExternalInitialize(this.GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.GlobalFieldSize,
               _fogMapDynamicPopulationBuffer, _fogMapStaticPopulationBuffer, true);
         }
      }

      private void DoJobsFogOfWar()
      {
         // Each guard leaves the published maps unchanged this frame; the third one waits for the
         // previous job without blocking the main thread.
         if (_affectors.IsEmptyIgnoreFilter) return;
         if (_computeShaderSupported) return;
         if (!_populateDependency.IsCompleted) return;

         // The job has finished, so Complete only returns ownership of the double buffers; the
         // next DoMapsCopy may then read them.
         if (!_completedJobUpdate)
         {
            _populateDependency.Complete();
            FogMapDynamicDependency.Complete();
            _completedJobUpdate = true;
         }

         // The timer is read before DoComputeShaderFogOfWar decrements it later in the same
         // update.
         if (_fogUpdateTimer > 0f) return;
         _completedJobUpdate = false;
         _fogUpdateTimer = FogUpdateRate;
         // Publishes the grids filled by the previous job and clears the dynamic buffer before the
         // new job writes, so published maps lag by one cycle.
         DoMapsCopy();

         // Both arrays come from the same query in the same order, so index i in each belongs to
         // the same entity.
         var affectors = _affectors.ToComponentDataArray<AffectFogBase>(Allocator.TempJob);
         var translations = _affectors.ToComponentDataArray<Translation>(Allocator.TempJob);

         var settings = this.GetSingleton<CurrentSettingsSingleton>();
         // Scheduled as a single-threaded IJobFor with one iteration per affector, so writes to
         // overlapping cells never run at the same time.
         _populateDependency = new PopulateFogMaps
         {
            dynamicBuffer = _fogMapDynamicDoubleBuffer,
            staticBuffer = _fogMapStaticDoubleBuffer,
            affectFogBaseData = affectors,
            translationData = translations,
            mapSize = settings.missionDifficultyConfiguration.GlobalFieldSize,
            halfMapSize = settings.missionDifficultyConfiguration.GlobalFieldSizeHalf
         }.Schedule(_affectors.CalculateEntityCountWithoutFiltering(), default);

         // The temporary arrays are freed when the job finishes, tying their lifetime to
         // _populateDependency.
         affectors.Dispose(_populateDependency);
         translations.Dispose(_populateDependency);
      }

      private void DoComputeShaderFogOfWar()
      {
         _fogUpdateTimer -= Time.DeltaTime;
         // A new dispatch needs both previous readbacks finished and not waiting to be published;
         // otherwise a new request would replace them before the copy.
         if (!_affectors.IsEmptyIgnoreFilter && _computeShaderSupported && !math.all(_doMapsCopy) && _requestDynamic.done && _requestStatic.done)
         {
            if (_fogUpdateTimer > 0f) return;
            _fogUpdateTimer = FogUpdateRate;

            var settings = this.GetSingleton<CurrentSettingsSingleton>();
            var affectors = _affectors.ToComponentDataArray<AffectFogBase>(Allocator.TempJob);
            var translations = _affectors.ToComponentDataArray<Translation>(Allocator.TempJob);
            // Packs each affector into a 12-byte AffectorInfo (float2 position plus int radius),
            // the stride of the GPU buffer.
            var affectorInfos = new NativeArray<AffectorInfo>(translations.Length, Allocator.TempJob);

            new ReinterpretJob
            {
               affectors = affectors,
               translations = translations,
               affectorInfos = affectorInfos
            }.ScheduleParallel(affectorInfos.Length, 32, default).Complete();
            // Sorted by AffectorInfo.Compare, largest radius first.
            affectorInfos.SortJob(new AffectorInfo()).Schedule().Complete();

            // The GPU buffer is recreated and rebound only when the number of affectors changes;
            // otherwise the same buffer is refilled.
            if (_affectorsBuffer == null || _affectorsBuffer.count != affectorInfos.Length)
            {
               _affectorsBuffer?.Release();
               _affectorsBuffer = new ComputeBuffer(affectorInfos.Length, Marshal.SizeOf(typeof(AffectorInfo)));
               _fogOfWarComputeShader.SetBuffer(_fogOfWarComputeShaderKernel, _affectorsPropertyId, _affectorsBuffer);
            }

            _affectorsBuffer.SetData(affectorInfos);

            // Uploading the current double buffers gives the kernel the static cells revealed so
            // far and a dynamic grid that DoMapsCopy last cleared.
            _fogMapDynamicPopulationBuffer.SetData(_fogMapDynamicDoubleBuffer);
            _fogMapStaticPopulationBuffer.SetData(_fogMapStaticDoubleBuffer);

            _fogOfWarComputeShader.SetInt(_affectorsCountPropertyId, affectorInfos.Length);
            _fogOfWarComputeShader.SetInt(_halfMapSizePropertyId, settings.missionDifficultyConfiguration.GlobalFieldSizeHalf);
            _fogOfWarComputeShader.SetInt(_mapSizePropertyId, settings.missionDifficultyConfiguration.GlobalFieldSize);
            // The quotient is whole-number division, and the extra group covers any remainder: a
            // side of 250 cells with 8-thread groups gives 31 + 1 = 32 groups.
            _fogOfWarComputeShader.Dispatch(_fogOfWarComputeShaderKernel,
               (int)math.ceil(settings.missionDifficultyConfiguration.GlobalFieldSize / _fogOfWarKernelSize.x) + 1,
               (int)math.ceil(settings.missionDifficultyConfiguration.GlobalFieldSize / _fogOfWarKernelSize.y) + 1, 1);

            affectors.Dispose();
            translations.Dispose();
            affectorInfos.Dispose();

            // Each callback sets its flag and then copies the data into its double buffer; on an
            // error the flag is still set, so the unchanged buffer is published.
            _requestDynamic = AsyncGPUReadback.Request(_fogMapDynamicPopulationBuffer, (request) =>
            {
               _doMapsCopy.x = true;
               GetBufferDataBack(request, _fogMapDynamicDoubleBuffer);
            });
            _requestStatic = AsyncGPUReadback.Request(_fogMapStaticPopulationBuffer, (request) =>
            {
               _doMapsCopy.y = true;
               GetBufferDataBack(request, _fogMapStaticDoubleBuffer);
            });
         }
         
         // Runs every update, so publication happens on the first update after both readbacks have
         // arrived, even while the timer is still counting.
         if (!math.all(_doMapsCopy)) return;

         // Resetting both flags here lets the next dispatch start once the timer has elapsed.
         FogMapDynamicDependency.Complete();
         _doMapsCopy.x = false;
         _doMapsCopy.y = false;
         DoMapsCopy();
      }

      private unsafe void GetBufferDataBack(AsyncGPUReadbackRequest request, NativeArray<int> map)
      {
         // On an error the target array keeps its previous contents.
         if (request.hasError)
         {
            Debug.Log("GetBufferDataBack has error!");
            return;
         }
         
         NativeArray<int> data = request.GetData<int>();
         // Copies the whole map, map.Length * 4 bytes; the readback holds the same number of ints
         // because the buffer and array share GlobalFieldSizeSqr.
         var size = map.Length * 4;
         var target = map.GetUnsafePtr();
         Job.WithCode(() => UnsafeUtility.MemCpy(target, data.GetUnsafePtr(), size)).Run();
      }

      private void DoMapsCopy()
      {
         // Sources are the double buffers; targets are the public arrays and write views of the
         // two compute buffers, which stay open until the EndWrite calls below.
         CopyMaps.DoCopy(FogMapDynamic, FogMapStatic,
            DynamicFogComputeBuffer.BeginWrite<int>(0, FogMapDynamic.Length), StaticFogComputeBuffer.BeginWrite<int>(0, FogMapStatic.Length),
            _fogMapDynamicDoubleBuffer, _fogMapStaticDoubleBuffer);
         // Only the dynamic working grid is zeroed; the static one carries every revealed cell
         // into the next cycle.
         ClearDynamicMap.DoClear(_fogMapDynamicDoubleBuffer);
         DynamicFogComputeBuffer.EndWrite<int>(DynamicFogComputeBuffer.count);
         StaticFogComputeBuffer.EndWrite<int>(StaticFogComputeBuffer.count);
      }

      public void ManualDestroy()
      {
         // ManualDestroy and ManualCreate let reloading run the same teardown and setup as the
         // system's own lifecycle.
         OnDestroy();
      }

      public void ManualCreate()
      {
         OnCreate();
      }

      [BurstCompile]
      private struct PopulateFogMaps : IJobFor
      {
         [ReadOnly]public int                                             mapSize;
         [ReadOnly] public int                                           halfMapSize;
         [ReadOnly] public NativeArray<AffectFogBase>                    affectFogBaseData;
         [ReadOnly] public NativeArray<Translation>                      translationData;
         [NativeDisableParallelForRestriction] public NativeArray<int> dynamicBuffer;
         [NativeDisableParallelForRestriction] public NativeArray<int> staticBuffer;

         public void Execute(int index)
         {
            // A positive modifierTotalValue replaces the base radius from the blob; zero or a
            // negative value falls back to the base.
            var radius = affectFogBaseData[index].modifierTotalValue <= 0
               ? affectFogBaseData[index].value.Value.affectRadius
               : affectFogBaseData[index].modifierTotalValue;
            var translation = translationData[index].Value;
            var radSqr = radius * radius;
            // World x/z is shifted by half the map and clamped inside [0, mapSize), so out-of-map
            // positions land on border cells. With mapSize 256 and halfMapSize 128, (-3.4, 10.2)
            // becomes (124.6, 138.2) and floors to cell (124, 138).
            var positionOffset = math.floor(math.clamp(translation.xz + halfMapSize, 0, mapSize - 0.01f));
            // Row-major key: 138 * 256 + 124 = 35452 for the example above.
            var key = (int)math.mad(positionOffset.y, mapSize, positionOffset.x);
            staticBuffer[key] = 1;
            dynamicBuffer[key] = 1;
            // Only one quadrant of the square is scanned, and each offset is mirrored into the
            // other three; cells on the axes are written more than once, which is harmless because
            // every write stores 1.
            for (var i = -radius; i <= 0; i++)
            {
               for (var j = -radius; j <= 0; j++)
               {
                  // Offsets outside the circle are skipped: with radius 2, (-2, -1) has 4 + 1 = 5
                  // > 4, while (-2, 0) has exactly 4 and is kept.
                  if (math.lengthsq(new float2(j, i)) > radSqr) continue;

                  ApplyMapValue(translation.xz, new float2(j, i));
                  ApplyMapValue(translation.xz, new float2(j, -i));
                  ApplyMapValue(translation.xz, new float2(-j, -i));
                  ApplyMapValue(translation.xz, new float2(-j, i));
               }
            }
         }

         private void ApplyMapValue(float2 position, float2 offset)
         {
            // Uses the same clamp, floor and key as the centre cell, so offsets past the map edge
            // pile onto border cells.
            var positionOffset = math.floor(math.clamp(position + offset + halfMapSize, 0, mapSize - 0.01f));
            if (positionOffset.x < 0 || positionOffset.x >= mapSize || positionOffset.y < 0 || positionOffset.y >= mapSize)
            {
               return;
            }
            var key = (int)math.mad(positionOffset.y, mapSize, positionOffset.x);
            staticBuffer[key] = 1;
            dynamicBuffer[key] = 1;
         }
      }

      [BurstCompile]
      internal struct CopyMaps : IJobParallelForBatch
      {
         [ReadOnly]private int              _sizeOfVal;
         [ReadOnly]private NativeArray<int> _fogMapDynamicPopulation;
         [ReadOnly]private NativeArray<int> _fogMapStaticPopulation;
         private NativeArray<int>           _fogMapDynamic;
         private NativeArray<int>           _fogMapStatic;
         private NativeArray<int>           _fogMapDynamicBuffer;
         private NativeArray<int>           _fogMapStaticBuffer;

         public static void DoCopy(NativeArray<int> fogMapDynamic, NativeArray<int> fogMapStatic,
            NativeArray<int> fogMapDynamicBuffer, NativeArray<int> fogMapStaticBuffer,
            NativeArray<int> fogMapDynamicPopulation, NativeArray<int> fogMapStaticPopulation)
         {
            // Runs in batches of 64 cells and completes before returning, so callers can end the
            // compute buffer writes and clear the source right after.
            new CopyMaps
            {
               _sizeOfVal = sizeof(int),
               _fogMapDynamic = fogMapDynamic,
               _fogMapDynamicBuffer = fogMapDynamicBuffer,
               _fogMapStatic = fogMapStatic,
               _fogMapStaticBuffer = fogMapStaticBuffer,
               _fogMapDynamicPopulation = fogMapDynamicPopulation,
               _fogMapStaticPopulation = fogMapStaticPopulation
            }.ScheduleBatch(fogMapDynamicBuffer.Length, 64).Complete();
         }

         public unsafe void Execute(int startIndex, int count)
         {
            // Batch offsets are in bytes: startIndex 128 with count 64 copies 256 bytes starting
            // at byte 512 of every array.
            var itemByteIndex = startIndex * _sizeOfVal;
            var byteCount = count * _sizeOfVal;
            var dynamicPtr = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(_fogMapDynamicPopulation);
            var staticPtr = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(_fogMapStaticPopulation);
            UnsafeUtility.MemCpy((byte*)NativeArrayUnsafeUtility.GetUnsafePtr(_fogMapDynamic) + itemByteIndex, dynamicPtr + itemByteIndex, byteCount);
            UnsafeUtility.MemCpy((byte*)NativeArrayUnsafeUtility.GetUnsafePtr(_fogMapStatic) + itemByteIndex, staticPtr + itemByteIndex, byteCount);
            UnsafeUtility.MemCpy((byte*)NativeArrayUnsafeUtility.GetUnsafePtr(_fogMapDynamicBuffer) + itemByteIndex, dynamicPtr + itemByteIndex, byteCount);
            UnsafeUtility.MemCpy((byte*)NativeArrayUnsafeUtility.GetUnsafePtr(_fogMapStaticBuffer) + itemByteIndex, staticPtr + itemByteIndex, byteCount);
         }
      }

      [BurstCompile]
      private struct ClearDynamicMap : IJob
      {
         private NativeArray<int> _fogMapDynamicPopulation;

         public static void DoClear(NativeArray<int> fogMapDynamicPopulation)
         {
            new ClearDynamicMap
            {
               _fogMapDynamicPopulation = fogMapDynamicPopulation,
            }.Run();
         }

         /// <summary>
         /// Zeroes the whole array in one call on the main thread, since Run executes the job
         /// immediately.
         /// </summary>
         public unsafe void Execute() => UnsafeUtility.MemClear(NativeArrayUnsafeUtility.GetUnsafePtr(_fogMapDynamicPopulation),
            _fogMapDynamicPopulation.Length * UnsafeUtility.SizeOf<int>());
      }

      [Serializable]
      private struct AffectorInfo : IComparer<AffectorInfo>
      {
         public float2 position;
         public int affectRadius;

         public int Compare(AffectorInfo x, AffectorInfo y)
         {
            // Negating the comparison sorts in descending order of radius.
            return x.affectRadius.CompareTo(y.affectRadius) * -1;
         }
      }

      [BurstCompile]
      private struct ReinterpretJob : IJobFor
      {
         [ReadOnly] public NativeArray<AffectFogBase> affectors;
         [ReadOnly] public NativeArray<Translation> translations;
         [WriteOnly] public NativeArray<AffectorInfo> affectorInfos;

         public void Execute(int index)
         {
            // Uses the same radius rule as PopulateFogMaps, so both paths give an affector the
            // same reach.
            affectorInfos[index] = new AffectorInfo
            {
               position = translations[index].Value.xz,
               affectRadius = affectors[index].modifierTotalValue <= 0
               ? affectors[index].value.Value.affectRadius
               : affectors[index].modifierTotalValue
            };
         }
      }
   }
}
