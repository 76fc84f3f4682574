/*
 * Exposes BoidGroup to Unity.Properties as a container with one read-write int property, groupId,
 * which visitors and property paths can reach.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_BoidGroup_PropertyBag : ContainerPropertyBag<global::Components.BoidGroup>
    {
        public Components_BoidGroup_PropertyBag()
        {
            AddProperty(new groupId_Property());
        }

        class groupId_Property : Property<global::Components.BoidGroup, System.Int32>
        {
            public override string Name => "groupId";
            public override bool IsReadOnly => false;


            public override System.Int32 GetValue(ref global::Components.BoidGroup container) => container.groupId;
            /// <summary>
            /// The ref parameter lets a value-type container be changed in place instead of through
            /// a copy.
            /// </summary>
            public override void SetValue(ref global::Components.BoidGroup container, System.Int32 value) => container.groupId = value;
        }
    }
}
