/*
 * Exposes the LoadedData member of LoadData to Unity.Properties visitors under the name
 * "LoadedData", so code that walks a LoadData by property can read its SaveContainer or replace
 * it.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;

    class Components_RawComponents_LoadData_PropertyBag : ContainerPropertyBag<global::Components.RawComponents.LoadData>
    {
        public Components_RawComponents_LoadData_PropertyBag()
        {
            // Without this registration a visitor walking LoadData would find no members, because
            // this bag lists nothing else.
            AddProperty(new LoadedData_Property());
        }

        class LoadedData_Property : Property<global::Components.RawComponents.LoadData, global::Utility.SaveContainer>
        {
            public override string Name { get { return "LoadedData"; } }
            public override bool IsReadOnly { get { return false; } }
            public override global::Utility.SaveContainer GetValue(ref global::Components.RawComponents.LoadData container) { return container.LoadedData; }
            public override void SetValue(ref global::Components.RawComponents.LoadData container, global::Utility.SaveContainer value) { container.LoadedData = value; }
        }
    }
}
