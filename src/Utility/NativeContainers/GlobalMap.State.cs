using ScriptableObjectDefinitions.Structs;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility.EnumsStorage;

namespace Utility.NativeContainers
{
    /// <summary>
    /// Object placements, resource sources, cursed ground and the shoreline field, with what the
    /// save keeps of them.
    /// </summary>
    public partial struct GlobalMap
    {
        #region PLACEMENTS

        /// <summary>
        /// Reserves a placement (a plot kept for one kind of object) on the map.
        /// </summary>
        public void AddPlacement(MapObjectPlacement placement)
        {
            _placements.Add(placement.objectId, placement);
        }

        /// <summary>
        /// Keeps a placement to be written into the next save.
        /// </summary>
        public void StorePlacementForSave(MapObjectPlacement placement)
        {
            _placementsForSave.Add(placement);
        }

        public MapObjectPlacementSaveData[] GetPlacementsForSave()
        {
            var result = new MapObjectPlacementSaveData[_placementsForSave.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new MapObjectPlacementSaveData(_placementsForSave[i]);
            }

            return result;
        }

        /// <summary>
        /// Adds the placements of a save, which may have none, and keeps them for the next save.
        /// </summary>
        public void LoadPlacementsFromSave(MapObjectPlacementSaveData[] placements)
        {
            if (placements == null)
            {
                return;
            }

            for (int i = 0; i < placements.Length; i++)
            {
                var placement = new MapObjectPlacement(placements[i]);
                AddPlacement(placement);
                StorePlacementForSave(placement);
            }
        }

        public bool HasPlacementForObjectId(int objectId)
        {
            return _placements.ContainsKey(objectId);
        }

        /// <summary>
        /// First placement reserved for an object id; TryGetNextPlacement walks the others.
        /// </summary>
        public bool TryGetPlacementByObjectId(int objectId, out MapObjectPlacement placement,
            out NativeParallelMultiHashMapIterator<int> iterator)
        {
            return _placements.TryGetFirstValue(objectId, out placement, out iterator);
        }

        public bool TryGetNextPlacement(out MapObjectPlacement placement, ref NativeParallelMultiHashMapIterator<int> iterator)
        {
            return _placements.TryGetNextValue(out placement, ref iterator);
        }

        #endregion

        #region RESOURCE SOURCES

        /// <summary>
        /// Resource source entity on a playable cell, or Entity.Null.
        /// </summary>
        public Entity GetResourceSourceByPlayableIndex(int playableIndex)
        {
            return _resourceSources.TryGetValue(playableIndex, out var source) ? source : Entity.Null;
        }

        #endregion

        #region CURSED GROUND

        /// <summary>
        /// Curses a full map cell from the given time on; a cursed cell keeps its start time.
        /// </summary>
        public void CurseCell(int index, float elapsedTime)
        {
            var cell = _cursedGroundCells[index];
            if (cell.z > 0f)
            {
                return;
            }

            _cursedGroundCells[index] = new float3(elapsedTime, elapsedTime, 1f);
        }

        /// <summary>
        /// Lifts the curse of a full map cell at the given time.
        /// </summary>
        public void BreakCurseCell(int index, float elapsedTime)
        {
            var cell = _cursedGroundCells[index];
            if (cell.z <= 0f)
            {
                return;
            }

            _cursedGroundCells[index] = new float3(-cell.x, elapsedTime, 0f);
        }

        public bool Cursed(int index)
        {
            return _cursedGroundCells[index].z > 0f;
        }

        /// <summary>
        /// Restores the cursed ground of a save; data of another map size is ignored.
        /// </summary>
        public void SetCursedGround(float3[] cells)
        {
            if (cells.Length == _cursedGroundCells.Length)
            {
                _cursedGroundCells.CopyFrom(cells);
            }
        }

        /// <summary>
        /// Writes the grass mask of the playable square, one pixel per playable cell: red is 1
        /// where grass grows (Grass and Walkable), green is 1 on cursed ground.
        /// </summary>
        public void CalculateOverlayMaskForGrass(Texture2D mask, float elapsedTime)
        {
            var pixels = new Color[_playableCellsIndexes.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                var fullIndex = _playableCellsIndexes[i];
                var flags = _fullCellMap[fullIndex];
                var grass = (flags & (GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable)) ==
                            (GlobalMapCellFlags.Grass | GlobalMapCellFlags.Walkable);
                var cursed = Cursed(fullIndex) && _cursedGroundCells[fullIndex].x <= elapsedTime;
                pixels[i] = new Color(grass ? 1f : 0f, cursed ? 1f : 0f, 0f, 1f);
            }

            mask.SetPixels(pixels);
            mask.Apply();
        }

        #endregion

        #region SHORELINE

        /// <summary>
        /// Restores the shoreline field of a save; data of another map size is ignored.
        /// </summary>
        public void SetSDFMap(float[] sdf)
        {
            if (sdf.Length == _shorelineSDFMap.Length)
            {
                _shorelineSDFMap.CopyFrom(sdf);
            }
        }

        /// <summary>
        /// Texture of the shoreline field, one pixel per full map cell, the distance in red.
        /// </summary>
        public Texture2D GenerateShorelineTexture()
        {
            var texture = new Texture2D(_mapFullCellSize, _mapFullCellSize, TextureFormat.RGBAFloat, false);
            var pixels = new Color[_shorelineSDFMap.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color(_shorelineSDFMap[i], 0f, 0f, 1f);
            }

            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        #endregion
    }
}
