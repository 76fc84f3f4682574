/*
 * Converts a stack area into a ResourceStack holding its start corner, size and orientation.
 * OnValidate clamps size to at least 1 cell. When stickToGrid is on, it snaps the editor position
 * to a 5-unit grid, shifted by half a cell according to whether the building's and the stack's
 * dimensions are odd or even. It then derives the start corner as the position minus half the size
 * in units.
 */
using Components.Structs;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class ResourceStackProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public int2 size;
        public bool stickToGrid;
        public EnumsStorage.OrientationType orientation;

        //
        // Only for Editor
        //
        public float3 position;
        [HideInInspector] public float3 startCornerPosition;
        [HideInInspector] public bool showHandles;

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData(entity, new ResourceStack
            {
                offset = startCornerPosition,
                size = size,
                orientation = orientation
            });
        }

        private void OnValidate()
        {
            size = math.clamp(size, 1, new int2(int.MaxValue));

            // Requires a BuildingProxy on the same GameObject; the parity of its width and length
            // decides the grid offset.
            var bd = GetComponent<BuildingProxy>().baseData;
            var oddW = bd.width % 2f > 0;
            var oddL = bd.length % 2f > 0;

            bool oddX = size.x % 2f > 0;
            var oddZ = size.y % 2f > 0;

            var stickedPosition = position;

            if (stickToGrid)
            {
                var w = oddW ? 2.5f : 0;
                var l = oddL ? 2.5f : 0;

                var x = oddX ? 2.5f : 0;
                var z = oddZ ? 2.5f : 0;

                // For an even building and an odd stack width (w = 0, x = 2.5), a position of 7
                // gives floor(4.5 / 5) * 5 + 2.5 - 0 = 2.5.
                stickedPosition.x = math.floor((stickedPosition.x + w - x) / 5f) * 5f
                                  + (oddW ? 0f : 2.5f) - (oddX ? 0f : 2.5f);

                stickedPosition.z = math.floor((stickedPosition.z + l - z) / 5f) * 5f
                                  + (oddL ? 0f : 2.5f) - (oddZ ? 0f : 2.5f);
            }

            position = stickedPosition;
            // Each cell is 5 units, so a size of 3 puts the corner 7.5 units before the position
            // on that axis.
            startCornerPosition = stickedPosition - new float3(size.x / 2f * 5f, 0f, size.y / 2f * 5f);
        }
    }
}
