/*
 * Exposes the five fields of FarmSaveData to Unity.Properties visitors: three int ids, a float2
 * position and a float4 rotation. The constructor registers one writable Property per field. Each
 * reads or writes its field directly on the container passed by ref, and visitors walking the bag
 * meet them in registration order.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Utility_FarmSaveData_PropertyBag : ContainerPropertyBag<global::Utility.FarmSaveData>
    {
        public Utility_FarmSaveData_PropertyBag()
        {
            AddProperty(new objectId_Property());
            AddProperty(new referenceId_Property());
            AddProperty(new position_Property());
            AddProperty(new rotation_Property());
            AddProperty(new parentReferenceId_Property());
        }

        /// <summary>
        /// objectId, referenceId and parentReferenceId are three separate ints. The bag checks them
        /// neither against each other nor against any other record, so a parentReferenceId that
        /// matches no referenceId is stored as given.
        /// </summary>
        class objectId_Property : Property<global::Utility.FarmSaveData, int>
        {
            public override string Name { get { return "objectId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.FarmSaveData container) => container.objectId;

            public override void SetValue(ref global::Utility.FarmSaveData container, int value) => container.objectId = value;
        }

        class referenceId_Property : Property<global::Utility.FarmSaveData, int>
        {
            public override string Name { get { return "referenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.FarmSaveData container) => container.referenceId;

            public override void SetValue(ref global::Utility.FarmSaveData container, int value) => container.referenceId = value;
        }

        /// <summary>
        /// position is a float2 with only two components. Code that needs a third coordinate has to
        /// take it from somewhere other than this value.
        /// </summary>
        class position_Property : Property<global::Utility.FarmSaveData, Unity.Mathematics.float2>
        {
            public override string Name { get { return "position"; } }
            public override bool IsReadOnly { get { return false; } }

            public override Unity.Mathematics.float2 GetValue(ref global::Utility.FarmSaveData container) => container.position;

            public override void SetValue(ref global::Utility.FarmSaveData container, Unity.Mathematics.float2 value) => container.position = value;
        }

        /// <summary>
        /// rotation is a float4 moved as one value. The bag does not normalize it or treat it as
        /// anything but four floats.
        /// </summary>
        class rotation_Property : Property<global::Utility.FarmSaveData, Unity.Mathematics.float4>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }

            public override Unity.Mathematics.float4 GetValue(ref global::Utility.FarmSaveData container) => container.rotation;

            public override void SetValue(ref global::Utility.FarmSaveData container, Unity.Mathematics.float4 value) => container.rotation = value;
        }

        class parentReferenceId_Property : Property<global::Utility.FarmSaveData, int>
        {
            public override string Name { get { return "parentReferenceId"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Utility.FarmSaveData container) => container.parentReferenceId;

            public override void SetValue(ref global::Utility.FarmSaveData container, int value) => container.parentReferenceId = value;
        }
    }
}
