using Components;
using Components.Structs;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Utility;
using Utility.EnumsStorage;
using Utility.NativeContainers;
using Utility.NativeContainers.UniformContainers;
using Utility.Uniform;
using static Utility.UtilityMethods;

namespace Systems.ConstructionSystems
{
    public partial class ConstructionSystem
    {
        /// <summary>
        /// Records the cells of the current drag segment. The segment starts at the centre of the
        /// last cell an earlier segment recorded (the previous endpoint) and runs by
        /// positionChange; cells that an earlier segment already holds are skipped.
        /// </summary>
        [BurstCompile]
        private struct UpdateSectionsItemsIndexesJob : IJob
        {
            public UniformSpace space;
            public float2 positionChange;
            public int lastSectionIndex;
            public NativeList<SectionItem> sectionItems;
            public NativeUniformCounter sectionItemCounter;
            public NativeUniqIndexStack updateIndexes;

            public void Execute()
            {
                if (sectionItems.Length == 0 || math.all(positionChange == float2.zero))
                    return;

                var from = space.LocalToWorldCenter(sectionItems[sectionItems.Length - 1].uniformPosition);
                var line = UniformLineRasterIterator.Create(space, from, from + positionChange);
                while (line.Next(out var point))
                {
                    var index = space.LocalToIndex(point);
                    if (sectionItemCounter.Get(index) > 0)
                        continue;

                    sectionItemCounter.Set(index, 1);
                    sectionItems.Add(new SectionItem {sectionIndex = lastSectionIndex, uniformPosition = point});

                    // Joins of the neighbouring walls change with the new piece.
                    AddToUpdate(updateIndexes, space, point);
                    AddToUpdate(updateIndexes, space, Left(point));
                    AddToUpdate(updateIndexes, space, Right(point));
                    AddToUpdate(updateIndexes, space, Top(point));
                    AddToUpdate(updateIndexes, space, Bottom(point));
                }
            }
        }

        /// <summary>
        /// Takes back every recorded cell of the segments from lastSectionIndex on, so the
        /// current segment can be laid again. Items are kept in segment order, so the walk from
        /// the end stops at the first older item.
        /// </summary>
        [BurstCompile]
        private struct ClearSectionConstructionCellsJob : IJob
        {
            public UniformSpace space;
            public int lastSectionIndex;
            public NativeList<SectionItem> sectionItems;
            public NativeUniformCounter sectionItemCounter;
            public NativeUniqIndexStack updateIndexes;

            public void Execute()
            {
                for (var index = sectionItems.Length - 1; index >= 0; index--)
                {
                    var item = sectionItems[index];
                    if (item.sectionIndex < lastSectionIndex)
                        return;

                    sectionItemCounter.Set(space.LocalToIndex(item.uniformPosition), 0);
                    sectionItems.RemoveAt(index);

                    var position = item.uniformPosition;
                    AddToUpdate(updateIndexes, space, position);
                    AddToUpdate(updateIndexes, space, Left(position));
                    AddToUpdate(updateIndexes, space, Right(position));
                    AddToUpdate(updateIndexes, space, Top(position));
                    AddToUpdate(updateIndexes, space, Bottom(position));
                }
            }
        }

        /// <summary>
        /// Keeps only the cells the player can pay for, spending from currentResources in item
        /// order. Only cells the placement pass flagged Allowed are built: a free cell costs the
        /// price; a cell that already holds a section building costs the upgrade price when that
        /// section is one of this wall's skins, the override price otherwise.
        /// </summary>
        [BurstCompile]
        private struct BuildSectionJob : IJob
        {
            public NativeReference<ResourcesChangeTracker> currentResources;
            public UniformSpace space;
            public NativeUniformFlags<ConstructionCellType, ConstructionCellTypeConverter> cellFlags;
            public PriceBaseData price;
            public PriceBaseData upgradePrice;
            public PriceBaseData priceOverride;
            public SectionBuildingData sectionItemsObjectIds;
            [ReadOnly] public NativeIndexedList<Entity> cache;
            [ReadOnly] public NativeUniformBoundLayout boundLayout;
            [ReadOnly] public ComponentDataFromEntity<NextLevelBase> nextLevelBaseData;
            public NativeList<SectionItem> sectionItems;
            public NativeUniqIndexStack updateIndexes;

            public void Execute()
            {
                var resources = currentResources.Value;
                var canBuildItems = new NativeList<SectionItem>(sectionItems.Length, Allocator.Temp);
                for (var index = 0; index < sectionItems.Length; index++)
                {
                    var item = sectionItems[index];
                    var position = item.uniformPosition;

                    // Rejected cells are refreshed as well, so their preview goes away.
                    AddToUpdate(updateIndexes, space, position);
                    AddToUpdate(updateIndexes, space, Left(position));
                    AddToUpdate(updateIndexes, space, Right(position));
                    AddToUpdate(updateIndexes, space, Top(position));
                    AddToUpdate(updateIndexes, space, Bottom(position));

                    if (IsCanBuild(space.LocalToIndex(position), ref resources))
                    {
                        canBuildItems.Add(item);
                    }
                }

                sectionItems.Clear();
                sectionItems.AddRange(canBuildItems.AsArray());
                canBuildItems.Dispose();
                currentResources.Value = resources;
            }

            private bool IsCanBuild(int uniformIndex, ref ResourcesChangeTracker resources)
            {
                if (!cellFlags.HasFlag(uniformIndex, ConstructionCellType.Allowed))
                    return false;

                if (!cellFlags.HasFlag(uniformIndex, ConstructionCellType.Building) || !boundLayout.Has(uniformIndex))
                    return resources.SpentCurrent(price);

                var entity = cache[boundLayout[uniformIndex]];
                var sectionBaseId = nextLevelBaseData[entity].value.Value.objectId;
                return resources.SpentCurrent(sectionItemsObjectIds.Has(sectionBaseId) ? upgradePrice : priceOverride);
            }
        }
    }
}
