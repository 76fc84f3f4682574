/*
 * Lets the Unity.Properties framework read and write several save-data records and one singleton
 * component, field by field, through typed accessors instead of reflection. Each outer class is a
 * property bag for one container type. Its constructor registers one nested accessor per field,
 * and that registration order is the order a visitor meets the fields. Each accessor reports a
 * fixed name and that it is writable, and copies its field out of, or assigns it into, a container
 * passed by reference. The two Nullable bags register nothing, so those override values expose no
 * fields through them.
 */
namespace Unity.Properties.Generated
{
    #pragma warning disable 0649

    using System;
    using System.Runtime.CompilerServices;
    using Unity.Properties;
    using Unity.Collections;
    using Components.SingletonComponents;
    using ScriptableObjectDefinitions;
    using ScriptableObjectDefinitions.Structs;
    using Utility;
    using Unity.Mathematics;
    using UnityEngine;
    
    /// <summary>
    /// Bag for resource-source records with six writable properties: two int identifiers, a 2D
    /// position, a four-component rotation and two int amounts. Nothing here ties currentAmount to
    /// maxTotalAmount. A visitor may write any int into either, so any bound between them has to be
    /// kept by whoever fills the record.
    /// </summary>
    internal class Utility_ResourceSourcesSaveData_PropertyBag : ContainerPropertyBag<Utility.ResourceSourcesSaveData>
    {
        /// <summary>
        /// Registers the accessors once per bag instance. The order of these calls is the order in
        /// which visitors, and anything else that enumerates the bag, meet the fields. Reordering
        /// them changes that order but not the data.
        /// </summary>
        public Utility_ResourceSourcesSaveData_PropertyBag()
        {
            AddProperty(new objectId_Property());
            AddProperty(new referenceId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new maxTotalAmount_Property());
            AddProperty(new currentAmount_Property());
        }
    
        /// <summary>
        /// One private accessor per field, typed on both container and value type, so the int is
        /// read and written through the generic Property API without boxing.
        /// </summary>
        class objectId_Property : Property<Utility.ResourceSourcesSaveData, int>
        {
            /// <summary>
            /// A lookup or visitor that works by name sees this literal string. If only the field
            /// is renamed, GetValue and SetValue stop compiling. If only this string is edited,
            /// lookups by the old name stop finding the field.
            /// </summary>
            public override string Name { get { return "objectId"; } }
            /// <summary>
            /// Returning false lets callers that check IsReadOnly go on to call SetValue for this
            /// field.
            /// </summary>
            public override bool IsReadOnly { get { return false; } }
            /// <summary>
            /// Taking the container by ref avoids copying the whole record just to read one int.
            /// The int itself comes back as a copy.
            /// </summary>
            public override int GetValue(ref Utility.ResourceSourcesSaveData container) { return container.objectId; }
            /// <summary>
            /// Writes through the ref, so when the container is a struct the change lands in the
            /// caller's storage and not in a temporary copy. No range check is made: negative or
            /// zero ids are stored as given.
            /// </summary>
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, int value) { container.objectId = value; }
        }
    
