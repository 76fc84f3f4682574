/*
 * Merges two buildings shop configurations. Union walks this config's categories and finds the
 * equal category in other. BuildingsCategory.UnionIfEquals then merges their building type lists,
 * and it calls BuildingTypeContainer.UnionIfEquals to merge the unique id lists. Equality on both
 * structs ignores the lists they carry, so categories and containers match by their identifying
 * fields and only their contents are combined. The result keeps this config's flags and category
 * order; categories that exist only in other are not added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Attributes;
using UI.HelpersStorage;
using UnityEngine;
using Utility.EnumsStorage;

namespace ScriptableObjectDefinitions
{
    [CreateAssetMenu(fileName = "buildingsShopConfigDefinition", menuName = "DNO/Settings/Buildings Shop Config", order = 0)]
    public class BuildingsShopConfig : ScriptableObject
    {
        public bool DisableUpgrades;
        public bool DisableDestroys;
        public List<BuildingsCategory> Categories;

        /// <summary>
        /// Returns a new instance and leaves both inputs unedited. Unmerged categories and
        /// containers are struct copies, so their lists are the same List objects as in the source
        /// configs, and changing them through the result changes the source too.
        /// </summary>
        public BuildingsShopConfig Union(BuildingsShopConfig other)
        {
            var newConfig = CreateInstance<BuildingsShopConfig>();
            newConfig.DisableUpgrades = DisableUpgrades;
            newConfig.DisableDestroys = DisableDestroys;
            newConfig.Categories = new List<BuildingsCategory>();

            foreach (var category in Categories)
            {
                var newCategory = category;
                // When other has no equal category, FirstOrDefault yields a default struct.
                // UnionIfEquals merges only if that compares equal, so otherwise the category is
                // copied unchanged.
                var other1 = other.Categories.FirstOrDefault(c => c.Equals(category));
                newCategory = newCategory.UnionIfEquals(other1);
                newConfig.Categories.Add(newCategory);
            }

            return newConfig;
        }
    }

    [Serializable]
    public struct BuildingsCategory : IEquatable<BuildingsCategory>
    {
        public int index;
        public List<BuildingTypeContainer> types;
        public HintData hintData;
        public Sprite Icon;

        /// <summary>
        /// Returns a copy with merged types when other is equal, otherwise an unchanged copy. The
        /// merged types list is built fresh by ToList, so this category's own list is not modified.
        /// </summary>
        public BuildingsCategory UnionIfEquals(BuildingsCategory other)
        {
            var newCategory = this;

            if (Equals(other))
            {
                // Each type is merged with its equal counterpart in other. If there is none, the
                // default container has no ID list and the type is kept unchanged.
                newCategory.types = types.Select(t => t.UnionIfEquals(
                        other.types.FirstOrDefault(type => type.Equals(t))
                        )
                    )
                    .ToList();
                
                // Appends the types from other that have no equal entry yet. Example: this has A
                // and other has A and B, so the result holds A with both id lists joined, followed
                // by B. The != operator compares only type, firstLevelUIIndex and maxCount.
                newCategory.types.AddRange(other.types.Where(t => newCategory.types.All(type => type != t)));
            }

            return newCategory;
        }
        
        /// <summary>
        /// Identity is index, hintData and Icon. The types list is left out, so categories with
        /// different contents still match for merging.
        /// </summary>
        public bool Equals(BuildingsCategory other)
        {
            return index == other.index && hintData.Equals(other.hintData) && Equals(Icon, other.Icon);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(index, hintData, Icon);
        }
    }

    [Serializable]
    public struct BuildingTypeContainer : IEquatable<BuildingTypeContainer>
    {
        public BuildingType type;
        [UniqueIdentifierReference]
        public List<int> buildingUniqueIds;
        public int firstLevelUIIndex;
        public int maxCount;

        public BuildingTypeContainer UnionIfEquals(BuildingTypeContainer other)
        {
            var newContainer = this;

            if (Equals(other) && other.buildingUniqueIds != null)
            {
                // Union already removes duplicates, so Distinct adds nothing. This list must be
                // non-null; other's is null only for a default container that matched by value.
                newContainer.buildingUniqueIds = buildingUniqueIds.Union(other.buildingUniqueIds).Distinct().ToList();
            }

            return newContainer;
        }
        
        
        /// <summary>
        /// Matches on type, firstLevelUIIndex and maxCount only. Containers with different
        /// buildingUniqueIds compare equal, and the == and != operators below follow this method.
        /// </summary>
        public bool Equals(BuildingTypeContainer other)
        {
            return type == other.type && firstLevelUIIndex == other.firstLevelUIIndex && maxCount == other.maxCount;
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, so equal containers always
            // produce equal hashes.
            return HashCode.Combine((int)(byte)type, firstLevelUIIndex, maxCount);
        }

        public static bool operator ==(BuildingTypeContainer c1, BuildingTypeContainer c2) => c1.Equals(c2);
        public static bool operator !=(BuildingTypeContainer c1, BuildingTypeContainer c2) => !(c1 == c2);
    }
}
