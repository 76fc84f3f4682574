/*
 * Turns a dragged line of grid cells into a list of section items, then checks, previews and tints
 * those cells. The line job walks the cells from `from` to `to` and appends a SectionItem for each
 * cell that its section counter has not already claimed. The rollback job strips trailing items
 * back to a given section index. The filter job keeps only the cells the resource tracker accepts,
 * and the preview job sets SectionPreview on what remains. The tint job colours each matching
 * construction view and refreshes its wall merge fill. All of them share sectionItems,
 * sectionItemCounter and updateIndexes, and each nested BurstFunctionPointer class compiles its
 * job's RunWithoutJobSystem through Burst, with a managed method as fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Components;
using Components.RawComponents;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using static Utility.UtilityMethods;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem : SystemBaseSimulation
    {
        /// <summary>
        /// One cell claimed by a drag: the grid position plus the index of the section that claimed
        /// it. Items are appended in claim order, so sectionIndex never decreases along the list,
        /// and the rollback job depends on that order.
        /// </summary>
        [Serializable]
        struct SectionItem
        {
            /// <summary>
            /// Index of the section pass that claimed this cell; the rollback job compares it
            /// against its own sectionIndex to decide removal.
            /// </summary>
            public int sectionIndex;
            /// <summary>
            /// Cell coordinate in the UniformSpace grid, converted to a flat index with
            /// space.LocalToIndex wherever a per-cell container is read or written.
            /// </summary>
            public int2 uniformPosition;
        }

        /// <summary>
        /// Construction modes. Single is pinned to 0 and the rest follow in declaration order, so
        /// Section is 3 and TrapsDraw is 7 if the values are ever stored or compared as integers.
        /// </summary>
        private enum ConstructionModeType
        {
            Single = 0,
            Farm,
            Tower,
            Section,
            RestrictedPlacement,
            PlacementCells,
            Traps,
            TrapsDraw
        }
        /// <summary>
        /// Auto layout lets the runtime order the fields, so this struct must not be passed to code
        /// that expects a fixed memory layout.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ResourcesContainer
        {
            public ResourcesChangeTracker resources;
        }

        private partial struct ConstructionSystem_LambdaJob_3_Job : IJob
        {
            /// <summary>
            /// Managed entry point: reinterprets the raw pointer as a reference to this job struct
            /// and runs Execute on it in place, so any changes the job makes to its own fields stay
            /// in the caller's memory.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_3_Job>(jobPtr).Execute();

            }
            /// <summary>
            /// Compiles this job's RunWithoutJobSystem entry once, when the type is first touched,
            /// and hands out the resulting function pointer on demand.
            /// </summary>
            internal static class BurstFunctionPointer
            {
                /// <summary>
                /// Cached function pointer; zero until the first managed call to
                /// GetFunctionPointerDiscard fills it from DeferredCompilation.
                /// </summary>
                static System.IntPtr Pointer;

                /// <summary>
                /// Handle returned by BurstCompiler.CompileILPPMethod in Constructor; it is only
                /// meaningful after the static constructor has run.
                /// </summary>
                static System.IntPtr DeferredCompilation;
                /// <summary>
                /// BurstDiscard strips this method out of Burst-compiled code, so the lookup and
                /// caching happen only when running as managed code.
                /// </summary>
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                /// <summary>
                /// Starts from zero and lets the discardable helper fill the pointer, so a caller
                /// running under Burst gets IntPtr.Zero instead of a lookup.
                /// </summary>
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    // Registers the Burst entry RunWithoutJobSystem together with the managed
                    // fallback RunWithoutJobSystem_BurstManaged, both found by reflection as
                    // static methods taking one IntPtr, and the RunJobDelegate signature they
                    // share.
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_3_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_3_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                /// <summary>
                /// Empty on purpose: calling any static member forces the static constructor, so
                /// this call triggers compilation without doing anything else.
                /// </summary>
                public static void Initialize()
                {
                }
                /// <summary>
                /// Runs Constructor exactly once, the first time this class is used.
                /// </summary>
                static BurstFunctionPointer() => Constructor();
            }
            /// <summary>
            /// Signature shared by both entry points: a single pointer to the job struct.
            /// </summary>
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
        /// <summary>
        /// Walks the grid cells on the line from `from` to `to` and records each cell not yet
        /// claimed as a SectionItem tagged with sectionIndex. Cells claimed by earlier segments or
        /// sections keep their original tag.
        /// </summary>
        [NoAlias]
        [BurstCompile(CompileSynchronously = false)]
        private struct ConstructionSystem_LambdaJob_4_Job : IJob
        {
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            /// <summary>
            /// Grid that maps float positions to cells and cells to flat indexes for every per-cell
            /// container in this job.
            /// </summary>
            public UniformSpace space;
            /// <summary>
            /// End point of the dragged segment; the segment is skipped entirely when it equals
            /// `from` in both components.
            /// </summary>
            public float2 to;
            public float2 from;
            /// <summary>
            /// Tag written into every item this segment adds; the rollback job later removes items
            /// by comparing against this value.
            /// </summary>
            public int sectionIndex;
            /// <summary>
            /// Shared, append-only list of claimed cells; this job only adds to its end.
            /// </summary>
            public NativeList<SectionItem> sectionItems;
            /// <summary>
            /// Per-cell claim count. A value above zero means some earlier item already owns the
            /// cell, so the cell is not added twice.
            /// </summary>
            public NativeUniformCounter sectionItemCounter;
            /// <summary>
            /// Receives each changed cell and its four neighbours so that later code can refresh
            /// them.
            /// </summary>
            public NativeUniqIndexStack updateIndexes;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // A zero-length drag adds nothing and marks nothing for update.
                if (math.all(from == to)) return;

                // The iterator yields grid points one at a time until Next returns false.
                UniformLineRasterIterator line = UniformLineRasterIterator.Create(space, from, to);
                while (line.Next(out var point))
                {
                    var index = space.LocalToIndex(point);
                    // Only unclaimed cells go through. For example, if segment A ends on cell c
                    // and segment B starts on c, B finds the counter at 1 and skips c, so c keeps
                    // A's section index.
                    if (sectionItemCounter.Get(index) <= 0)
                    {
                        // Claim the cell before appending, so a repeated point later in the same
                        // line is also skipped.
                        sectionItemCounter.Set(index, 1);
                        var sectionItem = new SectionItem
                            {sectionIndex = sectionIndex, uniformPosition = point};

                        sectionItems.Add(sectionItem);

                        // The cell and its Left, Right, Top and Bottom neighbours are all queued,
                        // because adding a cell can change how the cells next to it should be
                        // shown.
                        ConstructionSystem.AddToUpdate(updateIndexes, space, point);
                        ConstructionSystem.AddToUpdate(updateIndexes, space, Left(point));
                        ConstructionSystem.AddToUpdate(updateIndexes, space, Right(point));
                        ConstructionSystem.AddToUpdate(updateIndexes, space, Top(point));
                        ConstructionSystem.AddToUpdate(updateIndexes, space, Bottom(point));
                    }
                }
            }

            /// <summary>
            /// Job entry point; all of the work is in OriginalLambdaBody.
            /// </summary>
            public void Execute()
            {
                OriginalLambdaBody();
            }
            /// <summary>
            /// Burst-compiled entry that forwards the pointer to whatever delegate is stored in
            /// FunctionPtrFieldBurst.
            /// </summary>
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            [Unity.Burst.BurstCompile(FloatMode= global::Unity.Burst.FloatMode.Default, FloatPrecision= global::Unity.Burst.FloatPrecision.Standard, CompileSynchronously=  false)]
            public static void RunWithoutJobSystem(System.IntPtr jobPtr)
             => ConstructionSystem_LambdaJob_4_Job.FunctionPtrFieldBurst.Invoke(jobPtr);
            /// <summary>
            /// Managed fallback: runs Execute on the job struct found at jobPtr, in place.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_4_Job>(jobPtr).Execute();
            }
            /// <summary>
            /// Same compile-once, cache-pointer arrangement as the class above, bound to this job's
            /// two entry points.
            /// </summary>
            internal static class BurstFunctionPointer
            {
                static System.IntPtr Pointer;

                static System.IntPtr DeferredCompilation;
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_4_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_4_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                public static void Initialize()
                {
                }
                static BurstFunctionPointer() => Constructor();
            }
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
        /// <summary>
        /// Rolls back the drag to a given section. It removes every trailing item whose
        /// sectionIndex is at or above the job's sectionIndex, frees those cells in the counter,
        /// and queues them for refresh.
        /// </summary>
        [NoAlias]
        [BurstCompile(CompileSynchronously = false)]
        private struct ConstructionSystem_LambdaJob_5_Job : IJob
        {
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public UniformSpace space;
            /// <summary>
            /// Cut-off: items tagged with this value or higher are removed, and lower ones are
            /// kept.
            /// </summary>
            public int sectionIndex;
            public NativeList<SectionItem> sectionItems;
            public NativeUniformCounter sectionItemCounter;
            public NativeUniqIndexStack updateIndexes;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // Walks from the end because items are appended in non-decreasing section order,
                // so the items to drop always form a tail of the list.
                for (int index = sectionItems.Length - 1; index >= 0; index--)
                {
                    var item = sectionItems[index];

                    // The first older item ends the job, because everything before it is older
                    // too. For example, with tags [0,0,1,1,2] and sectionIndex 1, the items at
                    // positions 4, 3 and 2 are removed, and the scan stops at position 1, which
                    // holds tag 0.
                    if(item.sectionIndex < sectionIndex) return;

                    var i = space.LocalToIndex(item.uniformPosition);
                    // Resetting the counter to 0 lets the line job claim this cell again on the
                    // next drag segment.
                    sectionItemCounter.Set(i, 0);
                    // Each removed item is the current last element, so RemoveAt shrinks the list
                    // without shifting any other entries.
                    sectionItems.RemoveAt(index);
                    var position = item.uniformPosition;

                    // A freed cell changes the look of its neighbours as well, so all five
                    // positions are queued.
                    ConstructionSystem.AddToUpdate(updateIndexes, space, position);
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Left(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Right(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Top(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Bottom(position));
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
            [Unity.Burst.BurstCompile(FloatMode= global::Unity.Burst.FloatMode.Default, FloatPrecision= global::Unity.Burst.FloatPrecision.Standard, CompileSynchronously=  false)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(System.IntPtr jobPtr)
             => ConstructionSystem_LambdaJob_5_Job.FunctionPtrFieldBurst.Invoke(jobPtr);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_5_Job>(jobPtr).Execute();
            }
            internal static class BurstFunctionPointer
            {
                static System.IntPtr Pointer;

                static System.IntPtr DeferredCompilation;
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_5_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_5_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                public static void Initialize()
                {
                }
                static BurstFunctionPointer() => Constructor();
            }
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
        /// <summary>
        /// Filters sectionItems down to the cells the resource tracker accepts. It queues every
        /// item's cell and neighbours for refresh, even items that get dropped, so dropped cells
        /// are refreshed as well.
        /// </summary>
        [NoAlias]
        [BurstCompile(CompileSynchronously = false)]
        private struct ConstructionSystem_LambdaJob_6_Job : IJob
        {
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            /// <summary>
            /// Shared resource state, read into `resources` before the loop and written back after
            /// it, so whatever the checks record carries over to the next job run.
            /// </summary>
            public NativeReference<ResourcesChangeTracker> resourcesContainer;
            public UniformSpace space;
            /// <summary>
            /// Per-cell flags. Blocked and Section decide whether a cell can pass and which price
            /// applies.
            /// </summary>
            public NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> cellType;
            /// <summary>
            /// Cost charged for a Blocked cell that has no Section flag.
            /// </summary>
            public PriceBaseData price;
            /// <summary>
            /// Cost used for a Section cell whose base object id is listed in sectionBuildingData;
            /// overridePrice is used otherwise.
            /// </summary>
            public PriceBaseData upgradePrice;
            public PriceBaseData overridePrice;
            public SectionBuildingData sectionBuildingData;
            /// <summary>
            /// Entity list indexed through boundLayout, used to find the entity already standing on
            /// a Section cell.
            /// </summary>
            [ReadOnly] public NativeIndexedList<Entity> cache;
            [ReadOnly] public NativeUniformBoundLayout boundLayout;
            public NativeList<SectionItem> sectionItems;
            public NativeUniqIndexStack updateIndexes;
            /// <summary>
            /// Working copy of the tracker; every IsCanBuild call goes through this field, so any
            /// state SpentCurrent keeps passes from one item to the next in list order.
            /// </summary>
            public ResourcesChangeTracker resources;
            [ReadOnly] public ComponentDataFromEntity<NextLevelBase> __Components_NextLevelBase_FromEntity;

            /// <summary>
            /// Decides if one cell can pass and picks the price from the cell's flags. Cells
            /// without Blocked fail at once and are never charged; Section cells use the upgrade or
            /// override price; all other Blocked cells use the base price.
            /// </summary>
            private bool IsCanBuild(int uniformIndex)
            {
                // A cell without the Blocked flag is rejected here, before any price check.
                var isBlocked = cellType.HasFlag(uniformIndex, ConstructionCellType.Blocked);
                if (!isBlocked)
                    return false;

                // A Section flag means the cell already holds a section, so the charge depends on
                // that existing section's type.
                var hasSection = cellType.HasFlag(uniformIndex, ConstructionCellType.Section);
                if (hasSection)
                {
                    // boundLayout maps the cell index to a slot in cache, and that slot holds the
                    // entity standing on the cell.
                    var entity = cache[boundLayout[uniformIndex]];
                    // The object id comes from the blob that the entity's NextLevelBase component
                    // points to.
                    var sectionBaseId = __Components_NextLevelBase_FromEntity[entity].value.Value.objectId;
                    // Ids listed in sectionBuildingData are charged upgradePrice; any other id is
                    // charged overridePrice.
                    var upgradeType = sectionBuildingData.Has(sectionBaseId) ? upgradePrice : overridePrice;
                    return resources.SpentCurrent(upgradeType);
                }

                // Plain Blocked cell with no section yet: charged the base price.
                return resources.SpentCurrent(price);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                // Temp scratch list sized to the input, so adding every item never grows it; Temp
                // memory is released when the job ends.
                var canExecuteSections = new NativeList<SectionItem>(sectionItems.Length, Allocator.Temp);

                // Load the shared tracker before any check so each check sees the latest state.
                resources = resourcesContainer.Value;
                for (int index = 0; index < sectionItems.Length; index++)
                {
                    var item = sectionItems[index];
                    var position = item.uniformPosition;
                    
                    // Queue the cell and its neighbours before the check, so cells that fail are
                    // refreshed as well.
                    ConstructionSystem.AddToUpdate(updateIndexes, space, position);
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Left(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Right(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Top(position));
                    ConstructionSystem.AddToUpdate(updateIndexes, space, Bottom(position));

                    var i = space.LocalToIndex(item.uniformPosition);
                    // Items are checked in list order, so when the tracker starts refusing, the
                    // items that drop out are the later ones.
                    if (IsCanBuild(i))
                    {
                        canExecuteSections.Add(item);
                    }
                }

                // Rebuild the shared list in place from the kept items, keeping their original
                // relative order and section tags.
                sectionItems.Clear();
                sectionItems.AddRange(canExecuteSections.AsArray());
                
                // Store the tracker back so the next run of this job and any later reader see what
                // these checks recorded.
                resourcesContainer.Value = resources;
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            [Unity.Burst.BurstCompile(FloatMode= global::Unity.Burst.FloatMode.Default, FloatPrecision= global::Unity.Burst.FloatPrecision.Standard, CompileSynchronously=  false)]
            public static void RunWithoutJobSystem(System.IntPtr jobPtr)
             => ConstructionSystem_LambdaJob_6_Job.FunctionPtrFieldBurst.Invoke(jobPtr);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_6_Job>(jobPtr).Execute();
            }
            internal static class BurstFunctionPointer
            {
                static System.IntPtr Pointer;

                static System.IntPtr DeferredCompilation;
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_6_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_6_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                public static void Initialize()
                {
                }
                static BurstFunctionPointer() => Constructor();
            }
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
        /// <summary>
        /// Sets the SectionPreview flag on the cell of every remaining section item. It only adds
        /// the flag and never clears it.
        /// </summary>
        [NoAlias]
        [BurstCompile(CompileSynchronously = false)]
        private struct ConstructionSystem_LambdaJob_7_Job : IJob
        {
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            public UniformSpace space;
            public NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> cellFlags;
            /// <summary>
            /// Read-only here; this job never changes the list.
            /// </summary>
            [ReadOnly] public NativeList<SectionItem> sectionItems;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                for (int index = 0; index < sectionItems.Length; index++)
                {
                    var item = sectionItems[index];
                    var i = space.LocalToIndex(item.uniformPosition);
                    // Adds the flag on top of whatever flags the cell already has.
                    cellFlags.Add(i, ConstructionCellType.SectionPreview);
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
            [Unity.Burst.BurstCompile(FloatMode= global::Unity.Burst.FloatMode.Default, FloatPrecision= global::Unity.Burst.FloatPrecision.Standard, CompileSynchronously=  false)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(System.IntPtr jobPtr)
             => ConstructionSystem_LambdaJob_7_Job.FunctionPtrFieldBurst.Invoke(jobPtr);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_7_Job>(jobPtr).Execute();
            }
            internal static class BurstFunctionPointer
            {
                static System.IntPtr Pointer;

                static System.IntPtr DeferredCompilation;
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_7_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_7_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                public static void Initialize()
                {
                }
                static BurstFunctionPointer() => Constructor();
            }
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
        /// <summary>
        /// For each section item whose cell lies in the construction layout, runs the same resource
        /// check as the filter job and tints that construction's view: no tint when the check
        /// passes, blockedColor when it fails. It then refreshes every wall merge group attached to
        /// the construction entity.
        /// </summary>
        [NoAlias]
        [BurstCompile(CompileSynchronously = false)]
        private struct ConstructionSystem_LambdaJob_8_Job : IJob
        {
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldNoBurst;
            internal static Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate FunctionPtrFieldBurst;
            /// <summary>
            /// Records component changes; they take effect only when the command buffer is played
            /// back, not during this job.
            /// </summary>
            public EntityCommandBuffer ecb;
            public UniformSpace space;
            public PriceBaseData price;
            public PriceBaseData upgradePrice;
            public PriceBaseData overridePrice;
            /// <summary>
            /// Object ids that choose upgradePrice over overridePrice for cells that already hold a
            /// section.
            /// </summary>
            public SectionBuildingData sectionItemsObjectIds;
            /// <summary>
            /// Colour given to views of cells that fail the check; passing cells get float4.zero.
            /// </summary>
            public float4 blockedColor;
            public NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> cellFlags;
            /// <summary>
            /// Tracker used for the checks in this job; it is a plain field, so results build up
            /// only within one run.
            /// </summary>
            public ResourcesChangeTracker resources;
            /// <summary>
            /// Construction entities, looked up through constructionBoundLayout by cell index.
            /// </summary>
            public NativeIndexedList<Entity> constructionCache;
            public NativeUniformBoundLayout constructionBoundLayout;
            /// <summary>
            /// Items kept by the filter job; read only.
            /// </summary>
            [ReadOnly] public NativeList<SectionItem> sectionItems;
            [ReadOnly] public NativeIndexedList<Entity> cache;
            [ReadOnly] public NativeUniformBoundLayout boundLayout;
            [ReadOnly] public BufferFromEntity<WallMergeGroup> wallMergeGroup;
            [ReadOnly] public BufferFromEntity<LinkedEntityGroup> linkedEntityGroup;
            [ReadOnly] public ComponentDataFromEntity<InConstruction> inConstructionData;
            [ReadOnly] public ComponentDataFromEntity<Fillable> fillableData;
            [ReadOnly] public ComponentDataFromEntity<InUpgrade> inUpgradeData;
            [ReadOnly] public ComponentDataFromEntity<NextLevelBase> __Components_NextLevelBase_FromEntity;
            [ReadOnly] public ComponentDataFromEntity<SectionBuilding> __Components_SectionBuilding_FromEntity;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void OriginalLambdaBody()
            {
                for (int index = 0; index < sectionItems.Length; index++)
                {
                    var item = sectionItems[index];
                    var i = space.LocalToIndex(item.uniformPosition);
                    // Items whose cell has no construction entry are skipped: no charge and no
                    // tint.
                    if (constructionBoundLayout.Has(i))
                    {
                        // Despite its name, hasSection starts as the Blocked flag, and it ends as
                        // the pass or fail result that picks the colour.
                        var hasSection = cellFlags.HasFlag(i, ConstructionCellType.Blocked);
                        if (hasSection)
                        {
                            if (!cellFlags.HasFlag(i, ConstructionCellType.Section))
                            {
                                // Blocked cell with no section yet is charged the base price, as
                                // in IsCanBuild.
                                hasSection = resources.SpentCurrent(price);
                            }
                            else
                            {
                                // Existing section: its entity's NextLevelBase object id picks
                                // between upgradePrice and overridePrice.
                                var entity = cache[boundLayout[i]];
                                var sectionBaseId = __Components_NextLevelBase_FromEntity[entity].value.Value.objectId;
                                var upgradeType = sectionItemsObjectIds.Has(sectionBaseId) ? upgradePrice : overridePrice;
                                hasSection = resources.SpentCurrent(upgradeType);
                            }
                        }

                        // The construction entity for this cell, from constructionBoundLayout and
                        // constructionCache; it owns the SectionBuilding whose view gets the tint.
                        var constructionEntity = constructionCache[constructionBoundLayout[i]];

                        var building = __Components_SectionBuilding_FromEntity[constructionEntity];
                        // Colour goes on the view entity named by SectionBuilding, not on the
                        // construction entity itself.
                        ecb.SetComponent(building.viewEntity, new ColorFiller {Value = hasSection? float4.zero : blockedColor});

                        // Only construction entities that carry a WallMergeGroup buffer have merge
                        // fills to refresh.
                        if (wallMergeGroup.HasComponent(constructionEntity))
                        {
                            var buffer = wallMergeGroup[constructionEntity];
      
                            for (int mergeIndex = 0; mergeIndex < buffer.Length; mergeIndex++)
                            {
                                // This local shadows the wallMergeGroup field, so inside the loop
                                // the name means the buffer element, not the lookup.
                                var wallMergeGroup = buffer[mergeIndex];
                                // Each merge entity and target entity pair is passed to
                                // UpdateMergeFill together with the read-only lookups and the
                                // command buffer, which records any changes it makes.
                                UpdateMergeFill(wallMergeGroup.MergeEntity, wallMergeGroup.TargetEntity, linkedEntityGroup,
                                    inConstructionData, fillableData, inUpgradeData, ecb);
                            }
                        }
                    }
                }
            }

            public void Execute()
            {
                OriginalLambdaBody();
            }
            [Unity.Burst.BurstCompile(FloatMode= global::Unity.Burst.FloatMode.Default, FloatPrecision= global::Unity.Burst.FloatPrecision.Standard, CompileSynchronously=  false)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem(System.IntPtr jobPtr)
             => ConstructionSystem_LambdaJob_8_Job.FunctionPtrFieldBurst.Invoke(jobPtr);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [AOT.MonoPInvokeCallback(typeof(Unity.Entities.InternalCompilerInterface.JobRunWithoutJobSystemDelegate))]
            public static void RunWithoutJobSystem_BurstManaged(System.IntPtr jobPtr)
            {
                Unity.Entities.InternalCompilerInterface.UnsafeAsRef<ConstructionSystem.ConstructionSystem_LambdaJob_8_Job>(jobPtr).Execute();
            }
            internal static class BurstFunctionPointer
            {
                static System.IntPtr Pointer;

                static System.IntPtr DeferredCompilation;
                [Unity.Burst.BurstDiscard]
                private static unsafe void GetFunctionPointerDiscard(ref IntPtr functionPointer)
                {
                    if (Pointer == IntPtr.Zero)
                    {
                        Pointer = (System.IntPtr)Unity.Burst.BurstCompiler.GetILPPMethodFunctionPointer(DeferredCompilation);
                    }

                    functionPointer = Pointer;
                }
                static System.IntPtr GetFunctionPointer()
                {
                    IntPtr functionPointer = (IntPtr)0;
                    GetFunctionPointerDiscard(ref functionPointer);
                    return functionPointer;
                }
                public static void Constructor()
                {
                    DeferredCompilation = Unity.Burst.BurstCompiler.CompileILPPMethod(typeof(ConstructionSystem_LambdaJob_8_Job).GetMethod("RunWithoutJobSystem", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(ConstructionSystem_LambdaJob_8_Job).GetMethod("RunWithoutJobSystem_BurstManaged", (System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic), null, new System.Type[]{typeof(System.IntPtr)}, null).MethodHandle, typeof(RunJobDelegate).TypeHandle);
                }
                public static void Initialize()
                {
                }
                static BurstFunctionPointer() => Constructor();
            }
            public unsafe delegate void RunJobDelegate(System.IntPtr jobPtr);
        }
    }
}
