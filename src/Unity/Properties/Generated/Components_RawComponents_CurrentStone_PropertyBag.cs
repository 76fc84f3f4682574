/*
 * Registers the int field value and the CurrentResources field valueContainer of CurrentStone with
 * Unity.Properties, so visitors can look them up by name, read them and write them. Each nested
 * Property works directly on the container passed by ref, and neither is read-only.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentStone_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentStone>
    {
        public Components_RawComponents_CurrentStone_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        class value_Property : Property<global::Components.RawComponents.CurrentStone, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentStone container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentStone container, int value) => container.value = value;
        }

        /// <summary>
        /// A visitor that descends into valueContainer uses the CurrentResources bag to reach its
        /// three ints. Replacing the whole valueContainer through SetValue overwrites all three at
        /// once.
        /// </summary>
        class valueContainer_Property : Property<global::Components.RawComponents.CurrentStone, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentStone container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentStone container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
