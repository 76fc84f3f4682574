/*
 * Converts a citizen into an entity with cell position, loitering and worker distribution delay
 * components, plus a Citizen holding the isMan flag, and then adds components for its job.
 * Unemployed citizens get only the Unemployed tag. Every other type gets a Worker, and each type
 * listed in the switch also gets its matching job component.
 */
using System;
using Attributes;
using Unity.Entities;
using UnityEngine;
using Utility;
using Utility.EnumsStorage;

namespace Components
{
    [DisallowMultipleComponent]
    public class CitizenProxy : MonoBehaviour, IConvertGameObjectToEntity
    {
        public CitizenType type;
        public bool isMan;

        [ExcludeFromDocs]
        public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
        {
            // These three are added with default values for every citizen, whatever its type.
            dstManager.AddComponent<RawComponents.CellPosition>(entity);
            dstManager.AddComponent<CitizenLoiteringData>(entity);
            dstManager.AddComponent<WorkerDistributionDelay>(entity);

            dstManager.AddComponentData(entity, new Citizen { isMan = isMan });

            // A type that no case below handles still gets Worker here, but ends with no job
            // component.
            if (type != CitizenType.Unemployed)
            {
                dstManager.AddComponentData(entity, new Worker());
            }
            
            // Each listed case adds exactly one component; for example, Farmer ends with Worker
            // plus Farmer. The Unemployed case adds only its tag, because Worker was skipped
            // above.
            switch (type)
            {
                case CitizenType.Unemployed:
                    dstManager.AddComponent<Unemployed>(entity);
                    break;
                case CitizenType.Forester:
                    dstManager.AddComponentData(entity, new Forester());
                    break;
                case CitizenType.Builder:
                    dstManager.AddComponentData(entity, new Builder());
                    break;
                case CitizenType.Gravedigger:
                    dstManager.AddComponentData(entity, new Gravedigger());
                    break;
                case CitizenType.Woodcutter:
                    dstManager.AddComponentData(entity, new Woodcutter());
                    break;
                case CitizenType.BerryPicker:
                    dstManager.AddComponentData(entity, new BerryPicker());
                    break;
                case CitizenType.Steelmaker:
                    dstManager.AddComponentData(entity, new Steelmaker());
                    break;
                case CitizenType.SoulBlacksmith:
                    dstManager.AddComponentData(entity, new SoulBlacksmith());
                    break;
                case CitizenType.WorkShopWorker:
                    dstManager.AddComponentData(entity, new WorkShopWorker());
                    break;
                case CitizenType.InnKeeper:
                    dstManager.AddComponentData(entity, new InnKeeper());
                    break;
                case CitizenType.Doctor:
                    dstManager.AddComponentData(entity, new Doctor());
                    break;
                case CitizenType.Farmer:
                    dstManager.AddComponentData(entity, new Farmer());
                    break;
                case CitizenType.Fisher:
                    dstManager.AddComponentData(entity, new Fisher());
                    break;
                case CitizenType.Researcher:
                    dstManager.AddComponentData(entity, new Researcher());
                    break;
                case CitizenType.StoneCutter:
                    dstManager.AddComponentData(entity, new StoneCutter());
                    break;
            }
        }
    }
}
