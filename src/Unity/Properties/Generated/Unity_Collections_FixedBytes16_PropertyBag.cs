/*
 * Exposes each of the sixteen bytes of a FixedBytes16 as a separately named, writable property so
 * that Unity.Properties visitors can read and write the struct one byte at a time. The constructor
 * registers one nested Property class per byte, in ascending order from byte0000 to byte0015. Each
 * nested class holds no state. It only names its field and forwards GetValue and SetValue to that
 * field on a container passed by reference. As a result, a SetValue changes exactly the struct
 * variable the caller passed in.
 */
using Unity.Collections;
using Unity.Properties;

namespace Unity.Properties.Generated
{
    /// <summary>
    /// Preserve keeps Unity's managed code stripping from removing this class, since nothing in
    /// this file constructs it.
    /// </summary>
    [global::UnityEngine.Scripting.Preserve]
    class Unity_Collections_FixedBytes16_PropertyBag : ContainerPropertyBag<FixedBytes16>
    {
        /// <summary>
        /// The constructor fixes both which properties exist and their order. A visit reaches
        /// byte0000 first and byte0015 sixteenth, so reordering these calls reorders anything built
        /// by walking the bag.
        /// </summary>
        public Unity_Collections_FixedBytes16_PropertyBag()
        {
            // Each AddProperty call creates a fresh instance that carries no fields of its own, so
            // one bag can serve every FixedBytes16 value without per-value state.
            AddProperty(new byte0000_Property());
            AddProperty(new byte0001_Property());
            AddProperty(new byte0002_Property());
            AddProperty(new byte0003_Property());
            AddProperty(new byte0004_Property());
            AddProperty(new byte0005_Property());
            AddProperty(new byte0006_Property());
            AddProperty(new byte0007_Property());
            AddProperty(new byte0008_Property());
            AddProperty(new byte0009_Property());
            AddProperty(new byte0010_Property());
            AddProperty(new byte0011_Property());
            AddProperty(new byte0012_Property());
            AddProperty(new byte0013_Property());
            AddProperty(new byte0014_Property());
            AddProperty(new byte0015_Property());
        }

        /// <summary>
        /// Maps the name "byte0000" to the struct's first byte field. The value type is byte, so
        /// any value that reaches SetValue is already within 0 to 255, and callers holding wider
        /// numbers must narrow them first.
        /// </summary>
        class byte0000_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0000";
            public override bool IsReadOnly => false;
            /// <summary>
            /// The container comes in by ref, so fetching one byte does not copy the whole
            /// sixteen-byte struct.
            /// </summary>
            public override byte GetValue(ref FixedBytes16 container) => container.byte0000;
            /// <summary>
            /// The write goes through the ref and lands in the caller's variable. Any other copy of
            /// the struct the caller holds keeps its old byte.
            /// </summary>
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0000 = value;
        }
            
        /// <summary>
        /// Same shape as byte0000 with the index advanced by one. The Name string and the field
        /// accessed must stay in step, or the property would report one name while reading a
        /// different byte.
        /// </summary>
        class byte0001_Property : Property<FixedBytes16, byte>
        {
            /// <summary>
            /// With four-digit zero padding, plain string order matches index order: "byte0009"
            /// sorts before "byte0010".
            /// </summary>
            public override string Name => "byte0001";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0001;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0001 = value;
        }
            
        class byte0002_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0002";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0002;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0002 = value;
        }
            
        class byte0003_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0003";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0003;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0003 = value;
        }
            
        /// <summary>
        /// The fifth registered property. Like the others, it overrides only Name, IsReadOnly,
        /// GetValue and SetValue, and leaves everything else to the Property base class.
        /// </summary>
        class byte0004_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0004";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0004;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0004 = value;
        }
            
        class byte0005_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0005";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0005;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0005 = value;
        }
            
        class byte0006_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0006";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0006;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0006 = value;
        }
            
        class byte0007_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0007";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0007;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0007 = value;
        }
            
        class byte0008_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0008";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0008;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0008 = value;
        }
            
        class byte0009_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0009";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0009;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0009 = value;
        }
            
        /// <summary>
        /// Index ten. Its name still has the same eight characters as every other name here,
        /// because the padding absorbs the extra digit.
        /// </summary>
        class byte0010_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0010";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0010;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0010 = value;
        }
            
        class byte0011_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0011";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0011;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0011 = value;
        }
            
        class byte0012_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0012";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0012;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0012 = value;
        }
            
        class byte0013_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0013";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0013;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0013 = value;
        }
            
        class byte0014_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0014";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0014;
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0014 = value;
        }
            
        /// <summary>
        /// The last of the sixteen. Its index, 15, is the highest, and no property past byte0015 is
        /// registered.
        /// </summary>
        class byte0015_Property : Property<FixedBytes16, byte>
        {
            public override string Name => "byte0015";
            public override bool IsReadOnly => false;
            public override byte GetValue(ref FixedBytes16 container) => container.byte0015;
            /// <summary>
            /// As with every setter in this bag, there is no check or conversion, and the byte is
            /// stored exactly as given.
            /// </summary>
            public override void SetValue(ref FixedBytes16 container, byte value) => container.byte0015 = value;
        }
    }
}
