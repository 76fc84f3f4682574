// Stand-in for Unity.Properties: the property and property-bag types the generated bags derive from, and their registration.
using System;
using System.Collections.Generic;

namespace Unity.Properties
{
    /// <summary>One named value of a container, read and written through the container.</summary>
    public abstract class Property<TContainer, TValue>
    {
        private List<Attribute> _attributes;

        public abstract string Name { get; }

        public abstract bool IsReadOnly { get; }

        public abstract TValue GetValue(ref TContainer container);

        public abstract void SetValue(ref TContainer container, TValue value);

        protected void AddAttributes(IEnumerable<Attribute> attributes)
        {
            _attributes ??= new List<Attribute>();
            _attributes.AddRange(attributes);
        }
    }

    /// <summary>The properties of one container type, in the order they were added.</summary>
    public abstract class ContainerPropertyBag<TContainer>
    {
        private readonly List<object> _properties = new List<object>();

        protected void AddProperty<TValue>(Property<TContainer, TValue> property)
        {
            _properties.Add(property);
        }
    }

    /// <summary>The registry of property bags by container type; list and dictionary registrations are recorded by type.</summary>
    public static class PropertyBag
    {
        private static readonly Dictionary<Type, object> s_Bags = new Dictionary<Type, object>();
        private static readonly HashSet<Type> s_Collections = new HashSet<Type>();

        public static void Register<TContainer>(ContainerPropertyBag<TContainer> propertyBag)
        {
            lock (s_Bags)
                s_Bags[typeof(TContainer)] = propertyBag;
        }

        public static void RegisterList<TContainer, TList, TElement>() where TList : IList<TElement>
        {
            lock (s_Bags)
                s_Collections.Add(typeof(TList));
        }

        public static void RegisterDictionary<TContainer, TDictionary, TKey, TValue>() where TDictionary : IDictionary<TKey, TValue>
        {
            lock (s_Bags)
                s_Collections.Add(typeof(TDictionary));
        }
    }
}
