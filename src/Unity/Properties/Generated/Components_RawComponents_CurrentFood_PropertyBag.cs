/*
 * Exposes the two fields of CurrentFood to Unity.Properties visitors: an int named value and a
 * nested CurrentResources named valueContainer. The constructor registers one Property object per
 * field. Each one reads or writes its field directly on the container, which is passed by ref.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentFood_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentFood>
    {
        public Components_RawComponents_CurrentFood_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new valueContainer_Property());
        }

        class value_Property : Property<global::Components.RawComponents.CurrentFood, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentFood container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentFood container, int value) => container.value = value;
        }

        /// <summary>
        /// valueContainer has its own bag in the CurrentResources file, so a visitor that descends
        /// into it finds value, dailyIncrease and dailyDecrease. This outer int value is a separate
        /// field from the one inside.
        /// </summary>
        class valueContainer_Property : Property<global::Components.RawComponents.CurrentFood, global::Components.RawComponents.CurrentResources>
        {
            public override string Name { get { return "valueContainer"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Components.RawComponents.CurrentResources GetValue(ref global::Components.RawComponents.CurrentFood container) => container.valueContainer;

            public override void SetValue(ref global::Components.RawComponents.CurrentFood container, global::Components.RawComponents.CurrentResources value) => container.valueContainer = value;
        }
    }
}
