/*
 * Writes, for every instance in the chosen categories, the name and number of the Room or Space
 * that contains it into two text shared parameters. WriteCategoryParameters picks the parameter
 * names by mode and opens a transaction group. Inside that group, WriteParameters first has
 * EnsureSharedParametersForCategories define and bind both parameters through a temporary shared
 * parameter file. It then finds each element's room or space with GetSpaceInfo and sets the values
 * in one transaction. GetSpaceInfo probes a point one foot above the element's level, then the
 * element's own center taken from its location point, curve midpoint or bounding box. The caller
 * gets back a text summary of updated, skipped, unwritable and failed counts.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using App.Resources;

namespace ElementPlacement
{
    /// <summary>
    /// Shared parameter informations and core logic for writing Room/Space category names
    /// </summary>
    public class ParameterWriter
    {
        /// <summary>
        /// Write Room/Space category names to specified element categories using batch transactions
        /// </summary>
        /// <param name="doc">Revit document</param>
        /// <param name="app">Application</param>
        /// <param name="isSpaceMode">true=Space mode, false=Room mode</param>
        /// <param name="targetCategories">List of target categories to process</param>
        /// <returns>Operation result message</returns>
        public string WriteCategoryParameters(Document doc, Application app, bool isSpaceMode,
                                          List<BuiltInCategory> targetCategories)
        {
            // Null or empty input returns a message before any document access or transaction is
            // opened.
            if (targetCategories == null || targetCategories.Count == 0)
            {
                return StringTable.GetString3168();
            }

            // Determine parameter names based on mode
            string roomParamName = isSpaceMode
                ? StringTable.GetString3170()
                : StringTable.GetString3169();

            // Each mode uses its own pair of parameter names, so Room results and Space results
            // are stored in separate parameters.
            string roomNumberParamName = isSpaceMode
                ? StringTable.GetString3172()
                : StringTable.GetString3171();

            // spaceTypeLabel only feeds the summary message text.
            string spaceTypeLabel = isSpaceMode ? StringTable.CachedString838() : StringTable.GetString3173();

            // Get space categories from target categories
            List<Category> spaceCategories = targetCategories
                .Select(bic => Category.GetCategory(doc, bic))
                .Where(c => c != null && c.AllowsBoundParameters)
                .ToList();

            // Only categories that exist in the document and accept bound parameters receive the
            // shared parameters; if none qualify, nothing is written and no transaction is
            // started.
            if (spaceCategories.Count == 0)
            {
                return StringTable.GetString3174();
            }

            // Use TransactionGroup to encapsulate all necessary transactions
            using (TransactionGroup tg = new TransactionGroup(doc, StringTable.GetString3175()))
            {
                // The group holds both the binding transaction and the write transaction, and
                // Assimilate merges them into a single undo entry.
                tg.Start();

                string result = WriteParameters(doc, app, isSpaceMode,
                    targetCategories, spaceCategories,
                    roomParamName, roomNumberParamName, spaceTypeLabel);

                // Assimilate runs after every normal return of WriteParameters, including its
                // early no-elements return, so bindings made before that return are kept.
                tg.Assimilate();
                return result;
            }
        }

        /// <summary>
        /// Internal execution method (to be called within TransactionGroup)
        /// </summary>
        private string WriteParameters(Document doc, Application app, bool isSpaceMode,
                                                List<BuiltInCategory> targetCategories,
                                                List<Category> spaceCategories,
                                                string roomParamName, string roomNumberParamName, string spaceTypeLabel)
        {
            // Binding comes first so the LookupParameter calls below can find both parameters on
            // elements of the bound categories.
            EnsureSharedParametersForCategories(doc, app,
                new[] { roomParamName, roomNumberParamName },
                spaceCategories);

            // The collector uses all target categories, not only spaceCategories; elements of a
            // category that could not take bound parameters have neither parameter and end up in
            // readOnlyCount.
            ElementMulticategoryFilter filter = new ElementMulticategoryFilter(targetCategories);
            var collector = new FilteredElementCollector(doc)
                .WherePasses(filter)
                .WhereElementIsNotElementType();

            var elements = collector.ToElements();
            if (elements.Count == 0)
            {
                return StringTable.GetString3176();
            }

            // Each element adds to exactly one of these four counters: skipped, updated,
            // unwritable or failed.
            int updatedCount = 0;
            int skippedCount = 0;
            int failureCount = 0;
            int readOnlyCount = 0;
            // Only the first exception is kept for the message; later ones only raise
            // failureCount.
            Exception firstException = null;

            // One transaction covers all elements, so a failing element does not undo the others.
            using (Transaction trans = new Transaction(doc, StringTable.GetString3177()))
            {
                trans.Start();

                foreach (Element element in elements)
                {
                    try
                    {
                        // A null name means no room or space was found at any test point, and the
                        // element is skipped without touching its parameters.
                        var (spaceName, spaceNumber) = GetSpaceInfo(doc, element, isSpaceMode);

                        if (spaceName == null)
                        {
                            skippedCount++;
                            continue;
                        }

                        bool hasUpdates = false;

                        // Update Room/Space Category Name
                        Parameter categoryParam = element.LookupParameter(roomParamName);
                        // The name is written only to a writable text parameter; a missing,
                        // read-only or non-text parameter is left alone.
                        if (categoryParam != null && !categoryParam.IsReadOnly &&
                            categoryParam.StorageType == StorageType.String)
                        {
                            categoryParam.Set(spaceName);
                            hasUpdates = true;
                        }

                        // Update Room/Space Related Space Number (optional)
                        Parameter numberParam = element.LookupParameter(roomNumberParamName);
                        // The number parameter is handled on its own, so an element whose name
                        // parameter is unwritable still counts as updated if its number is
                        // written. A null room number is replaced by StringTable.cv().
                        if (numberParam != null && !numberParam.IsReadOnly &&
                            numberParam.StorageType == StorageType.String)
                        {
                            numberParam.Set(spaceNumber ?? StringTable.cv());
                            hasUpdates = true;
                        }

                        if (hasUpdates)
                        {
                            updatedCount++;
                        }
                        else
                        {
                            // This counter covers elements that have a room or space but no
                            // writable text parameter, whether the parameter is read-only, absent
                            // or of another storage type.
                            readOnlyCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the second Set throws, the value already written by the first Set
                        // stays in the transaction, yet the element counts as a failure.
                        failureCount++;
                        if (firstException == null)
                        {
                            firstException = ex;
                        }
                    }
                }

                // Commit happens whatever failureCount is, keeping every successful write.
                trans.Commit();
            }

            // Example: 10 elements with 7 updated, 2 skipped and 1 failed give the updated
            // sentence, then the skipped part and the failure part; the read-only part is omitted
            // because its count is zero.
            string message = $"{StringTable.GetString3178()}{updatedCount}{StringTable.GetString3179()}{spaceTypeLabel}{StringTable.StringAt434()}";

            if (skippedCount > 0)
            {
                message += $"{StringTable.StringAt698()}{skippedCount}{StringTable.GetString3180()}{spaceTypeLabel}{StringTable.StringAt434()}";
            }
            if (readOnlyCount > 0)
            {
                message += $"{StringTable.StringAt698()}{readOnlyCount}{StringTable.GetString3181()}";
            }
            if (failureCount > 0)
            {
                // The first exception is condensed by ErrorMessages.SummarizeException and wrapped
                // in StringAt696 and StringAt697 only when that summary is non-empty.
                string exceptionMessage = firstException != null ? global::Alignment.ErrorMessages.SummarizeException(firstException) : null;
                message += $"{StringTable.StringAt698()}{failureCount}{StringTable.GetString3182()}" +
                           (string.IsNullOrEmpty(exceptionMessage) ? StringTable.cv() : StringTable.StringAt696() + exceptionMessage + StringTable.StringAt697()) +
                           StringTable.StringAt434();
            }

            return message;
        }

        #region Inline Shared Parameter Support

        /// <summary>
        /// One helper per ParameterWriter reads and sets the shared parameter file path and
        /// performs the category bindings.
        /// </summary>
        private readonly global::WallSplitting.SharedParameterService _paramHelper = new global::WallSplitting.SharedParameterService() { };
        private static string CreateTempParameterFile()
        {
            // The GUID in the file name gives each call its own file in the temp folder, so
            // repeated runs never reuse a file.
            string tempPath = Path.Combine(Path.GetTempPath(), StringTable.GetString3185() + Guid.NewGuid().ToString(StringTable.StringAt699()) + StringTable.CachedString1113());
            File.WriteAllText(tempPath, StringTable.GetString3186()); // Empty shared parameter file header
            return tempPath;
        }

        private void EnsureSharedParametersForCategories(
            Document doc,
            Application app,
            string[] paramNames,
            List<Category> categories)
        {
            // Stays null if reading the current path fails, and then the finally block skips the
            // restore.
            string originalPath = null;

            try
            {
                originalPath = _paramHelper.GetSharedParameterFilename(app);
            }
            catch
            {
                // Ignore failure to read original path
            }

            try
            {
                // The application is pointed at the new temporary file so that
                // OpenSharedParameterFile below opens it rather than the user's own file.
                _paramHelper.SetSharedParameterFilename(app, CreateTempParameterFile());

                var file = app.OpenSharedParameterFile();
                if (file == null)
                {
                    // This early return still runs the finally block, so the original path is
                    // restored.
                    return; // Temporary file created successfully, but OpenSharedParameterFile returned null
                }

                // Find or create parameter group
                DefinitionGroup group = file.Groups[StringTable.GetString3183()] ?? file.Groups.Create(StringTable.GetString3183());

                // Definitions are collected per name; a name whose lookup or creation throws is
                // left out, and binding goes on with the rest.
                List<ExternalDefinition> parameterDefinitions = new List<ExternalDefinition>();
                foreach (string paramName in paramNames)
                {
                    try
                    {
                        ExternalDefinition extDef = null;

                        // Find existing parameter definition
                        foreach (Definition def in group.Definitions)
                        {
                            // Names match case-insensitively, so an existing definition that
                            // differs only in case is reused rather than duplicated.
                            if (def is ExternalDefinition ed && string.Equals(ed.Name, paramName, StringComparison.OrdinalIgnoreCase))
                            {
                                extDef = ed;
                                break;
                            }
                        }

                        // If not found, create new parameter definition
                        if (extDef == null)
                        {
                            // New definitions are plain text parameters, which matches the
                            // StorageType.String check in WriteParameters.
                            var options = new ExternalDefinitionCreationOptions(paramName, SpecTypeId.String.Text);
                            extDef = group.Definitions.Create(options) as ExternalDefinition;
                        }

                        if (extDef != null)
                        {
                            parameterDefinitions.Add(extDef as ExternalDefinition);
                        }
                    }
                    catch
                    {
                        // Continue processing other parameters on error
                    }
                }

                // Bind parameters to categories
                if (parameterDefinitions.Count > 0)
                {
                    // Binding changes the document, so it needs its own transaction, which runs
                    // inside the caller's transaction group.
                    using (Transaction trans = new Transaction(doc, StringTable.GetString3184()))
                    {
                        trans.Start();

                        // BindParameters receives all definitions and categories at once. The loop
                        // below then calls AddCategoryToBinding for each name and category pair,
                        // and a failing pair is skipped without stopping the others.
                        _paramHelper.BindParameters(
                            doc,
                            app,
                            parameterDefinitions,
                            categories,
                            true,
                            GroupTypeId.Data);

                        // Add each category to the parameter bindings
                        foreach (string paramName in paramNames)
                        {
                            foreach (Category category in categories)
                            {
                                try
                                {
                                    _paramHelper.AddCategoryToBinding(doc, app, category, paramName, GroupTypeId.Data);
                                }
                                catch
                                {
                                    // Continue processing other categories on error
                                }
                            }
                        }

                        trans.Commit();
                    }
                }
            }
            finally
            {
                // Restore original shared parameter file path
                try
                {
                    // The path is restored only when a non-empty original path was read; otherwise
                    // the application keeps the temporary file as its shared parameter file.
                    if (!string.IsNullOrEmpty(originalPath))
                    {
                        _paramHelper.SetSharedParameterFilename(app, originalPath);
                    }
                }
                catch
                {
                    // Ignore failure to restore original path
                }
            }
        }

        /// <summary>
        /// Get space information for element (Room or Space)
        /// </summary>
        private static (string Name, string Number) GetSpaceInfo(Document doc, Element element, bool isSpaceMode)
        {
            XYZ centerPoint = GetElementCenterPoint(element);
            // A null center means the element has no usable location or bounding box, so it is
            // reported as skipped.
            if (centerPoint == null)
            {
                return (null, null);
            }

            // Prepare multiple test points (bottom + element center to cover boundary cases)
            List<XYZ> testPoints = new List<XYZ>();

            // Point 1: Bottom position (just above level)
            double? levelElevation = GetElementLevelElevation(doc, element);
            // Example: an element on a level at elevation 10.0 whose center is (3, 4, 2.5) is
            // probed first at (3, 4, 11.0), then at (3, 4, 2.5). Values are in Revit internal
            // units, feet.
            if (levelElevation.HasValue)
            {
                // Level elevation + 1 ft to ensure being in the space
                XYZ bottomPoint = new XYZ(centerPoint.X, centerPoint.Y, levelElevation.Value + 1.0);
                testPoints.Add(bottomPoint);
            }

            // Point 2: Element center (fallback)
            testPoints.Add(centerPoint);

            // Test each point, return immediately when space/room is found
            foreach (XYZ testPoint in testPoints)
            {
                // An exception at one point only moves the search on to the next point.
                try
                {
                    if (isSpaceMode)
                    {
                        Space space = doc.GetSpaceAtPoint(testPoint);
                        if (space != null)
                        {
                            // The first point that hits a room or space wins, and the bottom point
                            // is always tried before the center.
                            string name = GetSpaceName(space);
                            return (name, space.Number);
                        }
                    }
                    else
                    {
                        Room room = doc.GetRoomAtPoint(testPoint);
                        if (room != null)
                        {
                            string name = GetSpaceName(room);
                            return (name, room.Number);
                        }
                    }
                }
                catch
                {
                    // Continue to next test point on single test failure
                }
            }

            // All test points found no space/room
            return (null, null);
        }

        /// <summary>
        /// Get space/room name (prioritize Name from instance properties, fallback to Element.Name)
        /// </summary>
        private static string GetSpaceName(SpatialElement spatialElement)
        {
            // Any exception while reading the parameter still yields a name from Element.Name in
            // the catch block.
            try
            {
                // Prioritize Name from instance properties
                string nameParamValue = spatialElement.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();

                // A blank ROOM_NAME value counts as missing, so the element's Name is used
                // instead.
                if (!string.IsNullOrWhiteSpace(nameParamValue))
                {
                    return nameParamValue;
                }

                // Fallback: use Element.Name
                return spatialElement.Name ?? StringTable.cv();
            }
            catch
            {
                // Fallback on exception: use Element.Name
                return spatialElement?.Name ?? StringTable.cv();
            }
        }

        /// <summary>
        /// Get element center point
        /// </summary>
        private static XYZ GetElementCenterPoint(Element element)
        {
            try
            {
                // Prefer Location.Point (for point-based elements)
                if (element.Location is LocationPoint lp)
                {
                    // Point-based elements use their insertion point directly.
                    return lp.Point;
                }

                // Use Location.Curve midpoint (for line/curve-based elements)
                if (element.Location is LocationCurve lc && lc.Curve != null)
                {
                    // With normalized set to true, 0.5 is the middle of the curve's parameter
                    // range, which is the midpoint for a line.
                    return lc.Curve.Evaluate(0.5, true);
                }

                // Fallback to bounding box center
                var bbox = element.get_BoundingBox(null);
                if (bbox != null)
                {
                    // The center is the average of the two corners; for example, Min (0,0,0) and
                    // Max (4,2,10) give (2,1,5).
                    return (bbox.Min + bbox.Max) * 0.5;
                }
            }
            catch
            {
                // Return null on center point acquisition failure
            }

            return null;
        }

        /// <summary>
        /// Get element level elevation
        /// </summary>
        private static double? GetElementLevelElevation(Document doc, Element element)
        {
            try
            {
                ElementId levelId = element.LevelId;
                // Elements without a level return null here, and GetSpaceInfo then tests only the
                // center point.
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    Level level = doc.GetElement(levelId) as Level;
                    if (level != null)
                    {
                        return level.Elevation;
                    }
                }
            }
            catch
            {
                // Return null on level acquisition failure
            }

            return null;
        }
        #endregion
    }
}
