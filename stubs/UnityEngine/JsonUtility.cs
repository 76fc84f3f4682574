// Stands in for UnityEngine.JsonUtility, on Newtonsoft.Json: Unity's field rules (public and [SerializeField] fields,
// no properties, no dictionaries), enums as numbers, object references as {"instanceID": n}; FromJsonOverwrite
// leaves the fields the text does not name as they were.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.Serialization;
using UnityStubs;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return "";
            // An array or list passed directly is written here as a JSON array, where Unity's
            // JsonUtility writes only "{}" for it.
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, UnityJson.Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            object target = type.IsValueType ? Activator.CreateInstance(type) : UnityJson.Create(type);
            UnityJson.Populate(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
                return;
            if (objectToOverwrite == null)
                throw new ArgumentNullException(nameof(objectToOverwrite));
            UnityJson.Populate(json, objectToOverwrite);
        }
    }
}

namespace UnityStubs
{
    internal static class UnityJson
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            // Engine objects are written as ids, so a reference back to the object being written is no loop;
            // Unity's serializer has no references between plain objects to loop through.
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Reuse,
            FloatParseHandling = FloatParseHandling.Double
        };

        private static readonly JsonSerializer s_serializer = JsonSerializer.Create(Settings);

        public static void Populate(string json, object target)
        {
            using (var reader = new JsonTextReader(new StringReader(json)))
                s_serializer.Populate(reader, target);
        }

        public static object Create(Type type)
        {
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
        }

        // Which members are written and read: Unity's serialized fields, by their names.
        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (!objectType.IsValueType && !objectType.IsAbstract && contract.DefaultCreator == null)
                    contract.DefaultCreator = () => Create(objectType);
                contract.CreatorParameters.Clear();
                contract.OverrideCreator = null;
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new List<JsonProperty>();
                foreach (FieldInfo field in SerializedFields.Of(type))
                {
                    properties.Add(MakeProperty(field, field.Name, true));
                    foreach (FormerlySerializedAsAttribute former in field.GetCustomAttributes<FormerlySerializedAsAttribute>())
                        if (former.oldName != field.Name)
                            properties.Add(MakeProperty(field, former.oldName, false));
                }
                return properties;
            }

            private JsonProperty MakeProperty(FieldInfo field, string name, bool readable)
            {
                Type fieldType = field.FieldType;
                var property = new JsonProperty
                {
                    PropertyName = name,
                    UnderlyingName = field.Name,
                    PropertyType = fieldType,
                    DeclaringType = field.DeclaringType,
                    ValueProvider = new ReflectionValueProvider(field),
                    Readable = readable,
                    Writable = true,
                    ObjectCreationHandling = IsCollection(fieldType) || fieldType.IsValueType
                        ? ObjectCreationHandling.Replace
                        : ObjectCreationHandling.Reuse
                };
                if (typeof(UnityEngine.Object).IsAssignableFrom(fieldType))
                    property.Converter = ObjectReferenceConverter.Instance;
                else if (IsCollection(fieldType) && typeof(UnityEngine.Object).IsAssignableFrom(ElementType(fieldType)))
                    property.ItemConverter = ObjectReferenceConverter.Instance;
                return property;
            }

            private static bool IsCollection(Type t) =>
                t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

            private static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        }
    }

    // A reference to an engine object: {"instanceID": n} for a live object; in the asset catalogue a string names
    // another asset.
    internal sealed class ObjectReferenceConverter : JsonConverter
    {
        public static readonly ObjectReferenceConverter Instance = new ObjectReferenceConverter();

        public override bool CanConvert(Type objectType) => typeof(UnityEngine.Object).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("instanceID");
            writer.WriteValue(value is UnityEngine.Object o && o ? o.GetInstanceID() : 0);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Null:
                    return null;
                case JsonToken.String:
                    return AssetCatalog.Load((string)reader.Value, objectType);
                case JsonToken.StartObject:
                {
                    int id = 0;
                    while (reader.Read() && reader.TokenType != JsonToken.EndObject)
                    {
                        if (reader.TokenType != JsonToken.PropertyName)
                            continue;
                        string name = (string)reader.Value;
                        reader.Read();
                        if (name == "instanceID" && reader.Value != null)
                            id = Convert.ToInt32(reader.Value);
                        else
                            reader.Skip();
                    }
                    UnityEngine.Object found = id == 0 ? null : ObjectRegistry.FindById(id);
                    return found != null && objectType.IsInstanceOfType(found) ? found : null;
                }
                default:
                    reader.Skip();
                    return null;
            }
        }
    }
}
