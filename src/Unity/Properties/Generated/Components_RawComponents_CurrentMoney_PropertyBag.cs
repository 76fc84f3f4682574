/*
 * Registers the int field value and the CurrentResources field valueContainer of CurrentMoney with
 * Unity.Properties, in that order, so visitors can find, read and write them by name. Each
 * Property object gets or sets its field directly on the container passed by ref.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentMoney_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentMoney>
    {
        public Components_RawComponents_CurrentMoney_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        class value_Property : Property<global::Components.RawComponents.CurrentMoney, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentMoney container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentMoney container, int value) => container.value = value;
        }

        /// <summary>
        /// Get and set move the whole CurrentResources. If it is a value type, changing one of its
        /// ints takes a read, an edit and a write back through SetValue; otherwise the change stays
        /// on a copy.
        /// </summary>
        class valueContainer_Property : Property<global::Components.RawComponents.CurrentMoney, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentMoney container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentMoney container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
