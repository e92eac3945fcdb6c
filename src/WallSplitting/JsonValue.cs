/*
 * Wraps System.Text.Json elements in a forgiving reader. ParseOrNull turns text into a root value,
 * GetMember and Elements walk objects and arrays, and the As and Get methods turn leaf values into
 * strings, doubles, bools and ints. An absent member, a JSON null, a value of the wrong kind or
 * text that will not parse never throws. Each of these cases ends in the shared Missing instance
 * or the caller's fallback instead.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace WallSplitting
{
    /// <summary>
    /// A read-only view of parsed JSON. A member that is absent reads as a value with
    /// HasValue false, so lookups can be chained without null checks.
    /// </summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Shared sentinel returned by every failed lookup; its HasValue is false, so every
        /// conversion on it returns the caller's fallback.
        /// </summary>
        private static readonly JsonValue Missing = new JsonValue(default(JsonElement), false);
        private readonly JsonElement _element;

        private JsonValue(JsonElement element, bool hasValue)
        {
            _element = element;
            // A JSON null counts as absent, so a member written as null behaves exactly like one
            // that is missing.
            HasValue = hasValue && element.ValueKind != JsonValueKind.Null && element.ValueKind != JsonValueKind.Undefined;
        }

        public bool HasValue { get; private set; }

        /// <summary>Parses the text (comments and trailing commas allowed); null when it is not JSON.</summary>
        public static JsonValue ParseOrNull(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using (var doc = JsonDocument.Parse(text, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                }))
                {
                    // Clone copies the element out of the document, which the using block
                    // disposes; without it the returned value would point into released memory.
                    return new JsonValue(doc.RootElement.Clone(), true);
                }
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Returns Missing unless this value is an object that has the name. TryGetProperty matches
        /// case-sensitively, and when a name appears twice it matches the last definition.
        /// </summary>
        public JsonValue GetMember(string name)
        {
            JsonElement member;
            if (HasValue && _element.ValueKind == JsonValueKind.Object && name != null && _element.TryGetProperty(name, out member))
                return new JsonValue(member, true);
            return Missing;
        }

        public IEnumerable<JsonValue> Elements()
        {
            // Missing and non-array values yield nothing, so a foreach over Elements() is valid on
            // any value.
            if (!HasValue || _element.ValueKind != JsonValueKind.Array) yield break;
            foreach (var item in _element.EnumerateArray()) yield return new JsonValue(item, true);
        }

        public string AsString(string fallback)
        {
            if (!HasValue) return fallback;
            switch (_element.ValueKind)
            {
                case JsonValueKind.String: return _element.GetString();
                // Numbers come back as their raw text, so 1.50 stays "1.50" and is not
                // reformatted.
                case JsonValueKind.Number: return _element.GetRawText();
                case JsonValueKind.True: return "true";
                case JsonValueKind.False: return "false";
                default: return fallback;
            }
        }

        /// <summary>Numbers, and strings holding an invariant-culture number, read as doubles.</summary>
        public double AsDouble(double fallback)
        {
            if (!HasValue) return fallback;
            double d;
            if (_element.ValueKind == JsonValueKind.Number && _element.TryGetDouble(out d)) return d;
            if (_element.ValueKind == JsonValueKind.String
                && double.TryParse(_element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return fallback;
        }

        /// <summary>
        /// Accepts JSON true and false, and strings that bool.TryParse reads, which ignores case
        /// and surrounding spaces, so " True " gives true.
        /// </summary>
        private bool AsBool(bool fallback)
        {
            if (!HasValue) return fallback;
            if (_element.ValueKind == JsonValueKind.True) return true;
            if (_element.ValueKind == JsonValueKind.False) return false;
            bool b;
            if (_element.ValueKind == JsonValueKind.String && bool.TryParse(_element.GetString(), out b)) return b;
            return fallback;
        }

        public string GetString(string name, string fallback) { return GetMember(name).AsString(fallback); }

        public bool GetBool(string name, bool fallback) { return GetMember(name).AsBool(fallback); }

        /// <summary>A number with a fraction is rounded to the nearest int.</summary>
        public int GetInt(string name, int fallback)
        {
            var m = GetMember(name);
            if (!m.HasValue) return fallback;
            // NaN marks a member that is not numeric, and the range check sends out-of-range
            // values to the fallback. Math.Round rounds halves to even, so 2.5 gives 2 and 3.5
            // gives 4.
            double d = m.AsDouble(double.NaN);
            if (double.IsNaN(d) || d > int.MaxValue || d < int.MinValue) return fallback;
            return (int)System.Math.Round(d);
        }
    }
}
