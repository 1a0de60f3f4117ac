// Stand-in for the engine: JSON by the engine's serializer rules (fields, not properties; objects at the top).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// Serialises public fields and [SerializeField] private ones (not static, readonly or [NonSerialized])
    /// whose type is a number, bool, string, enum (as its number), a [Serializable] class or struct, or an
    /// array or List of those. Null strings, lists and objects are written as "", [] and a default object,
    /// and read back never null. Unknown keys are ignored; a top level that is not an object throws.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly object Skip = new object();
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // Any type gets a new instance here, including one derived from the engine's Object,
            // whereas Unity's FromJson throws an ArgumentException for MonoBehaviour and
            // ScriptableObject types and leaves those to FromJsonOverwrite.
            object target = Activator.CreateInstance(typeof(T), true);
            Overwrite(json, target);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            Overwrite(json, objectToOverwrite);
        }

        private static void Overwrite(string json, object target)
        {
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, options); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                ReadInto(target, doc.RootElement, 0);
            }
        }

        // ---- which fields

        private static FieldInfo[] Fields(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            var result = new List<FieldInfo>();
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !Array.Exists(f.GetCustomAttributes(false), a => a.GetType().Name == "SerializeField")) continue;
                    if (IsValueType(f.FieldType) || IsObjectType(f.FieldType) || ElementType(f.FieldType) != null) result.Add(f);
                }
            return result.ToArray();
        });

        private static bool IsValueType(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum;

        /// <summary>
        /// Fields that refer to engine objects are dropped from both writing and reading in this
        /// stub, whereas Unity's serializer records such a reference by the referenced object's
        /// InstanceID.
        /// </summary>
        private static bool IsObjectType(Type t)
            => !t.IsPrimitive && !t.IsEnum && !t.IsAbstract && t.Assembly != typeof(object).Assembly
               && !typeof(Object).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);

        /// <summary>Element type of a T[] or List&lt;T&gt; of simple or object elements, else null.</summary>
        private static Type ElementType(Type t)
        {
            Type e = t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType()
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            return e != null && (IsValueType(e) || IsObjectType(e)) ? e : null;
        }

        private static object NewObject(Type t, int depth)
        {
            object o = Activator.CreateInstance(t, true);
            FillNulls(o, depth);
            return o;
        }

        private static object NewList(Type t, int count)
            => t.IsArray ? Array.CreateInstance(t.GetElementType(), count) : Activator.CreateInstance(t);

        /// <summary>Lists, arrays and objects left null become empty ones.</summary>
        private static void FillNulls(object target, int depth)
        {
            if (depth >= MaxDepth) return;
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                if (f.GetValue(target) != null) continue;
                if (ElementType(f.FieldType) != null) f.SetValue(target, NewList(f.FieldType, 0));
                else if (IsObjectType(f.FieldType)) f.SetValue(target, NewObject(f.FieldType, depth + 1));
            }
        }

        // ---- writing

        private static void WriteObject(StringBuilder sb, object obj, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.FieldType, f.GetValue(obj), depth);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, Type type, object value, int depth)
        {
            if (type == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type == typeof(float)) sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type == typeof(double)) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) sb.Append(Convert.ToString(type == typeof(char) ? (int)(char)value : value, CultureInfo.InvariantCulture));
            else if (ElementType(type) is Type element)
            {
                sb.Append('[');
                if (value != null)
                {
                    bool first = true;
                    foreach (object item in (IEnumerable)value)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, element, item, depth + 1);
                    }
                }
                sb.Append(']');
            }
            else if (value != null) WriteObject(sb, value, depth + 1);
            else if (depth < MaxDepth) WriteObject(sb, NewObject(type, depth + 1), depth + 1);
            else sb.Append("{}");
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading

        private static void ReadInto(object target, JsonElement json, int depth)
        {
            FieldInfo[] fields = Fields(target.GetType());
            foreach (JsonProperty p in json.EnumerateObject())
            {
                FieldInfo f = Array.Find(fields, x => x.Name == p.Name);
                if (f == null) continue;
                object value = ReadValue(f.FieldType, p.Value, f.GetValue(target), depth);
                if (value != Skip) f.SetValue(target, value);
            }
            FillNulls(target, depth);
        }

        /// <summary>The value for a field of this type, or Skip when the JSON does not fit it.</summary>
        private static object ReadValue(Type type, JsonElement e, object existing, int depth)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    return type == typeof(string) ? e.GetString() : Skip;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return type == typeof(bool) ? e.GetBoolean() : Skip;
                case JsonValueKind.Number:
                    if (type == typeof(float)) return (float)e.GetDouble();
                    if (type == typeof(double)) return e.GetDouble();
                    if (type == typeof(bool)) return e.GetDouble() != 0.0;
                    if (!type.IsPrimitive && !type.IsEnum) return Skip;
                    long n = e.TryGetInt64(out long whole) ? whole : (long)e.GetDouble();
                    if (type.IsEnum) return Enum.ToObject(type, n);
                    if (type == typeof(ulong) && e.TryGetUInt64(out ulong big)) return big;
                    return type == typeof(char) ? (object)(char)n : Convert.ChangeType(n, type, CultureInfo.InvariantCulture);
                case JsonValueKind.Array:
                {
                    Type element = ElementType(type);
                    if (element == null) return Skip;
                    var items = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        object v = ReadValue(element, item, null, depth + 1);
                        items.Add(v == Skip ? (element.IsValueType ? Activator.CreateInstance(element) : IsObjectType(element) ? NewObject(element, depth + 1) : null) : v);
                    }
                    object list = NewList(type, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        if (list is Array array) array.SetValue(items[i], i);
                        else ((IList)list).Add(items[i]);
                    }
                    return list;
                }
                case JsonValueKind.Object:
                {
                    if (!IsObjectType(type) || depth >= MaxDepth) return Skip;
                    object o = existing ?? Activator.CreateInstance(type, true);
                    ReadInto(o, e, depth + 1);
                    return o;
                }
                default:
                    return Skip;
            }
        }
    }
}
