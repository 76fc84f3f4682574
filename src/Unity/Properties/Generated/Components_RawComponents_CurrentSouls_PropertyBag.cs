/*
 * Gives Unity.Properties visitors named, writable access to the two fields of CurrentSouls: the
 * int value and the nested CurrentResources valueContainer, whose own fields come from the
 * CurrentResources bag. The constructor adds one Property per field. Each Property is bound to a
 * direct field read or write on the container passed by ref.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentSouls_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentSouls>
    {
        public Components_RawComponents_CurrentSouls_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        class value_Property : Property<global::Components.RawComponents.CurrentSouls, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentSouls container) => container.value;

            /// <summary>
            /// The setter stores any int without a check, so zero and negative values are kept as
            /// given. Writing this field does not touch valueContainer.value.
            /// </summary>
            public override void SetValue(ref global::Components.RawComponents.CurrentSouls container, int value) => container.value = value;
        }

        class valueContainer_Property : Property<global::Components.RawComponents.CurrentSouls, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentSouls container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentSouls container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
