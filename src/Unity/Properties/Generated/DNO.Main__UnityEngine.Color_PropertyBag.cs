/*
 * Describes UnityEngine.Color to Unity.Properties as four float members, r, g, b and a, each
 * readable and writable by name. A visitor walking a Color receives them in that order. A path
 * lookup such as "a" resolves to the matching nested property class.
 */
namespace Unity.Properties.Generated
{
    using System;
    using Unity.Properties;

    class UnityEngine_Color_PropertyBag : ContainerPropertyBag<UnityEngine.Color>
    {
        public UnityEngine_Color_PropertyBag()
        {
            // The add order, r, g, b then a, is the order in which visitors receive the channels.
            AddProperty(new r_Property());
            AddProperty(new g_Property());
            AddProperty(new b_Property());
            AddProperty(new a_Property());
        }

        /// <summary>
        /// Each channel has its own nested class with a fixed Name. That string must match the
        /// field the class reads, because visitors find the property by the string, not by the
        /// field.
        /// </summary>
        class r_Property : Property<UnityEngine.Color, System.Single>
        {
            public override string Name { get { return "r"; } }
            public override bool IsReadOnly { get { return false; } }
            public override System.Single GetValue(ref UnityEngine.Color container) { return container.r; }
            /// <summary>
            /// Color is a struct, so the ref parameter makes this write land in the caller's Color.
            /// For example, SetValue with 0.5 on a Color(1,0,0,1) leaves that same Color as
            /// (0.5,0,0,1).
            /// </summary>
            public override void SetValue(ref UnityEngine.Color container, System.Single value) { container.r = value; }
        }
        class g_Property : Property<UnityEngine.Color, System.Single>
        {
            public override string Name { get { return "g"; } }
            public override bool IsReadOnly { get { return false; } }
            public override System.Single GetValue(ref UnityEngine.Color container) { return container.g; }
            public override void SetValue(ref UnityEngine.Color container, System.Single value) { container.g = value; }
        }
        class b_Property : Property<UnityEngine.Color, System.Single>
        {
            public override string Name { get { return "b"; } }
            public override bool IsReadOnly { get { return false; } }
            public override System.Single GetValue(ref UnityEngine.Color container) { return container.b; }
            public override void SetValue(ref UnityEngine.Color container, System.Single value) { container.b = value; }
        }
        class a_Property : Property<UnityEngine.Color, System.Single>
        {
            public override string Name { get { return "a"; } }
            public override bool IsReadOnly { get { return false; } }
            public override System.Single GetValue(ref UnityEngine.Color container) { return container.a; }
            public override void SetValue(ref UnityEngine.Color container, System.Single value) { container.a = value; }
        }
    }
}
