/*
 * Records which elements were copied in from a link, using Revit Extensible Storage inside the
 * document itself. Each SaveLinkRecord call creates a new DataStorage element holding one entity
 * with two string fields and an ElementId array. LoadLinkRecords scans DataStorage elements for
 * entities of the same schema GUID and rebuilds LinkRecord objects, counting the ids that still
 * resolve. CollectLinkedElements merges ids across records and keeps the existing ones, and
 * DeleteElements removes them in one transaction. Failures are caught and reported as false, 0 or
 * an empty list, never as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ElementPlacement;

namespace CadWallImport
{
    /// <summary>
    /// Хранение записей о вставках из связей внутри документа.
    /// </summary>
    public static class LinkStorage
    {
        /// <summary>
        /// Одна запись о вставке связи: связь + список скопированных элементов.
        /// </summary>
        public class LinkRecord
        {
            /// <summary>
            /// DataStorage, в котором хранится запись.
            /// </summary>
            public ElementId Element { get; set; }

            /// <summary>
            /// Первое строковое поле записи.
            /// </summary>
            public string LinkName { get; set; } = StringTable.DefaultText();

            /// <summary>
            /// Второе строковое поле записи.
            /// </summary>
            public string StampValue { get; set; } = StringTable.DefaultText();

            /// <summary>
            /// Id-шники всех скопированных элементов из записи.
            /// </summary>
            public List<ElementId> ElementIds { get; } = new List<ElementId>();

            /// <summary>
            /// Счётчик живых (живых = нашедшихся в документе).
            /// </summary>
            public int ElementCount { get; set; }

            /// <summary>
            /// Joins LinkName, StampValue, the live count and the total id count with separators
            /// and a number format taken from the string table.
            /// </summary>
            public override string ToString()
                => LinkName + StringTable.CachedString982() + StampValue + StringTable.CachedString982()
                   + ElementCount.ToString(StringTable.CachedString955()) + StringTable.StringAt661()
                   + ElementIds.Count.ToString(StringTable.CachedString955()) + StringTable.GetCachedString4437();
        }

        /// <summary>
        /// Сохраняет стамп вставки внутрь тела документа в отдельной транзакции.
        /// </summary>
        /// <param name="doc">Активный документ.</param>
        /// <param name="linkPath">Полный путь к файлу связи.</param>
        /// <param name="linkFileShortName">Имя файла через Path.GetFileName.</param>
        /// <param name="insertedIds">Все скопированные элементы (может
        /// содержать null — отфильтруем).</param>
        public static bool SaveLinkRecord(
            Document doc,
            string linkPath,
            string linkFileShortName,
            ICollection<ElementId> insertedIds)
        {
            // Returns before any transaction opens, so an empty call leaves no DataStorage behind.
            if (doc == null || insertedIds == null || insertedIds.Count == 0)
                return false;

            try
            {
                // An Entity can only be built from a registered schema, and EnsureSchema creates
                // it on the first save in a session.
                var schema = EnsureSchema();
                if (schema == null)
                    return false;

                // DataStorage.Create changes the document, so it needs an open transaction; if an
                // exception escapes before Commit, disposing the transaction rolls it back.
                using (var transaction = new Transaction(doc, StringTable.CachedString1097()))
                {
                    transaction.Start();

                    // Every save makes a new DataStorage, so saving twice for the same link gives
                    // two records; nothing here replaces an earlier one.
                    var storage = DataStorage.Create(doc);
                    var entity = new Entity(schema);
                    // The field names must match those given to the SchemaBuilder in EnsureSchema,
                    // and null arguments are stored as default text.
                    entity.Set<string>(StringTable.StringAt575(), linkPath ?? StringTable.DefaultText());
                    entity.Set<string>(StringTable.StampFieldName(), linkFileShortName ?? StringTable.DefaultText());

                    // Null ids are dropped and duplicates removed, so {5, null, 5, 7} is stored as
                    // {5, 7}.
                    var idList = insertedIds
                        .Where(id => id != null)
                        .Distinct()
                        .ToList();

                    entity.Set<IList<ElementId>>(StringTable.CachedString1098(), idList);
                    storage.SetEntity(entity);

                    // Only a Committed status counts as success; any other status returns false.
                    var status = transaction.Commit();
                    return status == TransactionStatus.Committed;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Находит все стампы вставок связей в документе.
        /// </summary>
        public static List<LinkRecord> LoadLinkRecords(Document doc)
        {
            var result = new List<LinkRecord>();
            if (doc == null)
                return result;

            try
            {
                // Only Lookup is used here, so loading never registers the schema; if it is not
                // registered in the session, no records are returned.
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null)
                    return result;

                // Collects every DataStorage, including those of other schemas; for those,
                // GetEntity gives an entity that fails the IsValid check below and is skipped.
                var collector = new FilteredElementCollector(doc)
                    .OfClass(typeof(DataStorage));

                foreach (var storage in collector.Cast<DataStorage>())
                {
                    Entity entity;
                    // The per-storage try lets one unreadable element be skipped without ending
                    // the scan.
                    try
                    {
                        entity = storage.GetEntity(schema);
                    }
                    catch
                    {
                        continue;
                    }

                    if (entity == null || !entity.IsValid())
                        continue;

                    var entry = new LinkRecord();
                    // Keeps the storage's own id so the caller can locate the DataStorage behind
                    // each record.
                    entry.Element = storage.Id;

                    // Each field is read in its own try, so a failed read keeps the default text
                    // and the record is still added.
                    try { entry.LinkName = entity.Get<string>(StringTable.StringAt575()) ?? StringTable.DefaultText(); }
                    catch { }

                    try { entry.StampValue = entity.Get<string>(StringTable.StampFieldName()) ?? StringTable.DefaultText(); }
                    catch { }

                    IList<ElementId> ids = null;
                    try
                    {
                        ids = entity.Get<IList<ElementId>>(StringTable.CachedString1098());
                    }
                    catch { }

                    if (ids != null)
                    {
                        foreach (var id in ids)
                        {
                            if (id == null)
                                continue;

                            // ElementIds keeps every stored non-null id, even for deleted
                            // elements, while ElementCount counts only ids that GetElement still
                            // resolves: 10 stored ids with 3 deleted give ElementIds.Count 10 and
                            // ElementCount 7.
                            entry.ElementIds.Add(id);

                            // Считаем живых
                            try
                            {
                                var el = doc.GetElement(id);
                                if (el != null)
                                    entry.ElementCount++;
                            }
                            catch { }
                        }
                    }

                    result.Add(entry);
                }
            }
            catch
            {
            }

            // Sorted by LinkName in descending ordinal order; records gathered before an outer
            // exception are still returned.
            return result
                .OrderByDescending(e => e.LinkName, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Возвращает все ElementId, найденные в стампах (дедупликация +
        /// проверка существования каждого id в документе).
        /// </summary>
        public static List<ElementId> CollectLinkedElements(
            Document doc,
            out int totalEntries,
            out int totalDeclaredIds)
        {
            // The totals count every record and every stored id, including duplicates and deleted
            // ones, unlike the returned list.
            totalEntries = 0;
            totalDeclaredIds = 0;

            var result = new List<ElementId>();
            var seen = new HashSet<long>();

            var entries = LoadLinkRecords(doc);
            foreach (var e in entries)
            {
                totalEntries++;
                totalDeclaredIds += e.ElementIds.Count;

                foreach (var id in e.ElementIds)
                {
                    // Deduplicates by numeric id value across all records before the existence
                    // check; an id in two records adds 2 to totalDeclaredIds but appears once in
                    // the result.
                    if (!seen.Add(ElementSelection.ToIdValue(id)))
                        continue;

                    try
                    {
                        // Ids whose elements were deleted since the save are left out.
                        var el = doc.GetElement(id);
                        if (el != null)
                            result.Add(id);
                    }
                    catch { }
                }
            }

            return result;
        }

        /// <summary>
        /// Удаляет все найдённые элементы. Возвращает число удалённых.
        /// </summary>
        public static int DeleteElements(
            Document doc,
            IEnumerable<ElementId> ids)
        {
            if (doc == null || ids == null)
                return 0;

            var toDelete = ids
                .Where(id => id != null)
                .Distinct()
                .ToList();

            // Skips the transaction entirely when nothing is left after filtering.
            if (toDelete.Count == 0)
                return 0;

            try
            {
                using (var transaction = new Transaction(doc, StringTable.CachedString1099()))
                {
                    transaction.Start();

                    // Delete also removes dependent elements and returns the ids of everything it
                    // deleted, so the count below can exceed the request.
                    var deletedNative = doc.Delete(toDelete);

                    var status = transaction.Commit();
                    // If the commit does not succeed, 0 is reported even though Delete was called.
                    if (status != TransactionStatus.Committed)
                        return 0;

                    // deletedNative содержит список удалённых id (включая
                    // зависимые); если его нет — считаем по запрошенным.
                    return deletedNative != null ? deletedNative.Count : toDelete.Count;
                }
            }
            catch
            {
                return 0;
            }
        }

        #region Schema helpers

        /// <summary>
        /// Lookup schema; build if missing.
        /// </summary>
        private static Schema EnsureSchema()
        {
            try
            {
                // Returns the schema if it is already registered in the session, from an earlier
                // save or from a loaded document.
                var existing = Schema.Lookup(SchemaGuid);
                if (existing != null)
                    return existing;

                // Read and write access are public, so any add-in can read or write entities of
                // this schema.
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName(StringTable.CachedString1100());
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.SetVendorId(StringTable.VendorId());

                // A registered schema cannot be changed, so altering these fields needs a new
                // GUID; Save and Load use the same three names.
                builder.AddSimpleField(StringTable.StringAt575(), typeof(string));
                builder.AddSimpleField(StringTable.StampFieldName(), typeof(string));

                // Массив ElementId — пишем одно поле IList<ElementId>
                builder.AddArrayField(StringTable.CachedString1098(), typeof(ElementId));

                // Finish registers the schema so that later Lookup calls with the same GUID find
                // it.
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The same GUID is used to create the schema and to look it up, which is how
        /// LoadLinkRecords finds records written by earlier saves.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid(
            StringTable.CachedString1101());

        #endregion
    }
}
