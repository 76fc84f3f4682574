/*
 * Exposes ObjectUiData to Unity.Properties as three read-write properties, Icon, Description and
 * Name, visited in that order. Each nested class binds its Name string to the matching field
 * through by-ref getters and setters. The map singleton's dictionary of ObjectUiData values relies
 * on this bag when visitors reach its values.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_SingletonComponents_ObjectUiData_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.ObjectUiData>
    {
        public Components_SingletonComponents_ObjectUiData_PropertyBag()
        {
            AddProperty(new Icon_Property());
            AddProperty(new Description_Property());
            AddProperty(new Name_Property());
        }

        class Icon_Property : Property<global::Components.SingletonComponents.ObjectUiData, global::UnityEngine.Sprite>
        {
            public override string Name => "Icon";
            public override bool IsReadOnly => false;


            public override global::UnityEngine.Sprite GetValue(ref global::Components.SingletonComponents.ObjectUiData container) => container.Icon;
            public override void SetValue(ref global::Components.SingletonComponents.ObjectUiData container, global::UnityEngine.Sprite value) => container.Icon = value;
        }

        /// <summary>
        /// Strings are immutable reference types, so GetValue can hand out the stored string
        /// directly, and SetValue accepts null as well as any text.
        /// </summary>
        class Description_Property : Property<global::Components.SingletonComponents.ObjectUiData, System.String>
        {
            public override string Name => "Description";
            public override bool IsReadOnly => false;


            public override System.String GetValue(ref global::Components.SingletonComponents.ObjectUiData container) => container.Description;
            public override void SetValue(ref global::Components.SingletonComponents.ObjectUiData container, System.String value) => container.Description = value;
        }

        /// <summary>
        /// Here the overridden Name getter and the container field it reads share the word Name:
        /// the first identifies the property in paths, and the second is the data.
        /// </summary>
        class Name_Property : Property<global::Components.SingletonComponents.ObjectUiData, System.String>
        {
            public override string Name => "Name";
            public override bool IsReadOnly => false;


            public override System.String GetValue(ref global::Components.SingletonComponents.ObjectUiData container) => container.Name;
            public override void SetValue(ref global::Components.SingletonComponents.ObjectUiData container, System.String value) => container.Name = value;
        }
    }
}
