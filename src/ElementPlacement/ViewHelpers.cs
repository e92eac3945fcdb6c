using System.Linq;
using App.Resources;

namespace ElementPlacement
{
    // =============================================================
    //  Creates, on demand, a single named 3D view inside the active
    //  Revit document. The view is the rehost's "inspection window":
    //  a section box, temporary isolation and temporary hides are
    //  applied to it.
    //
    //  Only view state and this disposable view are touched; no
    //  model element is modified.
    // =============================================================
    public static class ViewHelpers
    {
        public const string ProductTitle = "PELBEZA — Rehost";
        /// <summary>
        /// Revit's internal length unit is the foot, so settings in millimetres are divided by
        /// this. For example, 600 mm / 304.8 ≈ 1.97 ft.
        /// </summary>
        private const double FT_TO_MM = 304.8;

        // Looks up the rehost view by exact name; templates are skipped.
        public static Autodesk.Revit.DB.View3D FindFirst3DView(Autodesk.Revit.DB.Document doc)
        {
            // Any collector failure is reported as "no view", and GetOrCreate3DView then tries to
            // create one.
            try
            {
                return new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View3D))
                    .Cast<Autodesk.Revit.DB.View3D>()
                    .FirstOrDefault(v => v != null
                        && !v.IsTemplate
                        && string.Equals(v.Name, StringTable.StringAt392(), System.StringComparison.Ordinal));
            }
            catch { return null; }
        }

        // Looks up the named rehost view; if absent, creates a fresh
        // isometric one from the first 3D view family type. Returns null
        // if no such type exists or creation fails.
        public static Autodesk.Revit.DB.View3D GetOrCreate3DView(Autodesk.Revit.DB.Document doc)
        {
            Autodesk.Revit.DB.View3D existing = FindFirst3DView(doc);
            if (existing != null) return existing;

            try
            {
                Autodesk.Revit.DB.ViewFamilyType vft = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType))
                    .Cast<Autodesk.Revit.DB.ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional);
                // Without a 3D view family type no view can be made; the caller reports this as a
                // label.
                if (vft == null) return null;

                Autodesk.Revit.DB.View3D v3 = Autodesk.Revit.DB.View3D.CreateIsometric(doc, vft.Id);
                if (v3 == null) return null;

                // If renaming fails, the view keeps an auto-numbered name. FindFirst3DView will
                // not match it, so the next call creates another view.
                try { v3.Name = StringTable.StringAt392(); } catch { /* duplicate name → keep auto-number */ }
                try { v3.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine; } catch { }
                return v3;
            }
            catch { return null; }
        }

        // Apply a rehost preview to the named 3D view:
        //   1. Section box hugging the placements + clearance
        //   2. Temporary isolation of the relevant categories
        //   3. Other linked-model instances temporarily hidden
        //   4. Optionally the floor category temporarily hidden
        public static PendingRecord ShowRehostView(
            Autodesk.Revit.DB.Document doc,
            RehostPlan project,
            ElementSet2 family,
            ReportSettings settings)
        {
            PendingRecord info = new PendingRecord();
            // When there are no items, the method returns before any view is created or changed.
            if (doc == null || project == null || family == null || family.ItemCount == 0)
            {
                info.Label = StringTable.GetString3044();
                return info;
            }
            // Defaults replace null settings so the reads below cannot throw.
            if (settings == null) settings = new ReportSettings();

            // Creating the view and setting its section box modify the document, which Revit
            // permits only inside an open transaction.
            Autodesk.Revit.DB.View3D v3 = GetOrCreate3DView(doc);
            if (v3 == null)
            {
                info.Label = StringTable.GetString3045();
                return info;
            }
            // The view id is recorded before any view change, so the caller gets it even when
            // later steps fail.
            info.SourceId = v3.Id;

            // ---- Section box around the rehost region ----
            try
            {
                // SearchRadius becomes the horizontal clearance and Margin the vertical one.
                Autodesk.Revit.DB.BoundingBoxXYZ box = ComputeSectionBox(
                    family,
                    settings.SearchRadius / FT_TO_MM,
                    settings.Margin / FT_TO_MM);
                if (box != null)
                {
                    v3.SetSectionBox(box);
                    v3.IsSectionBoxActive = true;
                    info.IsEnabled = true;
                }
            }
            catch { info.IsEnabled = false; }

            // ---- Clear any existing temp hide / isolate state first ----
            try
            {
                // Without this, temporary hides left by an earlier preview would stay in effect
                // alongside this one.
                if (v3.IsTemporaryHideIsolateActive())
                {
                    v3.DisableTemporaryViewMode(Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate);
                }
            }
            catch { }

            // ---- Isolation ----
            if (settings.UseHostFace)
            {
                try
                {
                    System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> isolateIds
                        = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();
                    if (family.Stamp != 0L)
                    {
                        AddId(isolateIds, ElementSelection.ToElementId(family.Stamp));
                    }
                    else
                    {
                        // Walls mode isolates walls; every other mode isolates ceilings.
                        AddCategory(doc, isolateIds,
                            project.Mode == PELBEZA.Models.RehostMode.Walls
                                ? Autodesk.Revit.DB.BuiltInCategory.OST_Walls
                                : Autodesk.Revit.DB.BuiltInCategory.OST_Ceilings);
                    }
                    // The links category is always included, so linked geometry stays visible
                    // inside the isolation.
                    AddCategory(doc, isolateIds, Autodesk.Revit.DB.BuiltInCategory.OST_RvtLinks);
                    foreach (PlacementRequest request in family.Items)
                    {
                        AddId(isolateIds, ElementSelection.ToElementId(request.HostElementId));
                    }
                    // Isolation is applied only with a non-empty list; otherwise the flag stays
                    // unset.
                    if (isolateIds.Count > 0)
                    {
                        v3.IsolateCategoriesTemporary(isolateIds);
                        info.IsHidden = true;
                    }

                    // Hide every linked-model instance except the source link.
                    try
                    {
                        // This has its own try, so a failure here does not clear the isolation
                        // flag already set.
                        System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> hideLinkIds
                            = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                                .OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance))
                                .Cast<Autodesk.Revit.DB.RevitLinkInstance>()
                                .Where(link => !(ElementSelection.ToIdValue(link.Id) == ElementSelection.ToIdValue(family.SourceId)))
                                .Where(link =>
                                {
                                    // A link that throws here counts as not hideable and stays
                                    // shown.
                                    try { return link.CanBeHidden(v3); }
                                    catch { return false; }
                                })
                                .Select(link => link.Id)
                                .ToList();
                        if (hideLinkIds.Count > 0)
                        {
                            v3.HideElementsTemporary(hideLinkIds);
                        }
                    }
                    catch { }
                }
                catch { info.IsHidden = false; }
            }

            // Optionally hide the floor category in the view.
            if (settings.IsVerbose)
            {
                try
                {
                    Autodesk.Revit.DB.Category floorCat = TryGetCategory(doc, Autodesk.Revit.DB.BuiltInCategory.OST_Floors);
                    // Only a category the view reports as hideable is hidden; otherwise IsLocked
                    // stays unset.
                    if (floorCat != null && v3.CanCategoryBeHidden(floorCat.Id))
                    {
                        v3.HideCategoryTemporary(floorCat.Id);
                        info.IsLocked = true;
                    }
                }
                catch { info.IsLocked = false; }
            }

            info.Level = family.ItemCount;
            info.IsSelected = true;
            return info;
        }

        // Build a section-box bounding box that hugs the given placements.
        // The dominant world axis of the first available normal gets
        // verticalFt clearance; the other two axes get horizontalFt.
        public static Autodesk.Revit.DB.BoundingBoxXYZ ComputeSectionBox(
            ElementSet2 family, double horizontalFt, double verticalFt)
        {
            // These sentinels let the first point set both bounds. The count guard below keeps
            // them from reaching the box.
            double mnX = double.MaxValue, mnY = double.MaxValue, mnZ = double.MaxValue;
            double mxX = double.MinValue, mxY = double.MinValue, mxZ = double.MinValue;
            int count = 0;
            foreach (PlacementRequest a in family.Items)
            {
                Autodesk.Revit.DB.XYZ[] endpts = new Autodesk.Revit.DB.XYZ[] {
                    a.FacingDirection, a.Location
                };
                foreach (Autodesk.Revit.DB.XYZ pt in endpts)
                {
                    if (pt == null) continue;
                    if (pt.X < mnX) mnX = pt.X;
                    if (pt.Y < mnY) mnY = pt.Y;
                    if (pt.Z < mnZ) mnZ = pt.Z;
                    if (pt.X > mxX) mxX = pt.X;
                    if (pt.Y > mxY) mxY = pt.Y;
                    if (pt.Z > mxZ) mxZ = pt.Z;
                    count++;
                }
            }
            // A null result means no placement gave a point. The caller then leaves the section
            // box untouched and the flag unset.
            if (count == 0) return null;

            // Only the first non-null normal across all placements decides the axes. Later
            // placements facing another way do not change the clearances.
            Autodesk.Revit.DB.XYZ dir = family.Items.Select(a => a.Normal)
                .FirstOrDefault(d => d != null)
                ?? Autodesk.Revit.DB.XYZ.BasisZ;
            double absX = System.Math.Abs(dir.X);
            double absY = System.Math.Abs(dir.Y);
            double absZ = System.Math.Abs(dir.Z);

            // Per-axis clearance: dominant axis keeps the vertical clearance;
            // the other two axes use the horizontal clearance.
            int dominantAxis = (absZ >= absX && absZ >= absY) ? 2 : (absX >= absY ? 0 : 1);
            double cxFt = dominantAxis == 0 ? verticalFt : horizontalFt;
            double cyFt = dominantAxis == 1 ? verticalFt : horizontalFt;
            double czFt = dominantAxis == 2 ? verticalFt : horizontalFt;

            // Worked example with points from (0,0,0) to (10,5,3), horizontal 2 and vertical 1, Z
            // dominant: Min (-2,-2,-1), Max (12,7,4). The identity transform keeps Min and Max in
            // model coordinates.
            return new Autodesk.Revit.DB.BoundingBoxXYZ
            {
                Transform = Autodesk.Revit.DB.Transform.Identity,
                Min = new Autodesk.Revit.DB.XYZ(mnX - cxFt, mnY - cyFt, mnZ - czFt),
                Max = new Autodesk.Revit.DB.XYZ(mxX + cxFt, mxY + cyFt, mxZ + czFt)
            };
        }

        // Clear-state reverser: deletes a stray secondary view, then disables
        // temporary hide/isolate on the rehost view, switches its section box
        // off and deletes it. Returns true when there was nothing to clear or
        // the view was deleted; false when deletion failed.
        public static bool ResetView(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // The secondary view is matched by its own name. Failures are ignored so the main
                // view is still cleared.
                Autodesk.Revit.DB.View3D stray = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View3D))
                    .Cast<Autodesk.Revit.DB.View3D>()
                    .FirstOrDefault(v => v != null
                        && !v.IsTemplate
                        && string.Equals(v.Name, StringTable.GetString3026(), System.StringComparison.Ordinal));
                if (stray != null) doc.Delete(stray.Id);
            }
            catch { }

            Autodesk.Revit.DB.View3D target = FindFirst3DView(doc);
            // Having nothing to clear counts as success.
            if (target == null) return true;
            // Each step is guarded separately, so one failure does not stop the deletion.
            try
            {
                if (target.IsTemporaryHideIsolateActive())
                    target.DisableTemporaryViewMode(Autodesk.Revit.DB.TemporaryViewMode.TemporaryHideIsolate);
            }
            catch { }
            try { target.IsSectionBoxActive = false; } catch { }
            // The return value reflects only whether the deletion succeeded.
            try { doc.Delete(target.Id); return true; }
            catch { return false; }
        }

        // Adds the category's id when the category resolves in this document.
        private static void AddCategory(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids,
            Autodesk.Revit.DB.BuiltInCategory bic)
        {
            Autodesk.Revit.DB.Category cat = TryGetCategory(doc, bic);
            if (cat != null) AddId(ids, cat.Id);
        }

        // Adds a valid id once, comparing ids by their numeric value.
        private static void AddId(
            System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids,
            Autodesk.Revit.DB.ElementId eid)
        {
            // Null and invalid ids are dropped. Duplicates are detected by numeric value rather
            // than by instance.
            if (eid == null || eid == Autodesk.Revit.DB.ElementId.InvalidElementId) return;
            foreach (Autodesk.Revit.DB.ElementId existing in ids)
            {
                if (ElementSelection.ToIdValue(existing) == ElementSelection.ToIdValue(eid)) return;
            }
            ids.Add(eid);
        }

        // Category.GetCategory wrapped so a failing lookup yields null.
        private static Autodesk.Revit.DB.Category TryGetCategory(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.BuiltInCategory bic)
        {
            try { return Autodesk.Revit.DB.Category.GetCategory(doc, bic); }
            catch { return null; }
        }
    }
}
