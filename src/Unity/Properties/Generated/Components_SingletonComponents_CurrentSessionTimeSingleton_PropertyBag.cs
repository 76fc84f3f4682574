/*
 * Exposes seven fields of CurrentSessionTimeSingleton to Unity.Properties visitors: four floats
 * for night intensity and elapsed times, two values of the TimeSpeed enum, and a bool named dirty.
 * The constructor registers one nested Property per field in a fixed order. Each property maps its
 * name string to a direct read or write on the container, which is passed by ref so the caller's
 * instance is the one changed. No property is coupled to another, so writing elapsedTime through
 * the bag leaves previousFrameElapsedTime and elapsedTimeUnscaled untouched.
 */
namespace Unity.Properties.Generated
{
    using Unity.Properties;
    internal class Components_SingletonComponents_CurrentSessionTimeSingleton_PropertyBag : ContainerPropertyBag<global::Components.SingletonComponents.CurrentSessionTimeSingleton>
    {
        /// <summary>
        /// Visitors meet the properties in this order. A field added to the struct without a
        /// matching AddProperty here stays hidden from any code that works through this bag.
        /// </summary>
        public Components_SingletonComponents_CurrentSessionTimeSingleton_PropertyBag()
        {
            AddProperty(new nightIntensity_Property());
            AddProperty(new elapsedTime_Property());
            AddProperty(new elapsedTimeUnscaled_Property());
            AddProperty(new previousFrameElapsedTime_Property());
            AddProperty(new timeSpeed_Property());
            AddProperty(new lastTimeSpeed_Property());
            AddProperty(new dirty_Property());
        }

        /// <summary>
        /// nightIntensity is stored exactly as set because the setter applies no clamp, so any
        /// float, including negatives or NaN, passes through.
        /// </summary>
        class nightIntensity_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, float>
        {
            public override string Name { get { return "nightIntensity"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.nightIntensity;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, float value) => container.nightIntensity = value;
        }

        class elapsedTime_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, float>
        {
            public override string Name { get { return "elapsedTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.elapsedTime;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, float value) => container.elapsedTime = value;
        }

        /// <summary>
        /// elapsedTimeUnscaled is its own field next to elapsedTime, and the bag keeps the two
        /// independent. A visitor that writes one and wants them to agree must write the other
        /// itself.
        /// </summary>
        class elapsedTimeUnscaled_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, float>
        {
            public override string Name { get { return "elapsedTimeUnscaled"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.elapsedTimeUnscaled;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, float value) => container.elapsedTimeUnscaled = value;
        }

        /// <summary>
        /// previousFrameElapsedTime is just another writable float here. Nothing in this bag copies
        /// elapsedTime into it.
        /// </summary>
        class previousFrameElapsedTime_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, float>
        {
            public override string Name { get { return "previousFrameElapsedTime"; } }
            public override bool IsReadOnly { get { return false; } }

            public override float GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.previousFrameElapsedTime;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, float value) => container.previousFrameElapsedTime = value;
        }

        /// <summary>
        /// timeSpeed and lastTimeSpeed both use the TimeSpeed enum type. SetValue accepts any value
        /// of that type, including integers cast to it that match no named member, because a C#
        /// enum field does not check them.
        /// </summary>
        class timeSpeed_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, global::Utility.EnumsStorage.TimeSpeed>
        {
            public override string Name { get { return "timeSpeed"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.TimeSpeed GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.timeSpeed;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, global::Utility.EnumsStorage.TimeSpeed value) => container.timeSpeed = value;
        }

        class lastTimeSpeed_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, global::Utility.EnumsStorage.TimeSpeed>
        {
            public override string Name { get { return "lastTimeSpeed"; } }
            public override bool IsReadOnly { get { return false; } }

            public override global::Utility.EnumsStorage.TimeSpeed GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.lastTimeSpeed;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, global::Utility.EnumsStorage.TimeSpeed value) => container.lastTimeSpeed = value;
        }

        /// <summary>
        /// dirty is a plain bool flag. Setting it through the bag only changes the field and
        /// triggers nothing else.
        /// </summary>
        class dirty_Property : Property<global::Components.SingletonComponents.CurrentSessionTimeSingleton, bool>
        {
            public override string Name { get { return "dirty"; } }
            public override bool IsReadOnly { get { return false; } }

            public override bool GetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container) => container.dirty;

            public override void SetValue(ref global::Components.SingletonComponents.CurrentSessionTimeSingleton container, bool value) => container.dirty = value;
        }
    }
}
