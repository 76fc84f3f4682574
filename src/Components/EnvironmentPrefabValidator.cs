/*
 * Describes how an environment prefab occupies the grid and converts those settings into an
 * EnvironmentPrefab component backed by a shared immutable blob. OnValidate keeps each cell-size
 * axis at 1 or more. The equality operators compare two validators by their six authoring values
 * rather than by object identity.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using Utility.EnumsStorage;

namespace Components
{
    [UnityEngine.DisallowMultipleComponent]
    public class EnvironmentPrefabValidator : UnityEngine.MonoBehaviour, IConvertGameObjectToEntity
    {
        public int2 cellSize;
        public bool allowedAsInner;
        public bool randomizeStepRotation;
        public bool externalSidesMaskObligatory;
        public bool randomizePositionAndRotation;
        
        [BetterEnum(typeof(LookOrientation), true)]
        public LookOrientation prefabExternalSides;
        
        /// <summary>
        /// Each axis is clamped separately: (0, 3) becomes (1, 3), and (-2, 0) becomes (1, 1).
        /// </summary>
        private void OnValidate() => cellSize = math.max(cellSize,1);

        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            dstManager.AddComponentData
            (
                entity,
                new EnvironmentPrefab
                {
                    value = Utility.BlobConstructor.ConstructSharedImmutableData
                    (
                        new EnvironmentPrefabData()
                        {
                            cellSize = cellSize,
                            sides = prefabExternalSides,
                            allowedAsInner = allowedAsInner,
                            randomizeStepRotation = randomizeStepRotation,
                            externalSidesMaskObligatory = externalSidesMaskObligatory,
                            randomizePositionAndRotation = randomizePositionAndRotation
                        }
                    )
                }
            );
        }

        /// <summary>
        /// Two nulls are equal and one null is unequal. Otherwise all six settings must match, with
        /// both cell-size axes compared through math.all.
        /// </summary>
        public static bool operator ==(EnvironmentPrefabValidator a, EnvironmentPrefabValidator b)
        {
            if(ReferenceEquals(a,null))
            {
                return ReferenceEquals(b,null);
            }
            
            if(ReferenceEquals(b,null))
            {
                return false;
            }

            return
                math.all(a.cellSize == b.cellSize) &&
                a.prefabExternalSides == b.prefabExternalSides &&
                a.allowedAsInner == b.allowedAsInner &&
                a.randomizeStepRotation == b.randomizeStepRotation &&
                a.externalSidesMaskObligatory == b.externalSidesMaskObligatory &&
                a.randomizePositionAndRotation == b.randomizePositionAndRotation;
        }
        
        public static bool operator !=(EnvironmentPrefabValidator a, EnvironmentPrefabValidator b)
        {
            // Defined as the exact negation of ==, so null handling matches.
            return !(a == b);
        }
    }
}
