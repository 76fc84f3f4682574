/*
 * Registers the one float field tickTime of PopulationTickSingleton with Unity.Properties as a
 * writable property. Visitors can read or set it by name directly on the container passed by ref.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_SingletonComponents_PopulationTickSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.PopulationTickSingleton>
    {
        public Components_SingletonComponents_PopulationTickSingleton_PropertyBag()
        {
            AddProperty(new tickTime_Property());
        }

        /// <summary>
        /// No validation happens on write, so a tickTime of zero, a negative value or NaN is kept
        /// exactly as supplied.
        /// </summary>
        class tickTime_Property : Property<global::Components.SingletonComponents.PopulationTickSingleton, float>
        {
            public override string Name { get { return "tickTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.PopulationTickSingleton container) => container.tickTime;

            public override void SetValue(ref global::Components.SingletonComponents.PopulationTickSingleton container, float value) => container.tickTime = value;
        }
    }
}
