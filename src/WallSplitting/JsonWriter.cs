using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WallSplitting
{
    /// <summary>
    /// Builds a JSON text in memory, one token at a time, over System.Text.Json's writer.
    /// ToString returns the text written so far.
    /// </summary>
    public class JsonWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly Utf8JsonWriter writer;

        public JsonWriter(bool indented)
        {
            writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }

        public JsonWriter BeginObject() { writer.WriteStartObject(); return this; }

        public JsonWriter EndObject() { writer.WriteEndObject(); return this; }

        public JsonWriter BeginArray() { writer.WriteStartArray(); return this; }

        public JsonWriter EndArray() { writer.WriteEndArray(); return this; }

        public JsonWriter WriteName(string name) { writer.WritePropertyName(name); return this; }

        public void WriteLong(long value) => writer.WriteNumberValue(value);

        public void WriteLongProperty(string name, long value) => writer.WriteNumber(name, value);

        public void WriteDoubleProperty(string name, double value) => writer.WriteNumber(name, value);

        public void WriteBoolProperty(string name, bool value) => writer.WriteBoolean(name, value);

        /// <summary>A null value is written as JSON null.</summary>
        public void WriteNullableStringProperty(string name, string value)
        {
            if (value == null) writer.WriteNull(name);
            else writer.WriteString(name, value);
        }

        public override string ToString()
        {
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>A string value (an array item); null is written as JSON null.</summary>
        public void WriteString(string value)
        {
            if (value == null) writer.WriteNullValue();
            else writer.WriteStringValue(value);
        }
    }
}
