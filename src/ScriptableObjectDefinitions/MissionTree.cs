/*
 * Holds a mission graph asset in which each item is keyed by its config's mission id and lists the
 * ids that follow it. Init fills each item's previous ids by reverse lookup. CompletedBranch walks
 * a player's completed ids from rootId as a single chain and returns that chain plus the items
 * offered next. Lookups by id scan the list and yield null on no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "MissionTree", menuName = "DNO/Settings/MissionTree", order = 0)]
    public class MissionTree : ScriptableObject
    {
        [HideInInspector] public List<MissionConfiguration> missionConfigs;
        public List<MissionTreeItem> items;
        public GameObject menuMapPrefab;
        public int rootId;

        /// <summary>
        /// Builds a new list on each read from the items' configs, not from missionConfigs.
        /// </summary>
        public List<MissionConfiguration> MissionConfigs => items.Select(i => i.config).ToList();

        /// <summary>
        /// Must run before previousMissionIds is read. Each call replaces every list, and an item
        /// that two parents list as next gets both parent ids.
        /// </summary>
        public void Init()
        {
            foreach (var item in items)
                item.previousMissionIds = items.Where(i => i.nextMissionsIds.Contains(item.id)).Select(i => i.id).ToList();
        }

        public MissionTreeItem GetItemById(int id) => items.FirstOrDefault(c => c.id == id);
        public MissionConfiguration GetConfigById(int id) => GetItemById(id)?.config;

        public MissionBranch CompletedBranch(List<int> completedIds, List<int> disabledIds)
        {
            // Ids with no matching item are dropped first, so stale profile ids neither stall the
            // walk nor count as disabled.
            completedIds = completedIds.Where(id => items.Any(it => it.id == id)).ToList();
            disabledIds = disabledIds.Where(id => items.Any(it => it.id == id)).ToList();
            MissionBranch result = new MissionBranch();
            result.completedItems = new List<MissionTreeItem>();
            result.availableItems = new List<MissionTreeItem>();
            if (completedIds.Contains(rootId))
            {
                var item = GetItemById(rootId);
                result.completedItems.Add(item);
                completedIds.Remove(item.id);
                while (completedIds.Any())
                {
                    // Intersect keeps the order of nextMissionsIds, so the earliest listed
                    // completed id extends the chain. With root 1 next [2,3] and completed
                    // {1,2,3}, item 2 is taken, and 3 must then follow from 2.
                    int[] nextIds = result.completedItems[^1].nextMissionsIds.Intersect(completedIds).ToArray();
                    if (nextIds.Any())
                    {
                        item = GetItemById(nextIds.First());
                        result.completedItems.Add(item);
                        result.availableItems.AddRange(item.nextMissionsIds.Select(GetItemById).Where(it => it.afterBranchChange == false));
                        completedIds.Remove(item.id);
                    }
                    else
                    {
                        // A completed id unreachable from the chain stops the walk, and the chain
                        // built so far is still returned.
                        Debug.LogError("[NON CRASH ERROR] Invalid profile config");
                        break;
                    }
                }
            }

            if (result.completedItems.Any())
            {
                var last = result.completedItems[^1].nextMissionsIds.Select(GetItemById).ToArray();
                result.availableItems.AddRange(last.Where(it => it.afterBranchChange == false));
                // With next items 5 and 6 and 6 disabled, only 5 remains, so 5 is offered even
                // when marked afterBranchChange.
                var byDisabled = last.Where(it => disabledIds.Contains(it.id) == false).ToArray();
                if (byDisabled.Length == 1)
                {
                    result.availableItems.AddRange(byDisabled);
                }

                if (result.availableItems.Count == 0)
                {
                    // Reached when nothing is offered, e.g. every next item is afterBranchChange
                    // and none or several stay enabled. The disabled ones are then offered with
                    // their own non-disabled next ids.
                    if (last.Length != 0 && last.Any(it => disabledIds.Contains(it.id)))
                    {
                        result.availableItems.AddRange(last.Where(it => disabledIds.Contains(it.id)));
                        foreach (var next in last.Where(it => disabledIds.Contains(it.id)).Select(item => item.nextMissionsIds))
                        {
                            result.availableItems.AddRange(next.Where(id => disabledIds.Contains(id) == false).Select(GetItemById));
                        }
                    }
                }
            }
            return result;
        }
    }
    [Serializable]
    public class MissionTreeItem
    {
        [HideInInspector] public string name;
        public int id => config.missionId;
        public MissionConfiguration config;
        public List<int> nextMissionsIds;
        [Attributes.InspectorReadOnly] public List<int> previousMissionIds;
        public bool afterBranchChange;
        public bool dontHideAfterBranchChange;
    }

    public class MissionBranch
    {
        public List<MissionTreeItem> completedItems;
        public List<MissionTreeItem> availableItems;
    }
}
