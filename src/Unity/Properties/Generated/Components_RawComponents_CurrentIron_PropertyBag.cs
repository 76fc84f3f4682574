/*
 * Makes the two fields of CurrentIron reachable by Unity.Properties visitors: an int under the
 * name value and a CurrentResources under valueContainer. Each nested Property reads or writes its
 * field straight on the container passed by ref. Both report IsReadOnly as false, so visitors may
 * set them.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentIron_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentIron>
    {
        public Components_RawComponents_CurrentIron_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        /// <summary>
        /// This value is the own int of CurrentIron. The bag does not tie it to
        /// valueContainer.value, so writing one through here leaves the other as it was.
        /// </summary>
        class value_Property : Property<global::Components.RawComponents.CurrentIron, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentIron container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentIron container, int value) => container.value = value;
        }

        class valueContainer_Property : Property<global::Components.RawComponents.CurrentIron, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentIron container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentIron container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
