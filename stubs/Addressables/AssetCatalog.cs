// The asset catalogue behind the Addressables stand-in: a JSON file (its path set by UnityStubs.PlayerHost.SetAssetCatalog)
// that maps an address to an asset, made once and shared by every load of that address:
//
//   { "assets": {
//       "<address>": { "type": "Namespace.Class", "name": "...", "fields": { <serialized fields, as JsonUtility reads them> } },
//       "<prefab address>": { "type": "UnityEngine.GameObject", "name": "...", "active": true, "layer": 0, "tag": "Untagged",
//           "transform": { "localPosition": {"x":0,"y":0,"z":0}, ... },
//           "components": [ { "type": "Namespace.Class", "enabled": true, "fields": { ... } } ],
//           "children": [ { <a GameObject as above, without "type"> } ] } } }
//
// In "fields", a field holding an engine object takes a string: the address of another asset of the catalogue (a
// component type takes that component of a prefab), or "./" and a path of child names for an object inside the same
// prefab ("./" itself is its root).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace UnityStubs
{
    internal static class AssetCatalog
    {
        private static readonly object s_lock = new object();
        private static string s_path;
        private static JObject s_assets;
        private static readonly Dictionary<string, UnityEngine.Object> s_loaded = new Dictionary<string, UnityEngine.Object>();
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();

        // The prefab whose fields are being read, for "./" paths.
        [ThreadStatic] private static GameObject t_prefabRoot;

        public static void SetPath(string path)
        {
            lock (s_lock)
            {
                s_path = path;
                s_assets = null;
                s_loaded.Clear();
            }
        }

        private static JObject Assets
        {
            get
            {
                if (s_assets == null)
                {
                    s_assets = new JObject();
                    if (s_path != null && File.Exists(s_path))
                        s_assets = (JObject)JObject.Parse(File.ReadAllText(s_path))["assets"] ?? new JObject();
                    else if (s_path != null)
                        Debug.LogError($"Asset catalogue not found: {s_path}");
                }
                return s_assets;
            }
        }

        // The addresses whose asset is of the type (or derives from it).
        public static List<string> AddressesOfType(Type type)
        {
            lock (s_lock)
            {
                var addresses = new List<string>();
                foreach (var pair in Assets)
                    if (pair.Value is JObject entry && ResolveType((string)entry["type"]) is Type t && type.IsAssignableFrom(t))
                        addresses.Add(pair.Key);
                return addresses;
            }
        }

        // The asset at the address, as the requested type; null where there is none.
        public static object Load(string address, Type requested)
        {
            if (address == null)
                return null;
            if (address.StartsWith("./"))
                return FindInPrefab(address, requested);
            UnityEngine.Object asset;
            lock (s_lock)
            {
                if (!s_loaded.TryGetValue(address, out asset) || asset == null)
                {
                    if (!(Assets[address] is JObject entry))
                        return null;
                    asset = Create(address, entry);
                }
            }
            return AsRequested(asset, requested);
        }

        private static object AsRequested(UnityEngine.Object asset, Type requested)
        {
            if (asset == null || requested == null || requested.IsInstanceOfType(asset))
                return asset;
            if (asset is GameObject go && (typeof(Component).IsAssignableFrom(requested) || requested.IsInterface))
                return go.GetComponent(requested);
            return null;
        }

        public static Type ResolveType(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            lock (s_types)
            {
                if (s_types.TryGetValue(name, out Type found))
                    return found;
                found = Type.GetType(name);
                if (found == null)
                    foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                        if ((found = assembly.GetType(name)) != null)
                            break;
                if (found == null)
                    Debug.LogError($"Asset catalogue: no type {name}");
                s_types[name] = found;
                return found;
            }
        }

        private static UnityEngine.Object Create(string address, JObject entry)
        {
            Type type = ResolveType((string)entry["type"]);
            if (type == null)
                return null;
            string name = (string)entry["name"] ?? address;

            if (type == typeof(GameObject))
            {
                var fieldsToRead = new List<(object target, JToken fields)>();
                GameObject prefab = BuildGameObject(entry, name, fieldsToRead);
                s_loaded[address] = prefab;
                GameObject outer = t_prefabRoot;
                t_prefabRoot = prefab;
                try
                {
                    foreach (var (target, fields) in fieldsToRead)
                    {
                        UnityJson.Populate(fields.ToString(), target);
                        FillEmpty(target, 0);
                    }
                }
                finally
                {
                    t_prefabRoot = outer;
                }
                return prefab;
            }

            UnityEngine.Object asset = NewObject(type, entry["fields"] as JObject);
            asset.name = name;
            // Recorded before its fields are read, so that assets may refer to one another.
            s_loaded[address] = asset;
            if (entry["fields"] is JObject assetFields)
                UnityJson.Populate(assetFields.ToString(), asset);
            FillEmpty(asset, 0);
            if (asset is ScriptableObject so)
                Lifecycle.ScriptableObjectCreated(so);
            return asset;
        }

        // As in Unity's loaded data, a serialized field of a plain serializable class, an array, a list or a string
        // that the catalogue leaves out is empty, not null (to a depth, as Unity's serializer goes).
        private static object FillEmpty(object target, int depth)
        {
            // Stops filling at depth 8, where Unity's serializer goes down to a depth of ten, so
            // more deeply nested fields stay null in this stub.
            if (depth > 7 || SerializedFields.IsStubType(target.GetType()))
                return target;
            foreach (System.Reflection.FieldInfo field in SerializedFields.Of(target.GetType()))
            {
                Type type = field.FieldType;
                if (type.IsPrimitive || type.IsEnum || typeof(UnityEngine.Object).IsAssignableFrom(type))
                    continue;
                object value = field.GetValue(target);
                if (type == typeof(string))
                    value ??= "";
                else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    value ??= type.IsArray ? Array.CreateInstance(element, 0) : Activator.CreateInstance(type);
                    var items = (System.Collections.IList)value;
                    if (!element.IsPrimitive && !element.IsEnum && element != typeof(string) && !typeof(UnityEngine.Object).IsAssignableFrom(element))
                        for (int i = 0; i < items.Count; i++)
                            items[i] = FillEmpty(items[i] ?? UnityJson.Create(element), depth + 1);
                }
                else
                    value = FillEmpty(value ?? UnityJson.Create(type), depth + 1);
                field.SetValue(target, value);
            }
            return target;
        }

        private static UnityEngine.Object NewObject(Type type, JObject fields)
        {
            if (type == typeof(Material))
                return new Material(Shader.Find((string)fields?["shader"] ?? ""));
            if (type == typeof(Texture2D))
                return new Texture2D((int?)fields?["width"] ?? 1, (int?)fields?["height"] ?? 1);
            return (UnityEngine.Object)Activator.CreateInstance(type, true);
        }

        // A prefab: GameObjects outside every scene (no Awake until instantiated), fields read once all of it exists.
        private static GameObject BuildGameObject(JObject node, string name, List<(object, JToken)> fieldsToRead)
        {
            var go = new GameObject(name, SceneRegistry.AssetHandle)
            {
                _activeSelf = (bool?)node["active"] ?? true,
                layer = (int?)node["layer"] ?? 0,
                tag = (string)node["tag"] ?? "Untagged"
            };
            bool rect = node["components"] is JArray list && list.Any(c => ResolveType((string)c["type"]) == typeof(RectTransform));
            go.AttachComponent(rect ? new RectTransform() : new Transform());
            if (node["transform"] is JObject placement)
                Place(go._transform, placement);

            if (node["components"] is JArray components)
            {
                foreach (JToken c in components)
                {
                    Type type = ResolveType((string)c["type"]);
                    if (type == null || typeof(Transform).IsAssignableFrom(type))
                        continue;
                    var component = (Component)Activator.CreateInstance(type, true);
                    go.AttachComponent(component);
                    if (component is Behaviour behaviour)
                        behaviour._enabled = (bool?)c["enabled"] ?? true;
                    if (c["fields"] is JObject fields)
                        fieldsToRead.Add((component, fields));
                }
            }
            if (node["children"] is JArray children)
            {
                foreach (JToken child in children)
                {
                    GameObject childGo = BuildGameObject((JObject)child, (string)child["name"] ?? "GameObject", fieldsToRead);
                    childGo._transform.SetParentForClone(go._transform);
                }
            }
            return go;
        }

        private static void Place(Transform t, JObject placement)
        {
            foreach (var pair in placement)
            {
                string json = pair.Value.ToString();
                switch (pair.Key)
                {
                    case "localPosition": t.localPosition = JsonUtility.FromJson<Vector3>(json); break;
                    case "localRotation": t.localRotation = JsonUtility.FromJson<Quaternion>(json); break;
                    case "localScale": t.localScale = JsonUtility.FromJson<Vector3>(json); break;
                    case "anchorMin" when t is RectTransform r: r.anchorMin = JsonUtility.FromJson<Vector2>(json); break;
                    case "anchorMax" when t is RectTransform r: r.anchorMax = JsonUtility.FromJson<Vector2>(json); break;
                    case "pivot" when t is RectTransform r: r.pivot = JsonUtility.FromJson<Vector2>(json); break;
                    case "sizeDelta" when t is RectTransform r: r.sizeDelta = JsonUtility.FromJson<Vector2>(json); break;
                    case "anchoredPosition" when t is RectTransform r: r.anchoredPosition = JsonUtility.FromJson<Vector2>(json); break;
                    default: Debug.LogWarning($"Asset catalogue: unknown transform value {pair.Key}"); break;
                }
            }
        }

        private static object FindInPrefab(string path, Type requested)
        {
            Transform t = t_prefabRoot?._transform;
            foreach (string part in path.Substring(2).Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                Transform next = null;
                if (t != null)
                    foreach (Transform child in t._children)
                        if (child.name == part)
                        {
                            next = child;
                            break;
                        }
                t = next;
            }
            if (t == null)
            {
                Debug.LogError($"Asset catalogue: no object at {path}");
                return null;
            }
            return AsRequested(t._gameObject, requested);
        }
    }
}
