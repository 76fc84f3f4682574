/*
 * Exposes the single float field tickTime of FoodConsumingTickSingleton to Unity.Properties
 * visitors under the name tickTime. It is a writable property that reads and writes the field
 * directly on the container passed by ref.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_SingletonComponents_FoodConsumingTickSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.FoodConsumingTickSingleton>
    {
        public Components_SingletonComponents_FoodConsumingTickSingleton_PropertyBag()
        {
            AddProperty(new tickTime_Property());
        }

        /// <summary>
        /// The setter stores any float without a check, so zero or negative tick times pass through
        /// as given.
        /// </summary>
        class tickTime_Property : Property<global::Components.SingletonComponents.FoodConsumingTickSingleton, float>
        {
            public override string Name { get { return "tickTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.FoodConsumingTickSingleton container) => container.tickTime;

            public override void SetValue(ref global::Components.SingletonComponents.FoodConsumingTickSingleton container, float value) => container.tickTime = value;
        }
    }
}
