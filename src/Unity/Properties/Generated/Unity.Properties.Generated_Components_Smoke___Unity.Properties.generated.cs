/*
 * Exposes Smoke to Unity.Properties through two read-write properties, the float initialMultiplier
 * and the AnimationCurve initialCurve. It also declares an empty bag for AnimationCurve itself.
 */
using System;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    class Components_Smoke_PropertyBag : ContainerPropertyBag<global::Components.Smoke>
    {
        public Components_Smoke_PropertyBag()
        {
            AddProperty(new initialMultiplier_Property());
            AddProperty(new initialCurve_Property());
        }

        class initialMultiplier_Property : Property<global::Components.Smoke, global::System.Single>
        {
            public override string Name => "initialMultiplier";
            public override bool IsReadOnly => false;


            public override global::System.Single GetValue(ref global::Components.Smoke container) => container.initialMultiplier;
            public override void SetValue(ref global::Components.Smoke container, global::System.Single value) => container.initialMultiplier = value;
        }

        class initialCurve_Property : Property<global::Components.Smoke, global::UnityEngine.AnimationCurve>
        {
            public override string Name => "initialCurve";
            public override bool IsReadOnly => false;


            /// <summary>
            /// AnimationCurve is a class, so GetValue shares the container's curve object; edits to
            /// its keys made through the result show up in the Smoke container.
            /// </summary>
            public override global::UnityEngine.AnimationCurve GetValue(ref global::Components.Smoke container) => container.initialCurve;
            public override void SetValue(ref global::Components.Smoke container, global::UnityEngine.AnimationCurve value) => container.initialCurve = value;
        }
    }

    /// <summary>
    /// This bag adds no properties, so a visitor that reaches initialCurve treats the curve as a
    /// container with nothing inside and does not walk its keys.
    /// </summary>
    class UnityEngine_AnimationCurve_PropertyBag : ContainerPropertyBag<global::UnityEngine.AnimationCurve>
    {
    }
}
