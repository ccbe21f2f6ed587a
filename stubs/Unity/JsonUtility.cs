// Stand-in for Unity (UnityEngine) JsonUtility and serialization attributes: Unity's field rules handed on to System.Text.Json.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    // Public fields and [SerializeField] non-public fields, not [NonSerialized] ones, no properties;
    // List<T>, arrays and nested [Serializable] classes; enums as numbers; floats written round-trippable.
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions compact = CreateOptions(false);
        private static readonly JsonSerializerOptions pretty = CreateOptions(true);

        private static JsonSerializerOptions CreateOptions(bool indented)
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = indented,
                IncludeFields = true,
                NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
                TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFields } }
            };
            return options;
        }

        private static void UnityFields(JsonTypeInfo typeInfo)
        {
            // Only object-kind types have their members replaced. Dictionaries keep
            // System.Text.Json's own handling, so a Dictionary field is written and read here,
            // while Unity's serializer skips it.
            if (typeInfo.Kind != JsonTypeInfoKind.Object) return;
            Type type = typeInfo.Type;
            typeInfo.Properties.Clear();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly) continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null) continue;
                    JsonPropertyInfo property = typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    FieldInfo captured = field;
                    property.Get = obj => captured.GetValue(obj);
                    property.Set = (obj, value) => captured.SetValue(obj, value);
                    typeInfo.Properties.Add(property);
                }
            }
            if (typeInfo.CreateObject == null && !type.IsAbstract && !type.IsInterface)
            {
                typeInfo.CreateObject = () => Activator.CreateInstance(type, true);
            }
        }

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }

        // Malformed JSON throws (ArgumentException, as Unity does); fields missing from the text keep their defaults.
        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return JsonSerializer.Deserialize(json, type, compact);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
