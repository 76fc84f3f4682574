/*
 * Makes CurrentResources visible to Unity.Properties as three int fields: value, dailyIncrease and
 * dailyDecrease. Each is registered as a writable property that reads and writes the field
 * directly on the container passed by ref. The bags for food, iron, money, souls, stone and wood
 * each hold a CurrentResources under the name valueContainer. Visitors therefore reach these three
 * properties through those bags as well as directly.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_RawComponents_CurrentResources_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.CurrentResources>
    {
        /// <summary>
        /// Visitors walk value, dailyIncrease and dailyDecrease in this order. A field missing from
        /// this list is skipped by every visitor that uses this bag.
        /// </summary>
        public Components_RawComponents_CurrentResources_PropertyBag()
        {
            AddProperty(new value_Property());
            AddProperty(new dailyIncrease_Property());
            AddProperty(new dailyDecrease_Property());
        }

        class value_Property : Property<global::Components.RawComponents.CurrentResources, int>
        {
            public override string Name { get { return "value"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentResources container) => container.value;

            public override void SetValue(ref global::Components.RawComponents.CurrentResources container, int value) => container.value = value;
        }

        /// <summary>
        /// SetValue performs no range check, so each int is stored as given. A negative
        /// dailyIncrease or dailyDecrease is accepted unchanged.
        /// </summary>
        class dailyIncrease_Property : Property<global::Components.RawComponents.CurrentResources, int>
        {
            public override string Name { get { return "dailyIncrease"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentResources container) => container.dailyIncrease;

            public override void SetValue(ref global::Components.RawComponents.CurrentResources container, int value) => container.dailyIncrease = value;
        }

        class dailyDecrease_Property : Property<global::Components.RawComponents.CurrentResources, int>
        {
            public override string Name { get { return "dailyDecrease"; } }
            public override bool IsReadOnly { get { return false; } }

            public override int GetValue(ref global::Components.RawComponents.CurrentResources container) => container.dailyDecrease;

            public override void SetValue(ref global::Components.RawComponents.CurrentResources container, int value) => container.dailyDecrease = value;
        }
    }
}
