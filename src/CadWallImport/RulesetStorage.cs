/*
 * Keeps ruleset JSON on a Revit document in Extensible Storage. EnsureSchema looks up or builds
 * the fixed-GUID schema, and Find picks the first DataStorage element carrying a valid entity of
 * it. Read and write join or split the text across a string array field; WriteRuleset replaces the
 * entity on an existing element or creates one, and ClearRuleset deletes the whole element. The
 * read, write and clear methods report exceptions through a failure out parameter instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CadWallImport
{
    /// <summary>
    /// Rules carried on the model itself.
    /// <para>
    /// They travel in an Extensible Storage entity hung off a <see cref="DataStorage"/> object.
    /// </para>
    /// <para>
    /// The JSON is split into four-thousand-character chunks stored as an array field and
    /// reassembled in order.
    /// </para>
    /// </summary>
    public static class RulesetStorage
    {
        // A fixed GUID. Do not regenerate it: rules already saved would stop being found.
        private static readonly Guid SchemaGuid = new Guid(StringTable.StringAt579());

        /// <summary>
        /// Returns the registered schema if there is one, otherwise builds it with public read and
        /// write access, an int field, a string field and a string array field; any failure returns
        /// null, which callers report with one shared message.
        /// </summary>
        private static Schema EnsureSchema()
        {
            try
            {
                var existing = Schema.Lookup(SchemaGuid);
                if (existing != null) return existing;

                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName(StringTable.StringAt573());
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId(StringTable.VendorId());
                builder.AddSimpleField(StringTable.StringAt574(), typeof(int));
                builder.AddSimpleField(StringTable.StringAt575(), typeof(string));
                builder.AddArrayField(StringTable.StringAt576(), typeof(string));
                return builder.Finish();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null when the schema is not registered or on any exception; if several storage
        /// elements match, only the first found is used.
        /// </summary>
        private static DataStorage Find(Document doc)
        {
            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return null;
                var all = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage)).Cast<DataStorage>();
                return all.FirstOrDefault(ds => ds.GetEntity(schema) != null
                                                && ds.GetEntity(schema).IsValid());
            }
            catch { return null; }
        }

        /// <summary>Returns the JSON carried on <paramref name="doc"/>, or null if there is none.</summary>
        public static string ReadRuleset(Document doc, out string failure)
        {
            failure = null;
            if (doc == null) return null;
            try
            {
                // EnsureSchema is used instead of a plain Lookup, so reading can register the
                // schema.
                var schema = EnsureSchema();
                if (schema == null) { failure = StringTable.StringAt577(); return null; }

                var store = Find(doc);
                if (store == null) return null;
                var entity = store.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return null;

                IList<string> chunks = entity.Get<IList<string>>(StringTable.StringAt576());
                // A missing or empty array means no ruleset, the same as having no storage
                // element.
                if (chunks == null || chunks.Count == 0) return null;

                var sb = new StringBuilder();
                // Chunks are joined in array order, reversing the split in WriteRuleset.
                foreach (var chunk in chunks) sb.Append(chunk);
                return sb.ToString();
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Creating the DataStorage and setting the entity change the document, which Revit allows
        /// only inside an open transaction that callers must supply. The int field is always set to
        /// 1, and savedUtc is stored as given.
        /// </summary>
        public static bool WriteRuleset(Document doc, string json, string savedUtc, out string failure)
        {
            failure = null;
            if (doc == null) { failure = StringTable.StringAt578(); return false; }
            try
            {
                var schema = EnsureSchema();
                if (schema == null) { failure = StringTable.StringAt577(); return false; }

                var store = Find(doc);
                if (store == null) store = DataStorage.Create(doc);

                var entity = new Entity(schema);
                entity.Set(StringTable.StringAt574(), 1);
                entity.Set(StringTable.StringAt575(), savedUtc ?? string.Empty);

                // Split into <=4000 character pieces.
                IList<string> chunks = new List<string>();
                const int size = 4000;
                string text = json ?? string.Empty;
                // A 9,500-character string becomes chunks of 4000, 4000 and 1500.
                for (int i = 0; i < text.Length; i += size)
                    chunks.Add(text.Substring(i, Math.Min(size, text.Length - i)));
                // Empty JSON still writes one empty chunk; ReadRuleset then returns an empty
                // string, which HasRuleset treats as no ruleset.
                if (chunks.Count == 0) chunks.Add(string.Empty);

                entity.Set(StringTable.StringAt576(), chunks);
                // SetEntity overwrites any entity of this schema already on the element.
                store.SetEntity(entity);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        public static bool ClearRuleset(Document doc, out string failure)
        {
            failure = null;
            try
            {
                var store = Find(doc);
                // Nothing to delete counts as success, including when the schema is not
                // registered.
                if (store == null) return true;
                doc.Delete(store.Id);
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        public static bool HasRuleset(Document doc)
        {
            string failure;
            // Any read failure is discarded, so an unreadable store reports false, as does an
            // empty one.
            return !string.IsNullOrEmpty(ReadRuleset(doc, out failure));
        }
    }
}
