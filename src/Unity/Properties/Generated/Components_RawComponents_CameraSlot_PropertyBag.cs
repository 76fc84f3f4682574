/*
 * Registers five fields of CameraSlot with Unity.Properties so that property visitors can list
 * them by name and read or write them. The constructor adds one nested Property object per field.
 * Each object maps a fixed name string to a direct getter and setter on the container. The
 * container is passed by ref, so a write reaches the caller's instance even when it is a value
 * type.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CameraSlot_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CameraSlot>
    {
        /// <summary>
        /// Registration order sets the order in which visitors walk these properties. A field left
        /// out here cannot be seen by anything that goes through this bag.
        /// </summary>
        public Components_RawComponents_CameraSlot_PropertyBag()
        {
            AddProperty(new isInitialized_Property());
            AddProperty(new zoom_Property());
            AddProperty(new slope_Property());
            AddProperty(new rotation_Property());
            AddProperty(new targetCameraPosition_Property());
        }

        /// <summary>
        /// Every property here reports IsReadOnly as false, so visitors are free to call SetValue.
        /// Lookups by name match the Name string, not the C# field name, so changing that string
        /// changes how the value is found.
        /// </summary>
        class isInitialized_Property : Property<global::Components.RawComponents.CameraSlot, bool>
        {
            public override string Name { get { return "isInitialized"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Components.RawComponents.CameraSlot container) => container.isInitialized;

            public override void SetValue(ref global::Components.RawComponents.CameraSlot container, bool value) => container.isInitialized = value;
        }

        class zoom_Property : Property<global::Components.RawComponents.CameraSlot, float>
        {
            public override string Name { get { return "zoom"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.RawComponents.CameraSlot container) => container.zoom;

            public override void SetValue(ref global::Components.RawComponents.CameraSlot container, float value) => container.zoom = value;
        }

        class slope_Property : Property<global::Components.RawComponents.CameraSlot, float>
        {
            public override string Name { get { return "slope"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.RawComponents.CameraSlot container) => container.slope;

            public override void SetValue(ref global::Components.RawComponents.CameraSlot container, float value) => container.slope = value;
        }

        class rotation_Property : Property<global::Components.RawComponents.CameraSlot, float>
        {
            public override string Name { get { return "rotation"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.RawComponents.CameraSlot container) => container.rotation;

            public override void SetValue(ref global::Components.RawComponents.CameraSlot container, float value) => container.rotation = value;
        }

        /// <summary>
        /// Get and set move the whole float3 at once. To change one component, read the value,
        /// alter it, and write it back through SetValue, because float3 is a struct.
        /// </summary>
        class targetCameraPosition_Property : Property<global::Components.RawComponents.CameraSlot, Unity.Mathematics.float3>
        {
            public override string Name { get { return "targetCameraPosition"; } }
            public override bool IsReadOnly { get { return false; } }

            public override Unity.Mathematics.float3 GetValue(ref global::Components.RawComponents.CameraSlot container) => container.targetCameraPosition;

            public override void SetValue(ref global::Components.RawComponents.CameraSlot container, Unity.Mathematics.float3 value) => container.targetCameraPosition = value;
        }
    }
}
