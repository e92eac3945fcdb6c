using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WallSplitting
{
    /// <summary>Writes JSON text, one token at a time; ToString returns what was written.</summary>
    public sealed class JsonWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly Utf8JsonWriter _writer;

        public JsonWriter(bool indented)
        {
            _writer = new Utf8JsonWriter(_stream, new JsonWriterOptions
            {
                Indented = indented,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }

        public void BeginObject() { _writer.WriteStartObject(); }
        public void EndObject() { _writer.WriteEndObject(); }
        public void BeginArray() { _writer.WriteStartArray(); }
        public void EndArray() { _writer.WriteEndArray(); }

        public JsonWriter WriteName(string name)
        {
            _writer.WritePropertyName(name ?? "");
            return this;
        }

        public void WriteString(string value)
        {
            if (value == null) _writer.WriteNullValue(); else _writer.WriteStringValue(value);
        }

        public void WriteLong(long value) { _writer.WriteNumberValue(value); }

        public void WriteNullableStringProperty(string name, string value)
        {
            WriteName(name);
            WriteString(value);
        }

        public void WriteLongProperty(string name, long value)
        {
            WriteName(name);
            _writer.WriteNumberValue(value);
        }

        public void WriteBoolProperty(string name, bool value)
        {
            WriteName(name);
            _writer.WriteBooleanValue(value);
        }

        /// <summary>NaN and infinities have no JSON form and are written as null.</summary>
        public void WriteDoubleProperty(string name, double value)
        {
            WriteName(name);
            if (double.IsNaN(value) || double.IsInfinity(value)) _writer.WriteNullValue();
            else _writer.WriteNumberValue(value);
        }

        public override string ToString()
        {
            _writer.Flush();
            return Encoding.UTF8.GetString(_stream.ToArray());
        }
    }
}
