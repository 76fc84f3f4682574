/*
 * Wraps Newtonsoft.Json and Unity's JsonUtility so failures are logged through DNOLogger and
 * reported as default values or false instead of thrown exceptions. The bool-returning methods
 * treat a null result as a failure, while the value-returning DeserializeObject does not.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace Utility
{
    public class JSONSafe
    {
        /// <summary>
        /// Any exception yields default(T) after a log; a parse that succeeds but yields null is
        /// returned without a log.
        /// </summary>
        public static T DeserializeObject<T>(string value)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(value);
            }
            catch (Exception)
            {
                DNOLogger.Log($"{typeof(T)}" + " JSON deserialize error. Default value returned");
                return default(T);
            }
        }
        
        /// <summary>
        /// Overwrites fields of the existing obj in place; true when no exception occurs and obj is
        /// not null, otherwise logs and returns false. The empty catch swallows every exception.
        /// </summary>
        public static bool DeserializeScriptableObject<T>(string value, T obj) where T : ScriptableObject
        {
            try
            {
                JsonUtility.FromJsonOverwrite(value, obj);
                if (obj != null)
                {
                    return true;
                }
            }
            catch { }
            
            DNOLogger.Log($"{typeof(T)}" + " JSON deserialize error. Default value returned");
            return false;
        }
        
        /// <summary>
        /// A null result counts as a failure here, so obj is null or default whenever false is
        /// returned.
        /// </summary>
        public static bool DeserializeObject<T>(string value, out T obj)
        {
            try
            {
                obj = JsonConvert.DeserializeObject<T>(value);
                if (obj != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                obj = default(T);
            }

            DNOLogger.Log($"{typeof(T)}" + " JSON deserialize error. Default value returned");
            return false;
        }

        /// <summary>
        /// Writes indented JSON, skips reference loops instead of throwing, and drops properties
        /// that cannot be set, via WritablePropertiesOnlyResolver.
        /// </summary>
        public static bool SerializeObject(object value, out string result)
        {
            try
            {
                result = JsonConvert.SerializeObject(value, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                        ContractResolver = new WritablePropertiesOnlyResolver()
                    });
                if (result != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                result = null;
            }

            DNOLogger.Log($"JSON serialize error. Null string returned");
            return false;
        }
    }

    /// <summary>
    /// Keeps only properties whose contract can be set, so read-only properties such as get-only
    /// ones are left out.
    /// </summary>
    internal class WritablePropertiesOnlyResolver : DefaultContractResolver
    {
        protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type,
            MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);

            return properties.Where(p => p.Writable).ToList();
        }
    }
}
