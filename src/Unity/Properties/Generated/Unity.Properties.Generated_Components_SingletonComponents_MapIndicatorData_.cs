/*
 * Makes MapIndicatorData visitable by Unity.Properties with two read-write properties, Sprite and
 * Color, added in that order. Each nested class reads and writes the field of the same name
 * through a by-ref container.
 */
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_MapIndicatorData_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.MapIndicatorData>
    {
        public Components_SingletonComponents_MapIndicatorData_PropertyBag()
        {
            AddProperty(new Sprite_Property());
            AddProperty(new Color_Property());
        }

        /// <summary>
        /// Sprite is a UnityEngine object reference, so GetValue returns the same sprite the
        /// container points at, and SetValue only swaps the reference.
        /// </summary>
        class Sprite_Property : Property<global::Components.SingletonComponents.MapIndicatorData, global::UnityEngine.Sprite>
        {
            public override string Name => "Sprite";
            public override bool IsReadOnly => false;


            public override global::UnityEngine.Sprite GetValue(ref global::Components.SingletonComponents.MapIndicatorData container) => container.Sprite;
            public override void SetValue(ref global::Components.SingletonComponents.MapIndicatorData container, global::UnityEngine.Sprite value) => container.Sprite = value;
        }

        /// <summary>
        /// Color is a value type, so GetValue returns a copy; changing the copy has no effect until
        /// it is written back through SetValue.
        /// </summary>
        class Color_Property : Property<global::Components.SingletonComponents.MapIndicatorData, global::UnityEngine.Color>
        {
            public override string Name => "Color";
            public override bool IsReadOnly => false;


            public override global::UnityEngine.Color GetValue(ref global::Components.SingletonComponents.MapIndicatorData container) => container.Color;
            public override void SetValue(ref global::Components.SingletonComponents.MapIndicatorData container, global::UnityEngine.Color value) => container.Color = value;
        }
    }
}
