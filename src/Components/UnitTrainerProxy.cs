/*
 * Converts a unit trainer building. The trainer type picks a building tag. Every handled type then
 * gets a UnitTrainer component, with the type baked as shared immutable data, plus a
 * ConstructionTime component. Barracks and SarangaBarracks both map to the Barraks tag. The undead
 * types and Non add no tag but still get the trainer and construction components.
 */
using System;
using Utility;
using Unity.Entities;
using EnumsStorage = Utility.EnumsStorage;

namespace Components
{
    using Object = UnityEngine.Object;
    using float2 = Unity.Mathematics.float2;

    [UnityEngine.DisallowMultipleComponent]
    public class UnitTrainerProxy : UnityEngine.MonoBehaviour, IConvertGameObjectToEntity
    {
        public EnumsStorage.UnitTrainerType type;

        [Attributes.ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager,
                            GameObjectConversionSystem conversionSystem)
        {
            switch (type)                       
            {                                   
                case EnumsStorage.UnitTrainerType.Barracks:
                    dstManager.AddComponent<Barraks>(entity);
                    break;                      
                case EnumsStorage.UnitTrainerType.EngineerGuild:
                    dstManager.AddComponent<EngineerGuild>(entity);
                    break;                      
                case EnumsStorage.UnitTrainerType.Stables:
                    dstManager.AddComponent<Stables>(entity);
                    break;                      
                // These types reach break without adding any tag, unlike the default branch, which
                // throws and stops conversion.
                case EnumsStorage.UnitTrainerType.UndeadPogost:
                case EnumsStorage.UnitTrainerType.UndeadGhost:
                case EnumsStorage.UnitTrainerType.UndeadZerg:
                case EnumsStorage.UnitTrainerType.UndeadCadaver:
                case EnumsStorage.UnitTrainerType.UndeadEngeneer:
                case EnumsStorage.UnitTrainerType.UndeadLich:
                case EnumsStorage.UnitTrainerType.UndeadExplode:
                case EnumsStorage.UnitTrainerType.UndeadEpic:
                case EnumsStorage.UnitTrainerType.Non:
                    break;
                case EnumsStorage.UnitTrainerType.SarangaBarracks:
                    dstManager.AddComponent<Barraks>(entity);
                    break;
                default:
                    // Reached only by values not named above, such as an out-of-range integer cast
                    // to the enum.
                    throw new ArgumentOutOfRangeException();
            }

            // FlagPoint starts as NaN rather than a real position; every comparison with NaN is
            // false, so a check for this starting value needs isnan.
            dstManager.AddComponentData(entity, new Components.UnitTrainer
            {
                Type = BlobConstructor.ConstructSharedImmutableData(type),
                FlagPoint = float.NaN
            });
            dstManager.AddComponent<Components.RawComponents.ConstructionTime>(entity);
        }
    }
}