        class referenceId_Property : Property<Utility.ResourceSourcesSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.ResourceSourcesSaveData container) { return container.referenceId; }
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, int value) { container.referenceId = value; }
        }
    
        /// <summary>
        /// float2 is a value type, so GetValue returns a copy. Changing its x or y afterwards does
        /// not touch the record until the changed value is passed back through SetValue.
        /// </summary>
        class position_Property : Property<Utility.ResourceSourcesSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float2 GetValue(ref Utility.ResourceSourcesSaveData container) { return container.position; }
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, Unity.Mathematics.float2 value) { container.position = value; }
        }
    
        /// <summary>
        /// Rotation is held as four floats. The accessor copies all four components together and
        /// applies no normalisation, so whatever a visitor writes is stored unchanged.
        /// </summary>
        class rotation_Property : Property<Utility.ResourceSourcesSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float4 GetValue(ref Utility.ResourceSourcesSaveData container) { return container.rotation; }
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, Unity.Mathematics.float4 value) { container.rotation = value; }
        }
    
        class maxTotalAmount_Property : Property<Utility.ResourceSourcesSaveData, int>
        {
            public override string Name { get { return "maxTotalAmount"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.ResourceSourcesSaveData container) { return container.maxTotalAmount; }
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, int value) { container.maxTotalAmount = value; }
        }
    
        class currentAmount_Property : Property<Utility.ResourceSourcesSaveData, int>
        {
            public override string Name { get { return "currentAmount"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.ResourceSourcesSaveData container) { return container.currentAmount; }
            public override void SetValue(ref Utility.ResourceSourcesSaveData container, int value) { container.currentAmount = value; }
        }
    }

    /// <summary>
    /// Bag for enemy-spawner records with five properties. Unlike the resource-source bag, it has
    /// objectId but no referenceId, and it adds a float time value and an int counter.
    /// </summary>
    internal class Utility_EnemySpawnerSaveData_PropertyBag : ContainerPropertyBag<Utility.EnemySpawnerSaveData>
    {
        /// <summary>
        /// Same registration pattern as above. These nested classes reuse names such as
        /// objectId_Property, but each set is private to its own bag, so the names never clash
        /// across bags.
        /// </summary>
        public Utility_EnemySpawnerSaveData_PropertyBag()
        {
            AddProperty(new objectId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new nextSpawnTime_Property());
            AddProperty(new spawnedCount_Property());
        }
    
        class objectId_Property : Property<Utility.EnemySpawnerSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemySpawnerSaveData container) { return container.objectId; }
            public override void SetValue(ref Utility.EnemySpawnerSaveData container, int value) { container.objectId = value; }
        }
    
        class position_Property : Property<Utility.EnemySpawnerSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float2 GetValue(ref Utility.EnemySpawnerSaveData container) { return container.position; }
            public override void SetValue(ref Utility.EnemySpawnerSaveData container, Unity.Mathematics.float2 value) { container.position = value; }
        }
    
        class rotation_Property : Property<Utility.EnemySpawnerSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float4 GetValue(ref Utility.EnemySpawnerSaveData container) { return container.rotation; }
            public override void SetValue(ref Utility.EnemySpawnerSaveData container, Unity.Mathematics.float4 value) { container.rotation = value; }
        }
    
        /// <summary>
        /// Float accessor. SetValue stores the value without conversion, so NaN or infinity written
        /// by a visitor is kept exactly.
        /// </summary>
        class nextSpawnTime_Property : Property<Utility.EnemySpawnerSaveData, float>
        {
            public override string Name { get { return "nextSpawnTime"; } }
            public override bool IsReadOnly { get { return false; } }
            public override float GetValue(ref Utility.EnemySpawnerSaveData container) { return container.nextSpawnTime; }
            public override void SetValue(ref Utility.EnemySpawnerSaveData container, float value) { container.nextSpawnTime = value; }
        }
    
        /// <summary>
        /// An int counter with no lower bound in this accessor. A negative value written through
        /// SetValue is stored as is.
        /// </summary>
        class spawnedCount_Property : Property<Utility.EnemySpawnerSaveData, int>
        {
            public override string Name { get { return "spawnedCount"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemySpawnerSaveData container) { return container.spawnedCount; }
            public override void SetValue(ref Utility.EnemySpawnerSaveData container, int value) { container.spawnedCount = value; }
        }
    }

    /// <summary>
    /// Bag for interest-point records: identifiers, position, rotation and a spawn group. Here
    /// referenceId is registered before objectId, which is the opposite of the resource-source and
    /// decoration bags. Visitors therefore meet the two ids in a different order here.
    /// </summary>
    internal class Utility_EnemyCitizenInterestPointSaveData_PropertyBag : ContainerPropertyBag<Utility.EnemyCitizenInterestPointSaveData>
    {
        public Utility_EnemyCitizenInterestPointSaveData_PropertyBag()
        {
            AddProperty(new referenceId_Property());
            AddProperty(new objectId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new spawnGroup_Property());
        }
    
        /// <summary>
        /// Accessor for referenceId, an int identifier separate from objectId. The bag does not
        /// check that the two differ or that either is unique across records.
        /// </summary>
        class referenceId_Property : Property<Utility.EnemyCitizenInterestPointSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizenInterestPointSaveData container) { return container.referenceId; }
            public override void SetValue(ref Utility.EnemyCitizenInterestPointSaveData container, int value) { container.referenceId = value; }
        }
    
        class objectId_Property : Property<Utility.EnemyCitizenInterestPointSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizenInterestPointSaveData container) { return container.objectId; }
            public override void SetValue(ref Utility.EnemyCitizenInterestPointSaveData container, int value) { container.objectId = value; }
        }
    
        class position_Property : Property<Utility.EnemyCitizenInterestPointSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float2 GetValue(ref Utility.EnemyCitizenInterestPointSaveData container) { return container.position; }
            public override void SetValue(ref Utility.EnemyCitizenInterestPointSaveData container, Unity.Mathematics.float2 value) { container.position = value; }
        }
    
        class rotation_Property : Property<Utility.EnemyCitizenInterestPointSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float4 GetValue(ref Utility.EnemyCitizenInterestPointSaveData container) { return container.rotation; }
            public override void SetValue(ref Utility.EnemyCitizenInterestPointSaveData container, Unity.Mathematics.float4 value) { container.rotation = value; }
        }
    
        /// <summary>
        /// spawnGroup is a plain int. This accessor does not link it to any other record or bag, so
        /// any value round-trips unchanged.
        /// </summary>
        class spawnGroup_Property : Property<Utility.EnemyCitizenInterestPointSaveData, int>
        {
            public override string Name { get { return "spawnGroup"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizenInterestPointSaveData container) { return container.spawnGroup; }
            public override void SetValue(ref Utility.EnemyCitizenInterestPointSaveData container, int value) { container.spawnGroup = value; }
        }
    }

    /// <summary>
    /// Bag for a nullable sandbox override, with an empty constructor. No properties are added, so
    /// a visitor given such a value finds nothing to visit. That includes both whether it has a
    /// value and the fields of the wrapped struct.
    /// </summary>
    internal class System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverrideSaveData__PropertyBag : ContainerPropertyBag<System.Nullable<ScriptableObjectDefinitions.ConfigOverrides.SandboxOverrideSaveData>>
    {
        public System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_SandboxOverrideSaveData__PropertyBag()
        {
        }
    }

    /// <summary>
    /// Matching empty bag for the nullable endless override. It behaves the same way: visiting
    /// yields no properties, and there is nothing to set.
    /// </summary>
    internal class System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverrideSaveData__PropertyBag : ContainerPropertyBag<System.Nullable<ScriptableObjectDefinitions.ConfigOverrides.EndlessOverrideSaveData>>
    {
        public System_Nullable_1_ScriptableObjectDefinitions_ConfigOverrides_EndlessOverrideSaveData__PropertyBag()
        {
        }
    }

    /// <summary>
    /// Bag for decoration records: two int identifiers, a 2D position and an orientation held in a
    /// single byte. Registration order puts objectId first, as in the resource-source bag.
    /// </summary>
    internal class Utility_DecorationsSaveData_PropertyBag : ContainerPropertyBag<Utility.DecorationsSaveData>
    {
        public Utility_DecorationsSaveData_PropertyBag()
        {
            AddProperty(new objectId_Property());
            AddProperty(new referenceId_Property());
            AddProperty(new position_Property());
            AddProperty(new orientation_Property());
        }
    
        /// <summary>
        /// Accessors follow the same get-copy, set-through-ref pattern as the other bags. Only the
        /// container type and the field differ.
        /// </summary>
        class objectId_Property : Property<Utility.DecorationsSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.DecorationsSaveData container) { return container.objectId; }
            public override void SetValue(ref Utility.DecorationsSaveData container, int value) { container.objectId = value; }
        }
    
        class referenceId_Property : Property<Utility.DecorationsSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.DecorationsSaveData container) { return container.referenceId; }
            public override void SetValue(ref Utility.DecorationsSaveData container, int value) { container.referenceId = value; }
        }
    
        class position_Property : Property<Utility.DecorationsSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float2 GetValue(ref Utility.DecorationsSaveData container) { return container.position; }
            public override void SetValue(ref Utility.DecorationsSaveData container, Unity.Mathematics.float2 value) { container.position = value; }
        }
    
        /// <summary>
        /// Here orientation is a byte, not the OrientationType enum used by the map-placement bag
        /// below. Values are limited to 0 through 255, and a visitor sees a plain number, not an
        /// enum.
        /// </summary>
        class orientation_Property : Property<Utility.DecorationsSaveData, byte>
        {
            public override string Name { get { return "orientation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override byte GetValue(ref Utility.DecorationsSaveData container) { return container.orientation; }
            /// <summary>
            /// Assigning a byte cannot overflow the field. A caller with a wider integer must
            /// convert it before calling, since this accessor accepts only a byte.
            /// </summary>
            public override void SetValue(ref Utility.DecorationsSaveData container, byte value) { container.orientation = value; }
        }
    }

    /// <summary>
    /// Bag for map-object placement records with four properties and no referenceId. The last two
    /// are an enum orientation and an int2 bounding-box size.
    /// </summary>
    internal class ScriptableObjectDefinitions_Structs_MapObjectPlacementSaveData_PropertyBag : ContainerPropertyBag<ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData>
    {
        public ScriptableObjectDefinitions_Structs_MapObjectPlacementSaveData_PropertyBag()
        {
            AddProperty(new objectId_Property());
            AddProperty(new position_Property());
            AddProperty(new orientation_Property());
            AddProperty(new aabbSize_Property());
        }
    
        class objectId_Property : Property<ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container) { return container.objectId; }
            public override void SetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container, int value) { container.objectId = value; }
        }
    
        class position_Property : Property<ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float2 GetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container) { return container.position; }
            public override void SetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container, Unity.Mathematics.float2 value) { container.position = value; }
        }
    
        /// <summary>
        /// Typed on the enum itself, so a visitor receives OrientationType and not its underlying
        /// number. C# does not range-check enum assignment, so SetValue also stores values that
        /// match no named member.
        /// </summary>
        class orientation_Property : Property<ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData, Utility.EnumsStorage.OrientationType>
        {
            public override string Name { get { return "orientation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Utility.EnumsStorage.OrientationType GetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container) { return container.orientation; }
            public override void SetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container, Utility.EnumsStorage.OrientationType value) { container.orientation = value; }
        }
    
        /// <summary>
        /// int2 holds two ints. As with the float vectors, the getter returns a copy and the setter
        /// replaces both components at once. Neither component is checked to be positive, so a zero
        /// or negative size is stored as given.
        /// </summary>
        class aabbSize_Property : Property<ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData, Unity.Mathematics.int2>
        {
            public override string Name { get { return "aabbSize"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.int2 GetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container) { return container.aabbSize; }
            public override void SetValue(ref ScriptableObjectDefinitions.Structs.MapObjectPlacementSaveData container, Unity.Mathematics.int2 value) { container.aabbSize = value; }
        }
    }

    /// <summary>
    /// Bag for enemy-citizen records with seven properties. The order is referenceId, position,
    /// rotation, objectId, then spawn group, an int target and float health. Position here is a
    /// float3, not the float2 used by the placement-style records above.
    /// </summary>
    internal class Utility_EnemyCitizensSaveData_PropertyBag : ContainerPropertyBag<Utility.EnemyCitizensSaveData>
    {
        public Utility_EnemyCitizensSaveData_PropertyBag()
        {
            AddProperty(new referenceId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new objectId_Property());
            AddProperty(new spawnGroup_Property());
            AddProperty(new fearTarget_Property());
            AddProperty(new currentHealth_Property());
        }
    
        class referenceId_Property : Property<Utility.EnemyCitizensSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizensSaveData container) { return container.referenceId; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, int value) { container.referenceId = value; }
        }
    
        /// <summary>
        /// float3 carries three coordinates. A visitor that writes a float2-shaped value cannot use
        /// this accessor, because the value type must match exactly.
        /// </summary>
        class position_Property : Property<Utility.EnemyCitizensSaveData, Unity.Mathematics.float3>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float3 GetValue(ref Utility.EnemyCitizensSaveData container) { return container.position; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, Unity.Mathematics.float3 value) { container.position = value; }
        }
    
        class rotation_Property : Property<Utility.EnemyCitizensSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float4 GetValue(ref Utility.EnemyCitizensSaveData container) { return container.rotation; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, Unity.Mathematics.float4 value) { container.rotation = value; }
        }
    
        class objectId_Property : Property<Utility.EnemyCitizensSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizensSaveData container) { return container.objectId; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, int value) { container.objectId = value; }
        }
    
        class spawnGroup_Property : Property<Utility.EnemyCitizensSaveData, int>
        {
            public override string Name { get { return "spawnGroup"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizensSaveData container) { return container.spawnGroup; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, int value) { container.spawnGroup = value; }
        }
    
        /// <summary>
        /// fearTarget is stored as a bare int. This bag does not relate it to the referenceId or
        /// objectId of any other record.
        /// </summary>
        class fearTarget_Property : Property<Utility.EnemyCitizensSaveData, int>
        {
            public override string Name { get { return "fearTarget"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.EnemyCitizensSaveData container) { return container.fearTarget; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, int value) { container.fearTarget = value; }
        }
    
        /// <summary>
        /// Health is a float with no clamp in this accessor. Values above any maximum, below zero,
        /// or NaN are kept exactly as written.
        /// </summary>
        class currentHealth_Property : Property<Utility.EnemyCitizensSaveData, float>
        {
            public override string Name { get { return "currentHealth"; } }
            public override bool IsReadOnly { get { return false; } }
            public override float GetValue(ref Utility.EnemyCitizensSaveData container) { return container.currentHealth; }
            public override void SetValue(ref Utility.EnemyCitizensSaveData container, float value) { container.currentHealth = value; }
        }
    }

    /// <summary>
    /// Bag for caravan records with seven properties. The first four (referenceId, float3 position,
    /// rotation, objectId) match the enemy-citizen bag in the same order. After them come a
    /// waypoint index, health and a float cooldown.
    /// </summary>
    internal class Utility_CaravansSaveData_PropertyBag : ContainerPropertyBag<Utility.CaravansSaveData>
    {
        public Utility_CaravansSaveData_PropertyBag()
        {
            // The identity and transform properties are registered in the same order as in the
            // enemy-citizen bag. A visitor that walks both kinds of record therefore meets the
            // shared fields in matching positions.
            AddProperty(new referenceId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new objectId_Property());
            AddProperty(new currentWaypointIndex_Property());
            AddProperty(new currentHealth_Property());
            AddProperty(new currentWaypointSwitchCooldown_Property());
        }
    
        class referenceId_Property : Property<Utility.CaravansSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.CaravansSaveData container) { return container.referenceId; }
            public override void SetValue(ref Utility.CaravansSaveData container, int value) { container.referenceId = value; }
        }
    
        class position_Property : Property<Utility.CaravansSaveData, Unity.Mathematics.float3>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float3 GetValue(ref Utility.CaravansSaveData container) { return container.position; }
            public override void SetValue(ref Utility.CaravansSaveData container, Unity.Mathematics.float3 value) { container.position = value; }
        }
    
        class rotation_Property : Property<Utility.CaravansSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }
            public override Unity.Mathematics.float4 GetValue(ref Utility.CaravansSaveData container) { return container.rotation; }
            public override void SetValue(ref Utility.CaravansSaveData container, Unity.Mathematics.float4 value) { container.rotation = value; }
        }
    
        class objectId_Property : Property<Utility.CaravansSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.CaravansSaveData container) { return container.objectId; }
            public override void SetValue(ref Utility.CaravansSaveData container, int value) { container.objectId = value; }
        }
    
        /// <summary>
        /// The waypoint index is an int with no bound applied here. A negative or large value is
        /// kept as written, so code that later uses it as an index must check it.
        /// </summary>
        class currentWaypointIndex_Property : Property<Utility.CaravansSaveData, int>
        {
            public override string Name { get { return "currentWaypointIndex"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Utility.CaravansSaveData container) { return container.currentWaypointIndex; }
            public override void SetValue(ref Utility.CaravansSaveData container, int value) { container.currentWaypointIndex = value; }
        }
    
        class currentHealth_Property : Property<Utility.CaravansSaveData, float>
        {
            public override string Name { get { return "currentHealth"; } }
            public override bool IsReadOnly { get { return false; } }
            public override float GetValue(ref Utility.CaravansSaveData container) { return container.currentHealth; }
            public override void SetValue(ref Utility.CaravansSaveData container, float value) { container.currentHealth = value; }
        }
    
        /// <summary>
        /// Cooldown is a float, stored and returned without conversion or clamping.
        /// </summary>
        class currentWaypointSwitchCooldown_Property : Property<Utility.CaravansSaveData, float>
        {
            public override string Name { get { return "currentWaypointSwitchCooldown"; } }
            public override bool IsReadOnly { get { return false; } }
            public override float GetValue(ref Utility.CaravansSaveData container) { return container.currentWaypointSwitchCooldown; }
            public override void SetValue(ref Utility.CaravansSaveData container, float value) { container.currentWaypointSwitchCooldown = value; }
        }
    }

    /// <summary>
    /// Bag for a singleton component with a single int property, the smallest shape a non-empty bag
    /// takes here.
    /// </summary>
    internal class Components_SingletonComponents_CustomResourceSingleton_PropertyBag : ContainerPropertyBag<Components.SingletonComponents.CustomResourceSingleton>
    {
        public Components_SingletonComponents_CustomResourceSingleton_PropertyBag()
        {
            AddProperty(new value_Property());
        }
    
        /// <summary>
        /// The sole accessor. Since it is the only registered property, a visitor over this
        /// container sees exactly one field.
        /// </summary>
        class value_Property : Property<Components.SingletonComponents.CustomResourceSingleton, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }
            public override int GetValue(ref Components.SingletonComponents.CustomResourceSingleton container) { return container.value; }
            /// <summary>
            /// The parameter and the field are both called value. The container prefix selects the
            /// field, so the assignment copies the argument into the component.
            /// </summary>
            public override void SetValue(ref Components.SingletonComponents.CustomResourceSingleton container, int value) { container.value = value; }
        }
    }
}
