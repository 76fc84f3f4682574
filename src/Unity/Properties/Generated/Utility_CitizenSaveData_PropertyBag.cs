/*
 * Exposes every saved field of a CitizenSaveData record as a named, writable property so
 * Unity.Properties visitors can read and write the record field by field. The constructor
 * registers thirty-two nested Property classes, and that registration order is the order in which
 * a visit reaches the fields. Each nested class is stateless and forwards GetValue and SetValue
 * straight to one field of a container passed by reference. No conversion, clamping or validation
 * happens along the way. Value types range over int, float and bool, the Unity.Mathematics vectors
 * float3, float4 and int2, and a Components.RawComponents.Exploded value.
 */
using Utility;
using Unity.Mathematics;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Preserve keeps this bag from being removed by managed code stripping, since nothing in this
    /// file creates it.
    /// </summary>
    [global::UnityEngine.Scripting.Preserve]
    class Utility_CitizenSaveData_PropertyBag : ContainerPropertyBag<CitizenSaveData>
    {
        /// <summary>
        /// Thirty-two properties are added, and a visit reaches them in this order, objectId first
        /// and cold last. Exposing a new field of the record needs both a new nested class and a
        /// matching AddProperty call here, because a class that is never registered is never
        /// reached by visitors.
        /// </summary>
        public Utility_CitizenSaveData_PropertyBag()
        {
            // Every call builds a new instance with no fields, so the single bag carries no
            // per-citizen state.
            AddProperty(new objectId_Property());
            AddProperty(new referenceId_Property());
            // The vector-typed properties sit among the scalar ones. For example, position and
            // rotation come third and fourth, right after the two int identifiers.
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new parentReferenceId_Property());
            AddProperty(new workerPlaceReference_Property());
            AddProperty(new insidePlaceReferenceId_Property());
            AddProperty(new health_Property());
            AddProperty(new isInside_Property());
            AddProperty(new toInside_Property());
            AddProperty(new isMan_Property());
            AddProperty(new diseaseIndex_Property());
            AddProperty(new diseaseEndTime_Property());
            AddProperty(new hungryTime_Property());
            AddProperty(new homelessTime_Property());
            AddProperty(new loiteringData_Property());
            AddProperty(new distributionDelay_Property());
            AddProperty(new workerTargetReference_Property());
            AddProperty(new workerTargetPoint_Property());
            AddProperty(new catchResourceType_Property());
            AddProperty(new catchResourceCount_Property());
            AddProperty(new workProcess_Property());
            AddProperty(new animationLoop_Property());
            AddProperty(new animationState_Property());
            AddProperty(new animationTime_Property());
            AddProperty(new explodedData_Property());
            AddProperty(new explodedInFly_Property());
            AddProperty(new hospitalized_Property());
            AddProperty(new inTraining_Property());
            AddProperty(new isGhostCitizen_Property());
            AddProperty(new rootUnitReferecneId_Property());
            // cold is the thirty-second and final registration. Any property added after it
            // becomes the new last step of a visit.
            AddProperty(new cold_Property());
        }

        /// <summary>
        /// objectId and referenceId are separate int fields with separate properties, so writing
        /// one leaves the other unchanged.
        /// </summary>
        class objectId_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "objectId";
            public override bool IsReadOnly => false;
            /// <summary>
            /// The getter reads through the ref and returns the field as is. For an int, that is
            /// simply the stored number.
            /// </summary>
            public override int GetValue(ref CitizenSaveData container) => container.objectId;
            public override void SetValue(ref CitizenSaveData container, int value) => container.objectId = value;
        }
            
        class referenceId_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "referenceId";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.referenceId;
            public override void SetValue(ref CitizenSaveData container, int value) => container.referenceId = value;
        }
            
        /// <summary>
        /// position is a float3, so one SetValue replaces all three components together. Changing a
        /// single axis means reading the value, modifying the copy and writing it back.
        /// </summary>
        class position_Property : Property<CitizenSaveData, float3>
        {
            public override string Name => "position";
            public override bool IsReadOnly => false;
            public override float3 GetValue(ref CitizenSaveData container) => container.position;
            public override void SetValue(ref CitizenSaveData container, float3 value) => container.position = value;
        }
            
        /// <summary>
        /// rotation is held as a float4 and passed through unchanged. The setter does not normalise
        /// it, so any four components given are stored.
        /// </summary>
        class rotation_Property : Property<CitizenSaveData, float4>
        {
            public override string Name => "rotation";
            public override bool IsReadOnly => false;
            public override float4 GetValue(ref CitizenSaveData container) => container.rotation;
            public override void SetValue(ref CitizenSaveData container, float4 value) => container.rotation = value;
        }
            
        /// <summary>
        /// parentReferenceId is a plain int, as are the other reference fields here. This bag does
        /// nothing to resolve it or to check what it refers to.
        /// </summary>
        class parentReferenceId_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "parentReferenceId";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.parentReferenceId;
            public override void SetValue(ref CitizenSaveData container, int value) => container.parentReferenceId = value;
        }
            
        class workerPlaceReference_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "workerPlaceReference";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.workerPlaceReference;
            public override void SetValue(ref CitizenSaveData container, int value) => container.workerPlaceReference = value;
        }
            
        class insidePlaceReferenceId_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "insidePlaceReferenceId";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.insidePlaceReferenceId;
            public override void SetValue(ref CitizenSaveData container, int value) => container.insidePlaceReferenceId = value;
        }
            
        /// <summary>
        /// health is a float with no range check on set. Negative numbers, very large numbers and
        /// NaN are all stored just as given.
        /// </summary>
        class health_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "health";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.health;
            public override void SetValue(ref CitizenSaveData container, float value) => container.health = value;
        }
            
        /// <summary>
        /// isInside and toInside are independent bools. Nothing in this bag keeps them consistent
        /// with each other or with insidePlaceReferenceId.
        /// </summary>
        class isInside_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "isInside";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.isInside;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.isInside = value;
        }
            
        class toInside_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "toInside";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.toInside;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.toInside = value;
        }
            
        class isMan_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "isMan";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.isMan;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.isMan = value;
        }
            
        /// <summary>
        /// diseaseIndex is a raw int that is not bounds-checked on set. Whatever number a caller
        /// writes goes straight into the record.
        /// </summary>
        class diseaseIndex_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "diseaseIndex";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.diseaseIndex;
            public override void SetValue(ref CitizenSaveData container, int value) => container.diseaseIndex = value;
        }
            
        /// <summary>
        /// diseaseEndTime is a separate float from diseaseIndex, so a visitor can restore one
        /// without the other. This class does not tie them together.
        /// </summary>
        class diseaseEndTime_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "diseaseEndTime";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.diseaseEndTime;
            public override void SetValue(ref CitizenSaveData container, float value) => container.diseaseEndTime = value;
        }
            
        /// <summary>
        /// hungryTime and homelessTime are independent floats. This class neither advances nor
        /// resets them, and only reads or replaces the stored number.
        /// </summary>
        class hungryTime_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "hungryTime";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.hungryTime;
            public override void SetValue(ref CitizenSaveData container, float value) => container.hungryTime = value;
        }
            
        class homelessTime_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "homelessTime";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.homelessTime;
            public override void SetValue(ref CitizenSaveData container, float value) => container.homelessTime = value;
        }
            
        /// <summary>
        /// loiteringData is a single float in this record and is handled like every other float
        /// property here.
        /// </summary>
        class loiteringData_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "loiteringData";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.loiteringData;
            public override void SetValue(ref CitizenSaveData container, float value) => container.loiteringData = value;
        }
            
        class distributionDelay_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "distributionDelay";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.distributionDelay;
            public override void SetValue(ref CitizenSaveData container, float value) => container.distributionDelay = value;
        }
            
        class workerTargetReference_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "workerTargetReference";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.workerTargetReference;
            public override void SetValue(ref CitizenSaveData container, int value) => container.workerTargetReference = value;
        }
            
        /// <summary>
        /// workerTargetPoint is an int2, two integer components that are set together, unlike the
        /// float components of position.
        /// </summary>
        class workerTargetPoint_Property : Property<CitizenSaveData, int2>
        {
            public override string Name => "workerTargetPoint";
            public override bool IsReadOnly => false;
            public override int2 GetValue(ref CitizenSaveData container) => container.workerTargetPoint;
            public override void SetValue(ref CitizenSaveData container, int2 value) => container.workerTargetPoint = value;
        }
            
        /// <summary>
        /// catchResourceType and catchResourceCount are separate properties, so a visitor can
        /// update the count without touching the type. Nothing here checks that the pair agrees.
        /// </summary>
        class catchResourceType_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "catchResourceType";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.catchResourceType;
            public override void SetValue(ref CitizenSaveData container, int value) => container.catchResourceType = value;
        }
            
        class catchResourceCount_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "catchResourceCount";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.catchResourceCount;
            public override void SetValue(ref CitizenSaveData container, int value) => container.catchResourceCount = value;
        }
            
        /// <summary>
        /// workProcess is stored without clamping, so values outside any expected range pass
        /// through unchanged.
        /// </summary>
        class workProcess_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "workProcess";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.workProcess;
            public override void SetValue(ref CitizenSaveData container, float value) => container.workProcess = value;
        }
            
        /// <summary>
        /// animationLoop, animationState and animationTime are three separate properties. Each
        /// setter writes only its own field, so a partial restore is possible.
        /// </summary>
        class animationLoop_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "animationLoop";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.animationLoop;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.animationLoop = value;
        }
            
        class animationState_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "animationState";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.animationState;
            public override void SetValue(ref CitizenSaveData container, float value) => container.animationState = value;
        }
            
        class animationTime_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "animationTime";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.animationTime;
            public override void SetValue(ref CitizenSaveData container, float value) => container.animationTime = value;
        }
            
        /// <summary>
        /// explodedData carries a whole Components.RawComponents.Exploded value. GetValue returns
        /// the field, and SetValue replaces it in one assignment.
        /// </summary>
        class explodedData_Property : Property<CitizenSaveData, Components.RawComponents.Exploded>
        {
            public override string Name => "explodedData";
            public override bool IsReadOnly => false;
            public override Components.RawComponents.Exploded GetValue(ref CitizenSaveData container) => container.explodedData;
            public override void SetValue(ref CitizenSaveData container, Components.RawComponents.Exploded value) => container.explodedData = value;
        }
            
        /// <summary>
        /// explodedInFly is a bool kept apart from explodedData, and writing either one leaves the
        /// other as it was.
        /// </summary>
        class explodedInFly_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "explodedInFly";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.explodedInFly;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.explodedInFly = value;
        }
            
        /// <summary>
        /// hospitalized is typed as a float, not a bool, and is passed through as is.
        /// </summary>
        class hospitalized_Property : Property<CitizenSaveData, float>
        {
            public override string Name => "hospitalized";
            public override bool IsReadOnly => false;
            public override float GetValue(ref CitizenSaveData container) => container.hospitalized;
            public override void SetValue(ref CitizenSaveData container, float value) => container.hospitalized = value;
        }
            
        class inTraining_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "inTraining";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.inTraining;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.inTraining = value;
        }
            
        /// <summary>
        /// isGhostCitizen is an ordinary writable bool. Nothing here changes how the other
        /// properties behave when it is set.
        /// </summary>
        class isGhostCitizen_Property : Property<CitizenSaveData, bool>
        {
            public override string Name => "isGhostCitizen";
            public override bool IsReadOnly => false;
            public override bool GetValue(ref CitizenSaveData container) => container.isGhostCitizen;
            public override void SetValue(ref CitizenSaveData container, bool value) => container.isGhostCitizen = value;
        }
            
        /// <summary>
        /// The Name string repeats the field identifier character for character, so a change to
        /// either one must be matched in the other.
        /// </summary>
        class rootUnitReferecneId_Property : Property<CitizenSaveData, int>
        {
            public override string Name => "rootUnitReferecneId";
            public override bool IsReadOnly => false;
            public override int GetValue(ref CitizenSaveData container) => container.rootUnitReferecneId;
            public override void SetValue(ref CitizenSaveData container, int value) => container.rootUnitReferecneId = value;
        }
            
        /// <summary>
        /// cold is a float3 like position. Because it is registered last, it is the final property
        /// a visit reaches.
        /// </summary>
        class cold_Property : Property<CitizenSaveData, float3>
        {
            public override string Name => "cold";
            public override bool IsReadOnly => false;
            public override float3 GetValue(ref CitizenSaveData container) => container.cold;
            /// <summary>
            /// All three components are stored as given, with no validation, the same as every
            /// other setter in this bag.
            /// </summary>
            public override void SetValue(ref CitizenSaveData container, float3 value) => container.cold = value;
        }
    }
}
