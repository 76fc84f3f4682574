/*
 * Exposes the two fields of CurrentWood to Unity.Properties visitors, in registration order: the
 * int value, then the nested CurrentResources valueContainer. Each Property reads or writes its
 * field straight on the container passed by ref, and both allow writes.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentWood_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentWood>
    {
        public Components_RawComponents_CurrentWood_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        /// <summary>
        /// This int belongs to CurrentWood itself. The bag keeps it separate from the value inside
        /// valueContainer, so a visitor that updates one does not update the other.
        /// </summary>
        class value_Property : Property<global::Components.RawComponents.CurrentWood, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentWood container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentWood container, int value) => container.value = value;
        }

        class valueContainer_Property : Property<global::Components.RawComponents.CurrentWood, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentWood container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentWood container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
