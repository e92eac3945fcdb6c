/*
 * Finds the horizontal sweeps of basic wall types, and the standalone wall sweep elements, in a
 * Revit model, measures them against their host walls, and rebuilds the chosen ones as thin
 * separate walls. BuildRows first collects swept types and their walls as SkirtingHost records. It
 * then makes one SkirtingRow per type sweep or per sweep element type, fills each row's per-wall
 * plans with SkirtingPiece measurements taken from the sweep solids or estimated from the profile
 * family, and summarizes the row. ApplySweeps takes those rows, can move hosts back, and creates
 * and mitres the new walls in one transaction. A second transaction removes the sweeps from the
 * types or deletes the sweep elements, and deletes again any wall whose conversion cannot be
 * completed. Both transactions sit in one transaction group, so a failed commit of either rolls
 * back everything.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using Alignment;
using App.Resources;
using Autodesk.Revit.DB;
using ElementPlacement;
using PELBEZA.Models;

#endregion

namespace WallSplitting
{
  /// <summary>
  /// Collects the skirting sweeps of a model into rows and rebuilds chosen rows as separate walls.
  /// </summary>
  public static class SkirtingRowBuilder
  {
    /// <summary>
    /// A piece counts as touching a host end when it stops within its own lateral reach plus this
    /// 25 mm of that end; see MeasurePiece.
    /// </summary>
    private static readonly double EndTolerance = Geometry2D.MmToFeet(25d);
    /// <summary>
    /// New wall curves shorter than 20 mm are rejected rather than passed to Wall.Create, and the
    /// piece is counted as too short.
    /// </summary>
    private static readonly double MinimumCurveLength = Geometry2D.MmToFeet(20d);
    /// <summary>
    /// A sweep counts as skirting only when it sits no more than 300 mm up and is no taller than
    /// that. The same value is printed in the row note.
    /// </summary>
    private static readonly double SkirtingHeightLimit = Geometry2D.MmToFeet(300d);
    /// <summary>
    /// Largest gap along the host, 5 mm, at which two measured pieces on the same line are still
    /// joined into one.
    /// </summary>
    private static readonly double MergeGap = Geometry2D.MmToFeet(5d);
    /// <summary>
    /// A piece whose inner edge reaches past the host face by more than half a millimetre counts as
    /// overlapping. This drives the overlap note and, in the AsTheSweepWas fit, the embed join.
    /// </summary>
    private static readonly double OverlapTolerance = Geometry2D.MmToFeet(0.5);

    #region Rows

    /// <summary>
    /// Returns an empty list for a null document. A null report is replaced by a local one, so
    /// counters can be written without checks. With no walls selected, every swept wall is a
    /// selected host. With a selection, only types carried by a selected wall are scanned, but
    /// every wall of such a type is still collected and marked unselected when it was not picked,
    /// because removing a sweep from a type affects all of its walls.
    /// </summary>
    public static List<SkirtingRow> BuildRows(Document doc, IList<Wall> selectedWalls, SkirtingReport report)
    {
      List<SkirtingRow> rows = new List<SkirtingRow>();
      if(doc == null)
      {
        return rows;
      }
      if(report == null)
      {
        report = new SkirtingReport();
      }

      // Selected wall ids are kept as integer values. Nulls in the selection are skipped, and an
      // empty set means there is no selection.
      HashSet<long> selectedIds = new HashSet<long>();
      if(selectedWalls != null)
      {
        foreach(Wall wall in selectedWalls)
        {
          if(wall != null)
          {
            selectedIds.Add(ElementSelection.ToIdValue(wall.Id));
          }
        }
      }
      bool hasSelection = selectedIds.Count > 0;

      Dictionary<string, SkirtingRow> rowsByKey = new Dictionary<string, SkirtingRow>();
      Dictionary<long, WallType> sweptTypes = new Dictionary<long, WallType>();
      // Only basic wall types with at least one sweep of kind Sweep are kept. Curtain and stacked
      // kinds, and types that carry only reveals, drop out here.
      foreach(WallType wallType in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
      {
        if(!IsBasicWallType(wallType))
        {
          continue;
        }
        IList<WallSweepInfo> sweeps = GetTypeSweeps(wallType);
        if(sweeps != null && sweeps.Count != 0)
        {
          sweptTypes[ElementSelection.ToIdValue(wallType.Id)] = wallType;
        }
      }

      Dictionary<long, SkirtingHost> hosts = new Dictionary<long, SkirtingHost>();
      Dictionary<long, List<SkirtingHost>> hostsByType = new Dictionary<long, List<SkirtingHost>>();
      bool workshared;
      // IsWorkshared is read with a guard. When it throws, the model is treated as not workshared
      // and no ownership or workset checks run.
      try
      {
        workshared = doc.IsWorkshared;
      }
      catch
      {
        workshared = false;
      }

      foreach(Wall wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
      {
        if(wall == null || wall.WallType == null)
        {
          continue;
        }
        long typeKey = ElementSelection.ToIdValue(wall.WallType.Id);
        if(!sweptTypes.ContainsKey(typeKey))
        {
          continue;
        }
        // With a selection, walls whose type no selected wall shares are skipped entirely.
        // SelectionHasType walks the whole selection for each wall.
        if(hasSelection && !SelectionHasType(selectedWalls, typeKey))
        {
          continue;
        }
        // Each collected wall gets exactly one SkirtingHost, stored by wall id. Every row of its
        // type shares that object, so a host's problem, faces and moves are the same for all of
        // them.
        SkirtingHost host = CreateHost(doc, wall, workshared, hasSelection, selectedIds);
        hosts[ElementSelection.ToIdValue(wall.Id)] = host;
        if(!hostsByType.TryGetValue(typeKey, out List<SkirtingHost> typeHosts))
        {
          typeHosts = new List<SkirtingHost>();
          hostsByType[typeKey] = typeHosts;
        }
        typeHosts.Add(host);
      }

      // Types without any collected wall produce no rows. This happens when the selection excludes
      // the type or when the type has no placed walls.
      foreach(KeyValuePair<long, WallType> pair in sweptTypes)
      {
        if(!hostsByType.TryGetValue(pair.Key, out List<SkirtingHost> typeHosts))
        {
          continue;
        }
        WallType wallType = pair.Value;
        foreach(WallSweepInfo sweep in GetTypeSweeps(wallType))
        {
          // Vertical sweeps are skipped, so only horizontal runs become rows. An IsVertical that
          // throws counts as horizontal.
          if(sweep == null || IsVerticalSweep(sweep))
          {
            continue;
          }
          // One row per type sweep, identified by the sweep's Id within the compound structure,
          // with one plan per collected wall of the type.
          SkirtingRow row = new SkirtingRow
          {
            HostTypeId = wallType.Id,
            HostTypeName = wallType.Name,
            SweepIndex = sweep.Id,
            IsInstanceSweep = false
          };
          FillProfileAndMaterial(doc, row, sweep.ProfileId, sweep.MaterialId);
          // IsCutByInserts reads as true when it cannot be read, so an unreadable flag neither
          // adds the not-cut note nor stops the row from being included.
          row.CutByInserts = IsCutByInserts(sweep);
          row.SweepText = DescribeSweep(doc, row, sweep);
          foreach(SkirtingHost host in typeHosts)
          {
            row.Plans.Add(new SkirtingWallPlan { Host = host });
          }
          // In a workshared model, a type element owned by another user blocks every row of that
          // type, since converting means editing the type's compound structure.
          if(workshared)
          {
            CheckTypeOwnership(doc, wallType.Id, row);
          }
          // The key joins the type id value and the sweep Id with a separator. For example, type
          // 1234 and sweep 2 give 1234, the separator, then 2. Fixed sweep elements found later
          // are matched to this row through the same key.
          rowsByKey[pair.Key.ToString() + StringTable.CachedString990() + sweep.Id.ToString()] = row;
          rows.Add(row);
        }
      }

      // instanceRows groups non-fixed sweep elements by their element type. profileSizes caches
      // measured profile family sizes by family id, including null for families that could not be
      // measured, so each family is opened at most once per call.
      Dictionary<long, SkirtingRow> instanceRows = new Dictionary<long, SkirtingRow>();
      Dictionary<long, double[]> profileSizes = new Dictionary<long, double[]>();
      // Every WallSweep element is read. Reveals, vertical sweeps, elements whose info or hosts
      // cannot be read, and elements without hosts are skipped.
      foreach(WallSweep wallSweep in new FilteredElementCollector(doc).OfClass(typeof(WallSweep)).Cast<WallSweep>())
      {
        if(wallSweep == null)
        {
          continue;
        }
        WallSweepInfo info;
        try
        {
          info = wallSweep.GetWallSweepInfo();
        }
        catch
        {
          continue;
        }
        if(info == null || info.WallSweepType != WallSweepType.Sweep || IsVerticalSweep(info))
        {
          continue;
        }
        IList<ElementId> hostIds;
        try
        {
          hostIds = wallSweep.GetHostIds();
        }
        catch
        {
          continue;
        }
        if(hostIds == null || hostIds.Count == 0)
        {
          continue;
        }

        // A fixed sweep element is matched to a type row through its first host's type id and its
        // sweep Id, and its solids become the measured pieces of that host's plan. Fixed sweeps on
        // walls that were not collected, or with no matching row, are ignored.
        if(info.IsFixed)
        {
          if(!hosts.TryGetValue(ElementSelection.ToIdValue(hostIds[0]), out SkirtingHost fixedHost))
          {
            continue;
          }
          if(!rowsByKey.TryGetValue(ElementSelection.ToIdValue(fixedHost.TypeId).ToString() + StringTable.CachedString990() + info.Id.ToString(), out SkirtingRow fixedRow))
          {
            continue;
          }
          // The plan is found by host reference. This works because each wall has a single
          // SkirtingHost object in hosts.
          SkirtingWallPlan fixedPlan = fixedRow.Plans.FirstOrDefault(p => p.Host == fixedHost);
          if(fixedPlan != null)
          {
            AddFixedSweepPieces(wallSweep, fixedPlan, fixedHost, report);
          }
          continue;
        }

        // Non-fixed sweeps are grouped by element type into one instance row, with SweepIndex -1.
        // Profile and material come from that element type's parameters rather than from a
        // compound structure.
        long sweepTypeKey = ElementSelection.ToIdValue(wallSweep.GetTypeId());
        if(!instanceRows.TryGetValue(sweepTypeKey, out SkirtingRow instanceRow))
        {
          ElementType sweepType = doc.GetElement(wallSweep.GetTypeId()) as ElementType;
          instanceRow = new SkirtingRow
          {
            HostTypeId = wallSweep.GetTypeId(),
            HostTypeName = StringTable.GetString3310() + (sweepType != null ? sweepType.Name : StringTable.CachedString991()),
            SweepIndex = -1,
            IsInstanceSweep = true
          };
          FillProfileAndMaterial(doc, instanceRow,
              GetElementIdParameter(sweepType, BuiltInParameter.WALL_SWEEP_PROFILE_PARAM),
              GetElementIdParameter(sweepType, BuiltInParameter.MATERIAL_ID_PARAM));
          instanceRow.CutByInserts = IsCutByInserts(info);
          instanceRow.SweepText = DescribeSweep(doc, instanceRow, info);
          instanceRows[sweepTypeKey] = instanceRow;
          rows.Add(instanceRow);
        }
        // Every sweep element of the group is recorded, so ApplySweeps can delete them all once
        // the row has been converted.
        instanceRow.InstanceSweepIds.Add(wallSweep.Id);

        List<SkirtingHost> sweepHosts = new List<SkirtingHost>();
        foreach(ElementId hostId in hostIds)
        {
          // A wall carrying only instance sweeps has not been collected yet. With a selection,
          // an unselected wall is added here with Selected false, as in type rows.
          if(!hosts.TryGetValue(ElementSelection.ToIdValue(hostId), out SkirtingHost sweepHost))
          {
            Wall hostWall = doc.GetElement(hostId) as Wall;
            if(hostWall == null)
            {
              continue;
            }
            sweepHost = CreateHost(doc, hostWall, workshared, hasSelection, selectedIds);
            hosts[ElementSelection.ToIdValue(hostId)] = sweepHost;
          }
          sweepHosts.Add(sweepHost);
        }
        if(sweepHosts.Count == 0)
        {
          continue;
        }

        // Plans are reused across sweep elements of the same type. A wall that carries several of
        // them gathers all their pieces in one plan, and those pieces are merged there.
        List<SkirtingWallPlan> plans = new List<SkirtingWallPlan>();
        foreach(SkirtingHost planHost in sweepHosts)
        {
          SkirtingWallPlan plan = instanceRow.Plans.FirstOrDefault(p => p.Host == planHost);
          if(plan == null)
          {
            plan = new SkirtingWallPlan { Host = planHost };
            instanceRow.Plans.Add(plan);
          }
          plans.Add(plan);
        }
        // Each solid of this sweep goes to whichever of these hosts lies nearest to it.
        AddInstanceSweepPieces(wallSweep, plans, report);
      }

      // The list of wall type choices is gathered once and shared by every row.
      List<SkirtingTypeChoice> typeChoices = CollectTypeChoices(doc);
      foreach(SkirtingRow row in rows)
      {
        foreach(SkirtingWallPlan plan in row.Plans)
        {
          // Hosts with a problem are left alone, and plans that already hold measured pieces need
          // no estimate.
          if(plan.Host.Problem != null || plan.Pieces.Count > 0)
          {
            continue;
          }
          // Only type sweeps can be estimated, because an instance row has no WallSweepInfo to
          // read a profile and position from. Any plan left without pieces is marked unmeasured
          // and counted in the report.
          if(!row.IsInstanceSweep)
          {
            WallType wallType = doc.GetElement(row.HostTypeId) as WallType;
            WallSweepInfo sweep = wallType != null
                ? GetTypeSweeps(wallType).FirstOrDefault(s => s != null && s.Id == row.SweepIndex)
                : null;
            if(sweep != null && EstimatePieceFromProfile(doc, sweep, plan, profileSizes))
            {
              report.PiecesEstimated++;
              continue;
            }
          }
          plan.Problem = StringTable.GetString3311();
          report.HostsUnmeasured++;
        }
        SummarizeRow(doc, row, typeChoices, hasSelection, report);
      }

      // Rows are ordered by host type name, ignoring case, with ties broken by sweep index.
      // Instance rows, with index -1, therefore precede type rows of the same name.
      rows.Sort((x, y) =>
      {
        int byName = string.Compare(x.HostTypeName, y.HostTypeName, StringComparison.OrdinalIgnoreCase);
        return byName == 0 ? x.SweepIndex.CompareTo(y.SweepIndex) : byName;
      });
      return rows;
    }

    /// <summary>
    /// True when any non-null selected wall has the given type id value. The caller only reaches
    /// this with a non-empty selection.
    /// </summary>
    private static bool SelectionHasType(IList<Wall> selectedWalls, long typeKey)
    {
      foreach(Wall wall in selectedWalls)
      {
        if(wall != null && wall.WallType != null && ElementSelection.ToIdValue(wall.WallType.Id) == typeKey)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Checks for the basic kind, treating a null type or an exception as not basic.
    /// </summary>
    private static bool IsBasicWallType(WallType wallType)
    {
      try
      {
        return wallType != null && wallType.Kind == WallKind.Basic;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Returns the type's sweeps of kind Sweep, both vertical and horizontal. When the type has no
    /// compound structure or reading fails, an empty list comes back, so callers can enumerate the
    /// result without null checks.
    /// </summary>
    private static IList<WallSweepInfo> GetTypeSweeps(WallType wallType)
    {
      try
      {
        CompoundStructure structure = wallType.GetCompoundStructure();
        if(structure == null)
        {
          return new List<WallSweepInfo>();
        }
        return structure.GetWallSweepsInfo(WallSweepType.Sweep) ?? new List<WallSweepInfo>();
      }
      catch
      {
        return new List<WallSweepInfo>();
      }
    }

    private static bool IsVerticalSweep(WallSweepInfo sweep)
    {
      try
      {
        return sweep.IsVertical;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// A cut-by-inserts flag that cannot be read counts as cut.
    /// </summary>
    private static bool IsCutByInserts(WallSweepInfo sweep)
    {
      try
      {
        return sweep.IsCutByInserts;
      }
      catch
      {
        return true;
      }
    }

    /// <summary>
    /// Reads an ElementId parameter of an element type. It returns InvalidElementId for a null
    /// type, a missing parameter, a parameter of another storage type or any exception.
    /// </summary>
    private static ElementId GetElementIdParameter(ElementType type, BuiltInParameter parameterId)
    {
      if(type == null)
      {
        return ElementId.InvalidElementId;
      }
      try
      {
        Parameter parameter = type.get_Parameter(parameterId);
        if(parameter == null || parameter.StorageType != StorageType.ElementId)
        {
          return ElementId.InvalidElementId;
        }
        return parameter.AsElementId() ?? ElementId.InvalidElementId;
      }
      catch
      {
        return ElementId.InvalidElementId;
      }
    }

    /// <summary>
    /// Sets the row's profile label and material. A profile family symbol shows as family name,
    /// separator, type name, or just the type name when the family name is empty or equal to it.
    /// Any other element falls back to its own name, and otherwise the default text stays. A null
    /// material id becomes InvalidElementId, and an id that resolves to no material keeps the
    /// default name.
    /// </summary>
    private static void FillProfileAndMaterial(Document doc, SkirtingRow row, ElementId profileId, ElementId materialId)
    {
      row.ProfileName = StringTable.GetString3312();
      if(profileId != null && profileId != ElementId.InvalidElementId)
      {
        FamilySymbol profile = doc.GetElement(profileId) as FamilySymbol;
        if(profile != null)
        {
          string familyName = profile.Family != null ? profile.Family.Name : StringTable.DefaultText();
          row.ProfileName = string.IsNullOrEmpty(familyName) || familyName == profile.Name
              ? profile.Name
              : familyName + StringTable.CachedString983() + profile.Name;
        }
        else
        {
          Element element = doc.GetElement(profileId);
          if(element != null)
          {
            row.ProfileName = element.Name;
          }
        }
      }

      row.MaterialId = materialId ?? ElementId.InvalidElementId;
      row.MaterialName = StringTable.DefaultText();
      if(row.MaterialId != ElementId.InvalidElementId)
      {
        Material material = doc.GetElement(row.MaterialId) as Material;
        if(material != null)
        {
          row.MaterialName = material.Name;
        }
      }
    }

    /// <summary>
    /// Builds the row's description from profile, material, side and position, joined by a
    /// separator. Side and position keep the default text when WallSide or the distance cannot be
    /// read, and are left out when their text is empty. The distance is shown as an absolute value
    /// in document units.
    /// </summary>
    private static string DescribeSweep(Document doc, SkirtingRow row, WallSweepInfo sweep)
    {
      string side = StringTable.DefaultText();
      try
      {
        side = sweep.WallSide == WallSide.Exterior ? StringTable.GetString3314() : StringTable.GetString3313();
      }
      catch
      {
      }

      string position = StringTable.DefaultText();
      try
      {
        position = (sweep.DistanceMeasuredFrom == DistanceMeasuredFrom.Base ? StringTable.GetString3316() : StringTable.GetString3315())
            + FormatLength(doc, Math.Abs(sweep.Distance));
      }
      catch
      {
      }

      List<string> parts = new List<string> { row.ProfileName };
      if(!string.IsNullOrEmpty(row.MaterialName))
      {
        parts.Add(row.MaterialName);
      }
      if(side.Length > 0)
      {
        parts.Add(side);
      }
      if(position.Length > 0)
      {
        parts.Add(position);
      }
      return string.Join(StringTable.CachedString716(), parts);
    }

    /// <summary>
    /// Marks the row blocked, with an ownership note, when the type element is owned by another
    /// user. The owner name is optional, and any worksharing exception leaves the row unblocked.
    /// </summary>
    private static void CheckTypeOwnership(Document doc, ElementId typeId, SkirtingRow row)
    {
      try
      {
        if(WorksharingUtils.GetCheckoutStatus(doc, typeId) != CheckoutStatus.OwnedByOtherUser)
        {
          return;
        }
        string owner = StringTable.DefaultText();
        try
        {
          owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, typeId).Owner;
        }
        catch
        {
        }
        row.Blocked = true;
        row.Note = StringTable.GetString3317() + (string.IsNullOrEmpty(owner) ? StringTable.CachedString1962() : owner) + StringTable.GetString3318();
      }
      catch
      {
      }
    }

    #endregion

    #region Hosts

    /// <summary>
    /// Builds the record for one wall: its location curve, base level, edit limits, workset,
    /// phases, end joins and face distances. Only bound lines and arcs are usable curves. A level
    /// problem is written only when no problem exists yet, while the stacked, design option,
    /// cross-section and ownership checks overwrite any earlier message, so the last failing one of
    /// those is reported. Retypable is cleared for stacked members, group members and walls owned
    /// by another user.
    /// </summary>
    private static SkirtingHost CreateHost(Document doc, Wall wall, bool workshared, bool hasSelection, HashSet<long> selectedIds)
    {
      SkirtingHost host = new SkirtingHost { HostId = wall.Id, TypeId = wall.WallType.Id };
      // With no selection, every host counts as selected.
      host.Selected = !hasSelection || selectedIds.Contains(ElementSelection.ToIdValue(wall.Id));

      LocationCurve location = wall.Location as LocationCurve;
      host.Curve = location != null ? location.Curve : null;
      if(host.Curve == null || !host.Curve.IsBound)
      {
        host.Problem = StringTable.GetString3319();
      }
      else if(host.Curve is Line)
      {
        host.IsLine = true;
      }
      else if(host.Curve is Arc)
      {
        host.IsLine = false;
      }
      else
      {
        host.Problem = StringTable.GetString3320();
      }

      // LevelZ is the level's project elevation. ApplySweeps uses it to turn a piece's absolute
      // bottom into an offset from this level.
      try
      {
        Parameter baseLevel = wall.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT);
        Level level = baseLevel != null ? doc.GetElement(baseLevel.AsElementId()) as Level : null;
        if(level == null)
        {
          if(host.Problem == null)
          {
            host.Problem = StringTable.GetString3321();
          }
        }
        else
        {
          host.LevelId = level.Id;
          host.LevelZ = level.ProjectElevation;
        }
      }
      catch
      {
        if(host.Problem == null)
        {
          host.Problem = StringTable.GetString3322();
        }
      }

      try
      {
        if(wall.IsStackedWallMember)
        {
          host.Problem = StringTable.GetString3323();
          host.Retypable = false;
        }
      }
      catch
      {
      }
      try
      {
        if(wall.DesignOption != null)
        {
          host.Problem = StringTable.GetString3324();
        }
      }
      catch
      {
      }
      try
      {
        if(wall.CrossSection != WallCrossSection.Vertical)
        {
          host.Problem = StringTable.GetString3325();
        }
      }
      catch
      {
      }
      try
      {
        // A wall belongs to a group when its GroupId is a valid id. Such walls cannot be retyped.
        host.IsGroupMember = wall.GroupId != null && wall.GroupId != ElementId.InvalidElementId;
      }
      catch
      {
      }
      try
      {
        host.Pinned = wall.Pinned;
      }
      catch
      {
      }
      if(host.IsGroupMember)
      {
        host.Retypable = false;
      }

      // Workset ids are read only in workshared models, with -1 meaning none. ApplySweeps copies
      // only non-negative values to the new walls.
      if(workshared)
      {
        try
        {
          host.WorksetId = wall.WorksetId != null ? wall.WorksetId.IntegerValue : -1;
        }
        catch
        {
          host.WorksetId = -1;
        }
        try
        {
          if(WorksharingUtils.GetCheckoutStatus(doc, wall.Id) == CheckoutStatus.OwnedByOtherUser)
          {
            string owner = StringTable.DefaultText();
            try
            {
              owner = WorksharingUtils.GetWorksharingTooltipInfo(doc, wall.Id).Owner;
            }
            catch
            {
            }
            host.Problem = StringTable.GetString3326() + (string.IsNullOrEmpty(owner) ? StringTable.CachedString1962() : owner);
            host.Retypable = false;
          }
        }
        catch
        {
        }
      }

      // The created and demolished phases are copied to the new walls later. A missing parameter
      // leaves the field as SkirtingHost initialises it.
      try
      {
        Parameter phaseCreated = wall.get_Parameter(BuiltInParameter.PHASE_CREATED);
        if(phaseCreated != null)
        {
          host.PhaseCreatedId = phaseCreated.AsElementId() ?? ElementId.InvalidElementId;
        }
      }
      catch
      {
      }
      try
      {
        Parameter phaseDemolished = wall.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
        if(phaseDemolished != null)
        {
          host.PhaseDemolishedId = phaseDemolished.AsElementId() ?? ElementId.InvalidElementId;
        }
      }
      catch
      {
      }

      // End 0 and end 1 of the location curve. Only other walls are recorded, and ApplySweeps
      // turns their ids into neighbour orders for corner stitching.
      if(location != null)
      {
        try
        {
          foreach(Element joined in location.get_ElementsAtJoin(0))
          {
            if(joined is Wall && joined.Id != wall.Id)
            {
              host.JoinedAtStart.Add(joined.Id);
            }
          }
        }
        catch
        {
        }
        try
        {
          foreach(Element joined in location.get_ElementsAtJoin(1))
          {
            if(joined is Wall && joined.Id != wall.Id)
            {
              host.JoinedAtEnd.Add(joined.Id);
            }
          }
        }
        catch
        {
        }
      }

      // Face distances are measured for any host that has a curve, even one that already has a
      // problem.
      if(host.Curve != null)
      {
        MeasureFaces(wall, host);
      }
      return host;
    }

    /// <summary>
    /// Distance from the location line to the faces on the left and right of the curve direction.
    /// </summary>
    private static void MeasureFaces(Wall wall, SkirtingHost host)
    {
      // The probe point lies above the curve midpoint by half the wall's bounding box height, so
      // the faces are measured at about mid-height of the wall.
      if(!TryGetMidpoint(host.Curve, out XYZ midpoint, out XYZ normal, out double parameter))
      {
        return;
      }

      double halfHeight = 0d;
      try
      {
        BoundingBoxXYZ box = wall.get_BoundingBox(null);
        if(box != null)
        {
          halfHeight = Math.Max(0d, (box.Max.Z - box.Min.Z) * 0.5);
        }
      }
      catch
      {
      }

      XYZ probe = new XYZ(midpoint.X, midpoint.Y, midpoint.Z + halfHeight);
      // Each side gives the nearest distance from the probe to any of its side faces, or NaN when
      // no face can be projected onto.
      double exterior = DistanceToSideFace(wall, ShellLayerType.Exterior, probe);
      double interior = DistanceToSideFace(wall, ShellLayerType.Interior, probe);
      // When neither side can be measured, half the wall width is used on both sides: a 200 mm
      // wall gives 100 mm left and right. A width that cannot be read gives zero.
      if(double.IsNaN(exterior) && double.IsNaN(interior))
      {
        double half;
        try
        {
          half = wall.Width * 0.5;
        }
        catch
        {
          half = 0d;
        }
        host.FaceLeft = half;
        host.FaceRight = half;
        return;
      }

      // Wall.Orientation points to the exterior. If it agrees with the left normal at the curve
      // start, the exterior is on the left. A failed read keeps the exterior on the left.
      double side = 1d;
      try
      {
        XYZ left = LeftNormal(host.Curve, host.Curve.GetEndParameter(0));
        side = wall.Orientation.DotProduct(left) >= 0d ? 1d : -1d;
      }
      catch
      {
      }

      // A missing side copies the measured one, so both face fields get a number from here on.
      if(double.IsNaN(exterior))
      {
        exterior = interior;
      }
      if(double.IsNaN(interior))
      {
        interior = exterior;
      }

      if(side > 0d)
      {
        host.FaceLeft = exterior;
        host.FaceRight = interior;
        return;
      }
      host.FaceLeft = interior;
      host.FaceRight = exterior;
    }

    /// <summary>
    /// Projects the point onto each side face of the given shell and keeps the smallest distance.
    /// Faces whose projection fails are skipped, and NaN comes back when no face gives a result.
    /// </summary>
    private static double DistanceToSideFace(Wall wall, ShellLayerType side, XYZ point)
    {
      try
      {
        IList<Reference> faces = HostObjectUtils.GetSideFaces(wall, side);
        if(faces == null)
        {
          return double.NaN;
        }
        double nearest = double.NaN;
        foreach(Reference reference in faces)
        {
          Face face = wall.GetGeometryObjectFromReference(reference) as Face;
          if(face == null)
          {
            continue;
          }
          IntersectionResult projection;
          try
          {
            projection = face.Project(point);
          }
          catch
          {
            projection = null;
          }
          if(projection != null && (double.IsNaN(nearest) || projection.Distance < nearest))
          {
            nearest = projection.Distance;
          }
        }
        return nearest;
      }
      catch
      {
        return double.NaN;
      }
    }

    #endregion

    #region Pieces

    /// <summary>
    /// Reads fine-detail geometry without references or hidden objects and flattens it into a list
    /// of solids with positive volume. A missing geometry gives an empty list.
    /// </summary>
    private static List<Solid> GetSolids(Element element)
    {
      List<Solid> solids = new List<Solid>();
      GeometryElement geometry;
      try
      {
        Options options = new Options
        {
          DetailLevel = ViewDetailLevel.Fine,
          ComputeReferences = false,
          IncludeNonVisibleObjects = false
        };
        geometry = element.get_Geometry(options);
      }
      catch
      {
        geometry = null;
      }
      if(geometry == null)
      {
        return solids;
      }
      CollectSolids(geometry, solids);
      return solids;
    }

    /// <summary>
    /// Walks a geometry tree. Each solid above 1e-9 cubic feet is split into its separate volumes,
    /// and geometry instances are expanded in model coordinates by recursion. A solid that cannot
    /// be split is kept whole, and split parts of negligible volume are dropped.
    /// </summary>
    private static void CollectSolids(GeometryElement geometry, List<Solid> solids)
    {
      foreach(GeometryObject item in geometry)
      {
        Solid solid = item as Solid;
        if(solid != null)
        {
          double volume;
          try
          {
            volume = solid.Volume;
          }
          catch
          {
            volume = 0d;
          }
          if(volume <= 1e-09)
          {
            continue;
          }

          IList<Solid> parts;
          try
          {
            parts = SolidUtils.SplitVolumes(solid);
          }
          catch
          {
            parts = null;
          }
          if(parts == null || parts.Count == 0)
          {
            solids.Add(solid);
            continue;
          }
          foreach(Solid part in parts)
          {
            double partVolume = 0d;
            try
            {
              partVolume = part.Volume;
            }
            catch
            {
            }
            if(partVolume > 1e-09)
            {
              solids.Add(part);
            }
          }
          continue;
        }

        GeometryInstance instance = item as GeometryInstance;
        if(instance == null)
        {
          continue;
        }
        GeometryElement instanceGeometry;
        try
        {
          instanceGeometry = instance.GetInstanceGeometry();
        }
        catch
        {
          instanceGeometry = null;
        }
        if(instanceGeometry != null)
        {
          CollectSolids(instanceGeometry, solids);
        }
      }
    }

    /// <summary>
    /// Measures every solid of a fixed sweep element against the one host it belongs to, then
    /// merges touching pieces. Nothing is added when the host has no curve. The report is not
    /// written here.
    /// </summary>
    private static void AddFixedSweepPieces(WallSweep sweep, SkirtingWallPlan plan, SkirtingHost host, SkirtingReport report)
    {
      if(host.Curve == null)
      {
        return;
      }
      foreach(Solid solid in GetSolids(sweep))
      {
        SkirtingPiece piece = MeasurePiece(solid, host);
        if(piece != null)
        {
          plan.Pieces.Add(piece);
        }
      }
      MergePieces(plan.Pieces);
    }

    private static void AddInstanceSweepPieces(WallSweep sweep, List<SkirtingWallPlan> plans, SkirtingReport report)
    {
      // Only hosts with a curve can take pieces. The other hosts stay empty and are later marked
      // unmeasured.
      List<SkirtingWallPlan> candidates = plans.Where(p => p.Host.Curve != null).ToList();
      if(candidates.Count == 0)
      {
        return;
      }

      foreach(Solid solid in GetSolids(sweep))
      {
        // A solid whose centroid cannot be computed is skipped.
        XYZ centroid;
        try
        {
          centroid = solid.ComputeCentroid();
        }
        catch
        {
          continue;
        }

        SkirtingWallPlan nearest = null;
        double nearestDistance = double.MaxValue;
        foreach(SkirtingWallPlan plan in candidates)
        {
          double distance;
          try
          {
            // The centroid is flattened to the host's base height before projecting, so wall
            // height does not affect the choice. A centroid 0.1 ft from one wall's line and 3 ft
            // from another's goes to the first.
            XYZ flat = new XYZ(centroid.X, centroid.Y, plan.Host.Curve.GetEndPoint(0).Z);
            IntersectionResult projection = plan.Host.Curve.Project(flat);
            distance = projection != null ? projection.Distance : double.MaxValue;
          }
          catch
          {
            distance = double.MaxValue;
          }
          if(distance < nearestDistance)
          {
            nearestDistance = distance;
            nearest = plan;
          }
        }

        if(nearest != null)
        {
          SkirtingPiece piece = MeasurePiece(solid, nearest.Host);
          if(piece != null)
          {
            nearest.Pieces.Add(piece);
          }
        }
      }

      // Merging runs per plan after all solids are assigned, so pieces coming from separate solids
      // can join.
      foreach(SkirtingWallPlan plan in candidates)
      {
        MergePieces(plan.Pieces);
      }
    }

    /// <summary>
    /// Reads the extent of a sweep solid along, across and above the host's location line.
    /// </summary>
    private static SkirtingPiece MeasurePiece(Solid solid, SkirtingHost host)
    {
      Curve curve = host.Curve;
      // Points are flattened to the curve's start height before projection, so station and lateral
      // offset are purely horizontal, while heights are read from the original points.
      double baseZ = curve.GetEndPoint(0).Z;
      double minStation = double.MaxValue;
      double maxStation = double.MinValue;
      double minLateral = double.MaxValue;
      double maxLateral = double.MinValue;
      double minZ = double.MaxValue;
      double maxZ = double.MinValue;
      int samples = 0;

      foreach(Edge edge in solid.Edges)
      {
        IList<XYZ> points;
        try
        {
          points = edge.Tessellate();
        }
        catch
        {
          continue;
        }
        if(points == null)
        {
          continue;
        }
        foreach(XYZ point in points)
        {
          XYZ flat = new XYZ(point.X, point.Y, baseZ);
          IntersectionResult projection;
          try
          {
            projection = curve.Project(flat);
          }
          catch
          {
            continue;
          }
          if(projection == null)
          {
            continue;
          }
          // Lateral is the signed distance along the left normal, positive to the left of the
          // curve direction. For a line from (0,0) to (10,0), the point (4,0.3,z) has station 4
          // and lateral 0.3.
          XYZ normal = LeftNormal(curve, projection.Parameter);
          double lateral = (flat - projection.XYZPoint).DotProduct(normal);
          if(projection.Parameter < minStation)
          {
            minStation = projection.Parameter;
          }
          if(projection.Parameter > maxStation)
          {
            maxStation = projection.Parameter;
          }
          if(lateral < minLateral)
          {
            minLateral = lateral;
          }
          if(lateral > maxLateral)
          {
            maxLateral = lateral;
          }
          if(point.Z < minZ)
          {
            minZ = point.Z;
          }
          if(point.Z > maxZ)
          {
            maxZ = point.Z;
          }
          samples++;
        }
      }

      // Fewer than four tessellated points, or a width or height under half a millimetre, means
      // the solid is not a usable piece, and null is returned.
      if(samples < 4)
      {
        return null;
      }
      double width = maxLateral - minLateral;
      double height = maxZ - minZ;
      if(width < Geometry2D.MmToFeet(0.5) || height < Geometry2D.MmToFeet(0.5))
      {
        return null;
      }

      // Stations are curve parameters, and the scale turns a parameter span into feet. An arc of
      // radius 5 ft spanning 0.1 to 0.3 rad gives a length of 1 ft; on a line the span is already
      // the length.
      double scale = StationScale(curve);
      SkirtingPiece piece = new SkirtingPiece
      {
        Station0 = minStation,
        Station1 = maxStation,
        LateralCentre = (minLateral + maxLateral) * 0.5,
        Width = width,
        BottomZ = minZ,
        Height = height,
        LengthFeet = (maxStation - minStation) * scale
      };
      // A piece counts as reaching a host end when its gap to that end is within its lateral
      // centre distance plus its width plus 25 mm. For centre 0.4 ft and width 0.05 ft, an end gap
      // of up to 0.45 ft plus 25 mm still counts.
      double endReach = Math.Abs(piece.LateralCentre) + width + EndTolerance;
      piece.AtHostStart = (minStation - curve.GetEndParameter(0)) * scale <= endReach;
      piece.AtHostEnd = (curve.GetEndParameter(1) - maxStation) * scale <= endReach;

      // OverlapFeet is how far the piece's inner edge lies inside the host face on its side. Face
      // 0.33 ft, centre 0.325 ft and width 0.05 ft give an inner edge at 0.3 ft and an overlap of
      // 0.03 ft; a negative value is a gap between face and piece.
      double face = piece.LateralCentre >= 0d ? host.FaceLeft : host.FaceRight;
      if(!double.IsNaN(face))
      {
        double innerEdge = Math.Abs(piece.LateralCentre) - width * 0.5;
        piece.OverlapFeet = face - innerEdge;
      }
      return piece;
    }

    /// <summary>
    /// Joins pieces that lie on the same line and touch along the host.
    /// </summary>
    private static void MergePieces(List<SkirtingPiece> pieces)
    {
      // Lists of zero or one piece are left unchanged.
      if(pieces.Count < 2)
      {
        return;
      }
      // Sorting by start station lets each piece be compared only with the last kept one.
      pieces.Sort((x, y) => x.Station0.CompareTo(y.Station0));

      List<SkirtingPiece> merged = new List<SkirtingPiece> { pieces[0] };
      for(int i = 1; i < pieces.Count; i++)
      {
        SkirtingPiece last = merged[merged.Count - 1];
        SkirtingPiece next = pieces[i];
        // Same line means lateral centres within 2 mm. Touching means the next piece starts no
        // more than 5 mm past the last one's end, converted with the last piece's length per
        // station, which is the radius on arcs and 1 on lines. Overlapping pieces give a negative
        // gap and so always touch.
        bool sameLine = Math.Abs(last.LateralCentre - next.LateralCentre) <= Geometry2D.MmToFeet(2d);
        double scale = last.LengthFeet > 0d && last.Station1 - last.Station0 > 0d
            ? last.LengthFeet / (last.Station1 - last.Station0)
            : 1d;
        bool touching = (next.Station0 - last.Station1) * scale <= MergeGap;
        if(sameLine && touching)
        {
          // The merged piece keeps the first start, the furthest end, the largest width, the span
          // from the lowest bottom to the highest top and the largest overlap. AtHostStart stays
          // from the earliest piece.
          last.Station1 = Math.Max(last.Station1, next.Station1);
          last.AtHostEnd = last.AtHostEnd || next.AtHostEnd;
          last.Width = Math.Max(last.Width, next.Width);
          double top = Math.Max(last.BottomZ + last.Height, next.BottomZ + next.Height);
          last.BottomZ = Math.Min(last.BottomZ, next.BottomZ);
          last.Height = top - last.BottomZ;
          last.LengthFeet = (last.Station1 - last.Station0) * scale;
          last.OverlapFeet = Math.Max(last.OverlapFeet, next.OverlapFeet);
        }
        else
        {
          merged.Add(next);
        }
      }
      pieces.Clear();
      pieces.AddRange(merged);
    }

    /// <summary>
    /// Places one full-length piece from the sweep's profile size when the solid could not be read.
    /// </summary>
    private static bool EstimatePieceFromProfile(Document doc, WallSweepInfo sweep, SkirtingWallPlan plan, Dictionary<long, double[]> profileSizes)
    {
      SkirtingHost host = plan.Host;
      if(host.Curve == null)
      {
        return false;
      }
      ElementId profileId;
      try
      {
        profileId = sweep.ProfileId;
      }
      catch
      {
        return false;
      }
      if(profileId == null || profileId == ElementId.InvalidElementId)
      {
        return false;
      }
      FamilySymbol profile = doc.GetElement(profileId) as FamilySymbol;
      if(profile == null || profile.Family == null)
      {
        return false;
      }

      // Sizes are cached by profile family, since MeasureProfileFamily opens the family document
      // and reads every sketch curve in it. A null result is cached too, so a failing family is
      // tried only once.
      long familyKey = ElementSelection.ToIdValue(profile.Family.Id);
      if(!profileSizes.TryGetValue(familyKey, out double[] size))
      {
        size = MeasureProfileFamily(doc, profile.Family);
        profileSizes[familyKey] = size;
      }
      if(size == null)
      {
        return false;
      }
      double width = size[0];
      double height = size[1];

      // side is +1 when the sweep's wall side lies to the left of the host curve. The exterior
      // side comes from Wall.Orientation, as in MeasureFaces, and is flipped for interior sweeps.
      double side = 1d;
      try
      {
        Wall wall = doc.GetElement(host.HostId) as Wall;
        XYZ left = LeftNormal(host.Curve, host.Curve.GetEndParameter(0));
        double exteriorSide = wall != null && wall.Orientation.DotProduct(left) >= 0d ? 1d : -1d;
        side = sweep.WallSide == WallSide.Exterior ? exteriorSide : -exteriorSide;
      }
      catch
      {
      }

      double face = side > 0d ? host.FaceLeft : host.FaceRight;
      if(double.IsNaN(face))
      {
        face = 0d;
      }
      double wallOffset = 0d;
      try
      {
        wallOffset = sweep.WallOffset;
      }
      catch
      {
      }
      // The inner edge sits at the host face plus the sweep's wall offset. Face 0.33 ft and offset
      // 0.01 ft put it at 0.34 ft, and a 0.05 ft wide profile then has its centre at 0.365 ft.
      double innerEdge = face + wallOffset;
      double distance = 0d;
      try
      {
        distance = sweep.Distance;
      }
      catch
      {
      }

      // Measured from the base, the bottom is the base height plus the distance. Measured from the
      // top, it is the bounding box top minus the distance minus the profile height: top 10 ft,
      // distance 0.5 ft and height 0.2 ft give 9.3 ft. Any failure falls back to the base height.
      double bottom;
      try
      {
        bool fromBase = sweep.DistanceMeasuredFrom == DistanceMeasuredFrom.Base;
        double baseZ = host.Curve.GetEndPoint(0).Z;
        if(fromBase)
        {
          bottom = baseZ + distance;
        }
        else
        {
          double topZ = baseZ;
          Wall wall = doc.GetElement(host.HostId) as Wall;
          BoundingBoxXYZ box = wall != null ? wall.get_BoundingBox(null) : null;
          if(box != null)
          {
            topZ = box.Max.Z;
          }
          bottom = topZ - distance - height;
        }
      }
      catch
      {
        bottom = host.Curve.GetEndPoint(0).Z;
      }

      double scale = StationScale(host.Curve);
      // The estimate spans the whole host, so it touches both ends. Its overlap is the negated
      // wall offset, so a positive offset reads as a gap. FromProfileEstimate is set, which
      // SummarizeRow counts and which keeps the row from being included by default.
      SkirtingPiece piece = new SkirtingPiece
      {
        Station0 = host.Curve.GetEndParameter(0),
        Station1 = host.Curve.GetEndParameter(1),
        LateralCentre = side * (innerEdge + width * 0.5),
        Width = width,
        BottomZ = bottom,
        Height = height,
        AtHostStart = true,
        AtHostEnd = true,
        OverlapFeet = -wallOffset
      };
      piece.LengthFeet = (piece.Station1 - piece.Station0) * scale;
      plan.Pieces.Add(piece);
      plan.FromProfileEstimate = true;
      return true;
    }

    /// <summary>
    /// Width and height of the sketch in a profile family, or null when it cannot be read.
    /// </summary>
    private static double[] MeasureProfileFamily(Document doc, Family family)
    {
      // Opens the family document through EditFamily, which requires an editable family, and takes
      // the X and Y extents of every curve element's tessellation. The family document is closed
      // without saving on every path, including exceptions. Fewer than three points, or a side
      // under 0.5 mm, gives null.
      Document familyDoc = null;
      try
      {
        if(family == null || !family.IsEditable)
        {
          return null;
        }
        familyDoc = doc.EditFamily(family);
        if(familyDoc == null)
        {
          return null;
        }

        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double minY = double.MaxValue;
        double maxY = double.MinValue;
        int samples = 0;
        foreach(CurveElement curveElement in new FilteredElementCollector(familyDoc).OfClass(typeof(CurveElement)).Cast<CurveElement>())
        {
          Curve curve;
          try
          {
            curve = curveElement.GeometryCurve;
          }
          catch
          {
            continue;
          }
          if(curve == null)
          {
            continue;
          }
          IList<XYZ> points;
          try
          {
            points = curve.Tessellate();
          }
          catch
          {
            continue;
          }
          foreach(XYZ point in points)
          {
            if(point.X < minX)
            {
              minX = point.X;
            }
            if(point.X > maxX)
            {
              maxX = point.X;
            }
            if(point.Y < minY)
            {
              minY = point.Y;
            }
            if(point.Y > maxY)
            {
              maxY = point.Y;
            }
            samples++;
          }
        }

        if(samples < 3)
        {
          return null;
        }
        double width = maxX - minX;
        double height = maxY - minY;
        if(width < Geometry2D.MmToFeet(0.5) || height < Geometry2D.MmToFeet(0.5))
        {
          return null;
        }
        return new[] { width, height };
      }
      catch
      {
        return null;
      }
      finally
      {
        if(familyDoc != null)
        {
          try
          {
            familyDoc.Close(false);
          }
          catch
          {
          }
        }
      }
    }

    #endregion

    #region Row summary

    /// <summary>
    /// Lists every basic wall type as a choice, labelled with its name and formatted width, and
    /// sorts the list by label ignoring case.
    /// </summary>
    private static List<SkirtingTypeChoice> CollectTypeChoices(Document doc)
    {
      List<SkirtingTypeChoice> choices = new List<SkirtingTypeChoice>();
      foreach(WallType wallType in new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>())
      {
        if(!IsBasicWallType(wallType))
        {
          continue;
        }
        double width = GetTypeWidth(wallType);
        choices.Add(new SkirtingTypeChoice
        {
          Label = wallType.Name + StringTable.CachedString1210() + FormatLength(doc, width) + StringTable.StringAt697(),
          IsAuto = false,
          WallTypeId = wallType.Id,
          WidthFeet = width
        });
      }
      choices.Sort((x, y) => string.Compare(x.Label, y.Label, StringComparison.OrdinalIgnoreCase));
      return choices;
    }

    /// <summary>
    /// Returns the width of the compound structure when there is one, else the type's Width, else
    /// zero.
    /// </summary>
    private static double GetTypeWidth(WallType wallType)
    {
      try
      {
        CompoundStructure structure = wallType.GetCompoundStructure();
        if(structure != null)
        {
          return structure.GetWidth();
        }
      }
      catch
      {
      }
      try
      {
        return wallType.Width;
      }
      catch
      {
        return 0d;
      }
    }

    /// <summary>
    /// Counts the row's plans and pieces, picks the piece whose size stands for the row, decides
    /// whether the row looks like skirting, builds the type choices and the note, and sets Include.
    /// Plans whose host has a problem, or whose host is unselected, are counted separately and add
    /// no pieces or length.
    /// </summary>
    private static void SummarizeRow(Document doc, SkirtingRow row, List<SkirtingTypeChoice> wallTypes, bool hasSelection, SkirtingReport report)
    {
      SkirtingPiece largest = null;
      bool largestIsEstimate = true;
      double length = 0d;
      int pieces = 0;
      int estimated = 0;
      int grouped = 0;
      int hostProblems = 0;
      int unmeasured = 0;
      int walls = 0;
      int unselected = 0;
      int overlapping = 0;

      foreach(SkirtingWallPlan plan in row.Plans)
      {
        if(plan.Host.Problem != null)
        {
          hostProblems++;
          continue;
        }
        if(!plan.Host.Selected)
        {
          unselected++;
          continue;
        }
        walls++;
        // Selected hosts without pieces count toward WallCount but are also counted as unmeasured.
        if(plan.Problem != null || plan.Pieces.Count == 0)
        {
          unmeasured++;
          continue;
        }
        if(plan.Host.IsGroupMember)
        {
          grouped++;
        }
        if(plan.FromProfileEstimate)
        {
          estimated++;
        }
        foreach(SkirtingPiece piece in plan.Pieces)
        {
          pieces++;
          length += piece.LengthFeet;
          if(piece.OverlapFeet > OverlapTolerance)
          {
            overlapping++;
          }

          // measured pieces win over estimated ones, then the longer piece wins
          bool replace;
          // A measured 2 ft piece replaces an estimated 5 ft one. A later measured 3 ft piece then
          // replaces the 2 ft one, but a later estimated 10 ft piece never does.
          if(largest == null || largestIsEstimate && !plan.FromProfileEstimate)
          {
            replace = true;
          }
          else if(largestIsEstimate == plan.FromProfileEstimate)
          {
            replace = piece.LengthFeet > largest.LengthFeet;
          }
          else
          {
            replace = false;
          }
          if(replace)
          {
            largest = piece;
            largestIsEstimate = plan.FromProfileEstimate;
          }
        }
      }

      row.PieceCount = pieces;
      row.LengthFeet = length;
      row.WallCount = walls;
      row.PiecesText = pieces.ToString();
      row.LengthText = FormatLength(doc, length);
      if(largest != null)
      {
        row.WidthFeet = largest.Width;
        row.HeightFeet = largest.Height;
        row.SizeText = FormatLength(doc, largest.Width) + StringTable.CachedString1379() + FormatLength(doc, largest.Height);
      }
      else
      {
        row.SizeText = StringTable.DefaultText();
      }

      // A type sweep looks like skirting when it is measured from the base, sits at most 300 mm up
      // and its chosen piece is at most 300 mm tall. A row with no chosen piece never does.
      row.LooksLikeSkirting = false;
      if(!row.IsInstanceSweep)
      {
        WallType wallType = doc.GetElement(row.HostTypeId) as WallType;
        WallSweepInfo sweep = wallType != null
            ? GetTypeSweeps(wallType).FirstOrDefault(s => s != null && s.Id == row.SweepIndex)
            : null;
        if(sweep != null)
        {
          try
          {
            row.LooksLikeSkirting = sweep.DistanceMeasuredFrom == DistanceMeasuredFrom.Base
                && Math.Abs(sweep.Distance) <= SkirtingHeightLimit
                && largest != null
                && largest.Height <= SkirtingHeightLimit;
          }
          catch
          {
          }
        }
      }
      else if(largest != null)
      {
        // An instance row has no sweep info, so the piece bottom is compared with the base height
        // of the first plan that has pieces and no host problem. Both the piece height and that
        // rise must stay within 300 mm.
        SkirtingWallPlan measured = row.Plans.FirstOrDefault(p => p.Pieces.Count > 0 && p.Host.Problem == null);
        if(measured != null)
        {
          row.LooksLikeSkirting = largest.Height <= SkirtingHeightLimit
              && largest.BottomZ - measured.Host.Curve.GetEndPoint(0).Z <= SkirtingHeightLimit;
        }
      }

      // The automatic choice always comes first, with an invalid type id. Its label uses
      // GetRowLabel when a width is known. The basic wall types follow in label order.
      List<SkirtingTypeChoice> choices = new List<SkirtingTypeChoice>();
      SkirtingTypeChoice automatic = new SkirtingTypeChoice
      {
        Label = row.WidthFeet > 0d ? StringTable.GetString3328() + GetRowLabel(doc, row) : StringTable.GetString3327(),
        IsAuto = true,
        WallTypeId = ElementId.InvalidElementId,
        WidthFeet = row.WidthFeet
      };
      choices.Add(automatic);
      choices.AddRange(wallTypes);
      row.TypeChoices = choices;

      SkirtingTypeChoice matched = null;
      // An existing type is preselected only when its label contains a fixed marker text and its
      // width is within 1 mm of the row width. Otherwise the automatic choice stands.
      if(row.WidthFeet > 0d)
      {
        matched = wallTypes.FirstOrDefault(c =>
            c.Label.IndexOf(StringTable.GetCachedString4558(), StringComparison.OrdinalIgnoreCase) >= 0
            && Math.Abs(c.WidthFeet - row.WidthFeet) <= Geometry2D.MmToFeet(1d));
      }
      row.ChosenType = matched ?? automatic;

      // Notes are added in a fixed order: ownership, selection coverage, no pieces, unmeasured,
      // estimated, grouped, host problems naming at most three distinct ones, not cut by inserts,
      // overlaps, not skirting-like and preselected type.
      List<string> notes = new List<string>();
      if(row.Blocked && !string.IsNullOrEmpty(row.Note))
      {
        notes.Add(row.Note);
      }
      if(hasSelection && unselected > 0)
      {
        notes.Add(walls.ToString() + StringTable.StringAt661() + (walls + unselected).ToString() + StringTable.GetString3329());
      }
      if(pieces == 0 && !row.Blocked)
      {
        notes.Add(StringTable.GetString3330());
      }
      if(unmeasured > 0)
      {
        notes.Add(unmeasured.ToString() + StringTable.GetString3331());
      }
      if(estimated > 0)
      {
        notes.Add(estimated.ToString() + StringTable.GetString3332());
      }
      if(grouped > 0)
      {
        notes.Add(grouped.ToString() + StringTable.GetString3333());
      }
      if(hostProblems > 0)
      {
        IEnumerable<string> problems = row.Plans
            .Where(p => p.Host.Problem != null)
            .Select(p => p.Host.Problem)
            .Distinct()
            .Take(3);
        notes.Add(hostProblems.ToString() + StringTable.GetString3334() + string.Join(StringTable.GetString2631(), problems) + StringTable.StringAt434());
      }
      if(!row.CutByInserts)
      {
        notes.Add(StringTable.GetString3335());
      }
      if(overlapping > 0)
      {
        notes.Add(overlapping.ToString() + StringTable.GetString3336());
      }
      if(!row.LooksLikeSkirting && pieces > 0)
      {
        notes.Add(StringTable.GetString3337() + FormatLength(doc, SkirtingHeightLimit) + StringTable.GetString3338());
      }
      if(matched != null)
      {
        notes.Add(StringTable.GetString3339());
      }
      row.Note = string.Join(StringTable.CachedString784(), notes);

      // A row without pieces is blocked as well. Otherwise it is included by default only when it
      // looks like skirting, is cut by inserts and has no estimated plans.
      if(row.Blocked || pieces == 0)
      {
        row.Blocked = true;
        row.Include = false;
      }
      else
      {
        row.Include = row.LooksLikeSkirting && row.CutByInserts && estimated == 0;
      }

      if(grouped > 0)
      {
        report.HostsInGroups += grouped;
      }
    }

    /// <summary>
    /// Builds the label from the material name, else the profile name, else a fallback text. The
    /// separators used in row keys and note joins are replaced before the width in millimetres is
    /// appended. TryGetPieceWallType uses this label as the name of the wall type it reuses or
    /// creates.
    /// </summary>
    public static string GetRowLabel(Document doc, SkirtingRow row)
    {
      string name = !string.IsNullOrEmpty(row.MaterialName) ? row.MaterialName : row.ProfileName;
      if(string.IsNullOrEmpty(name))
      {
        name = StringTable.GetString3340();
      }
      name = name.Replace(StringTable.CachedString990(), StringTable.StringAt698())
          .Replace(StringTable.CachedString784(), StringTable.StringAt698())
          .Trim();
      string width = FormatMillimetres(row.WidthFeet);
      return StringTable.GetString3341() + name + StringTable.StringAt698() + width;
    }

    /// <summary>
    /// Whole millimetres print without decimals: 0.0492126 ft is 15.0000 mm and prints as 15, while
    /// 0.05 ft is 15.24 mm and goes through the format string.
    /// </summary>
    private static string FormatMillimetres(double feet)
    {
      double millimetres = feet * 304.8;
      if(Math.Abs(millimetres - Math.Round(millimetres)) < 0.05)
      {
        return Math.Round(millimetres).ToString() + StringTable.GetString3342();
      }
      return millimetres.ToString(StringTable.StringAt643()) + StringTable.GetString3342();
    }

    /// <summary>
    /// Formats a length in the document's units. With no document, or on failure, it falls back to
    /// millimetres with the unit text swapped.
    /// </summary>
    public static string FormatLength(Document doc, double feet)
    {
      try
      {
        if(doc != null)
        {
          return UnitFormatUtils.Format(doc.GetUnits(), SpecTypeId.Length, feet, false);
        }
      }
      catch
      {
      }
      return FormatMillimetres(feet).Replace(StringTable.GetString3342(), StringTable.StringAt644());
    }

    #endregion

    #region Curves

    /// <summary>
    /// Horizontal unit normal to the left of the curve direction at the parameter.
    /// </summary>
    private static XYZ LeftNormal(Curve curve, double parameter)
    {
      // Falls back to the chord when derivatives cannot be computed, and to BasisY when the
      // tangent is vertical or zero. Turning the flattened tangent a quarter turn anticlockwise
      // gives (-y, x), so a tangent along +X yields +Y.
      XYZ tangent;
      try
      {
        tangent = curve.ComputeDerivatives(parameter, false).BasisX;
      }
      catch
      {
        tangent = curve.GetEndPoint(1) - curve.GetEndPoint(0);
      }
      XYZ flat = new XYZ(tangent.X, tangent.Y, 0d);
      if(flat.GetLength() < 1e-12)
      {
        return XYZ.BasisY;
      }
      flat = flat.Normalize();
      return new XYZ(-flat.Y, flat.X, 0d);
    }

    /// <summary>
    /// Feet per unit of curve parameter.
    /// </summary>
    private static double StationScale(Curve curve)
    {
      // Line parameters are already lengths, so the scale is 1. Arc parameters are angles in
      // radians, so the radius turns them into arc length.
      Arc arc = curve as Arc;
      if(arc == null)
      {
        return 1d;
      }
      try
      {
        return arc.Radius;
      }
      catch
      {
        return 1d;
      }
    }

    /// <summary>
    /// Evaluates the curve at the mean of its end parameters. Any exception gives false with null
    /// outputs.
    /// </summary>
    private static bool TryGetMidpoint(Curve curve, out XYZ midpoint, out XYZ normal, out double parameter)
    {
      midpoint = null;
      normal = null;
      parameter = 0d;
      try
      {
        parameter = (curve.GetEndParameter(0) + curve.GetEndParameter(1)) * 0.5;
        midpoint = curve.Evaluate(parameter, false);
        normal = LeftNormal(curve, parameter);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Builds the new wall's location between two stations, shifted sideways by offset and placed
    /// at height z. Lines use the left normal at the first station, which is the same all along a
    /// line. Arcs are rebuilt through three offset points. Null comes back for other curves, for
    /// results under 20 mm, when the offset start comes within 20 mm of the arc centre, or on any
    /// failure.
    /// </summary>
    private static Curve CreateOffsetCurve(Curve curve, double station0, double station1, double offset, double z)
    {
      try
      {
        if(curve is Line)
        {
          XYZ start = curve.Evaluate(station0, false);
          XYZ end = curve.Evaluate(station1, false);
          XYZ normal = LeftNormal(curve, station0);
          XYZ offsetStart = new XYZ(start.X + normal.X * offset, start.Y + normal.Y * offset, z);
          XYZ offsetEnd = new XYZ(end.X + normal.X * offset, end.Y + normal.Y * offset, z);
          if(offsetStart.DistanceTo(offsetEnd) < MinimumCurveLength)
          {
            return null;
          }
          return Line.CreateBound(offsetStart, offsetEnd);
        }

        Arc arc = curve as Arc;
        if(arc == null)
        {
          return null;
        }
        double middle = (station0 + station1) * 0.5;
        XYZ arcStart = OffsetPoint(curve, station0, offset, z);
        XYZ arcMiddle = OffsetPoint(curve, middle, offset, z);
        XYZ arcEnd = OffsetPoint(curve, station1, offset, z);
        if(arcStart.DistanceTo(arcEnd) < MinimumCurveLength)
        {
          return null;
        }
        XYZ centre = arc.Center;
        // An offset that brings the curve to within 20 mm of the centre would leave a near-zero
        // radius, so the piece is dropped instead.
        if(new XYZ(arcStart.X - centre.X, arcStart.Y - centre.Y, 0d).GetLength() < MinimumCurveLength)
        {
          return null;
        }
        return Arc.Create(arcStart, arcEnd, arcMiddle);
      }
      catch
      {
        return null;
      }
    }

    private static XYZ OffsetPoint(Curve curve, double parameter, double offset, double z)
    {
      XYZ point = curve.Evaluate(parameter, false);
      XYZ normal = LeftNormal(curve, parameter);
      return new XYZ(point.X + normal.X * offset, point.Y + normal.Y * offset, z);
    }

    /// <summary>
    /// Signed distance from the host's location line to the centre of the new wall.
    /// </summary>
    private static double GetLateralOffset(SkirtingHost host, SkirtingPiece piece, double width, SkirtingFit fit)
    {
      double side = piece.LateralCentre >= 0d ? 1d : -1d;
      double innerEdge = Math.Abs(piece.LateralCentre) - piece.Width * 0.5;
      // AsTheSweepWas keeps the new wall's inner face where the sweep's inner edge was: an inner
      // edge at 0.3 ft and width 0.05 ft give a centre at 0.325 ft on the piece's side.
      if(fit == SkirtingFit.AsTheSweepWas)
      {
        return side * (innerEdge + width * 0.5);
      }
      // Other fits put the new wall's outer face on the host face, so the wall fills the band from
      // face minus width to face: face 0.33 ft and width 0.05 ft give 0.305 ft. Without a face
      // distance, it falls back to the sweep's own position.
      double face = side > 0d ? host.FaceLeft : host.FaceRight;
      if(double.IsNaN(face))
      {
        return side * (innerEdge + width * 0.5);
      }
      return side * (face - width * 0.5);
    }

    #endregion

    #region Convert

    /// <summary>
    /// Takes only rows that are non-null, included and not blocked, and does nothing for a null
    /// document, rows or report. One transaction creates all walls and a second removes or retypes
    /// the sweeps, both inside one group. If either commit fails, the group is rolled back,
    /// RolledBack is set and the collected failure messages are copied to the warnings; on success
    /// the group is assimilated into one undo step.
    /// </summary>
    public static void ApplySweeps(Document doc, IList<SkirtingRow> rows, bool onlySelectedHosts, SkirtingFit fit, SkirtingReport report)
    {
      if(doc == null || rows == null || report == null)
      {
        return;
      }
      List<SkirtingRow> included = rows.Where(r => r != null && r.Include && !r.Blocked).ToList();
      if(included.Count == 0)
      {
        return;
      }

      // failures, created and the type cache live across both transactions. hostMoves remembers
      // each moved host's vector so that cleanup can undo it.
      FailureCollector failures = new FailureCollector();
      List<SweepPiece> created = new List<SweepPiece>();
      Dictionary<string, ElementId> typeCache = new Dictionary<string, ElementId>();
      Dictionary<ElementId, XYZ> hostMoves = new Dictionary<ElementId, XYZ>();

      using(TransactionGroup group = new TransactionGroup(doc, StringTable.GetString3343()))
      {
        group.Start();

        using(Transaction transaction = new Transaction(doc, StringTable.GetString3343()))
        {
          transaction.Start();
          // Both transactions use the shared FailureCollector, so warnings are recorded and
          // removed, and a group failure rolls the transaction back.
          FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
          options.SetFailuresPreprocessor(failures);
          options.SetClearAfterRollback(true);
          transaction.SetFailureHandlingOptions(options);

          Dictionary<SkirtingRow, ElementId> pieceTypes = new Dictionary<SkirtingRow, ElementId>();
          Dictionary<SkirtingRow, double> pieceWidths = new Dictionary<SkirtingRow, double>();
          // Rows whose wall type cannot be found or made are noted and then skipped for the rest
          // of the run, because they have no entry in pieceTypes.
          foreach(SkirtingRow row in included)
          {
            if(!TryGetPieceWallType(doc, row, typeCache, report, out ElementId typeId, out double width))
            {
              report.Note(StringTable.GetString3344() + row.HostTypeName + StringTable.SeparatorText() + row.SweepText + StringTable.StringAt434());
              continue;
            }
            pieceTypes[row] = typeId;
            pieceWidths[row] = width;
          }

          // hosts moved back by the piece width so the new wall takes the skirting's place
          HashSet<long> movedHosts = new HashSet<long>();
          // Hosts are moved only in the HostMovesBack fit, so movedHosts stays empty for every
          // other fit.
          if(fit == SkirtingFit.HostMovesBack)
          {
            // Pieces are gathered per host, so each host is moved at most once even when it
            // carries pieces from several rows.
            Dictionary<long, List<SweepPiece>> piecesByHost = new Dictionary<long, List<SweepPiece>>();
            foreach(SkirtingRow row in included)
            {
              if(!pieceTypes.ContainsKey(row))
              {
                continue;
              }
              foreach(SkirtingWallPlan plan in row.Plans)
              {
                if(!plan.Buildable || onlySelectedHosts && !plan.Host.Selected)
                {
                  continue;
                }
                long hostKey = ElementSelection.ToIdValue(plan.Host.HostId);
                if(!piecesByHost.TryGetValue(hostKey, out List<SweepPiece> hostPieces))
                {
                  hostPieces = new List<SweepPiece>();
                  piecesByHost[hostKey] = hostPieces;
                }
                foreach(SkirtingPiece piece in plan.Pieces)
                {
                  hostPieces.Add(new SweepPiece { SweepRow = row, SweepPlan = plan, SweepPieceData = piece });
                }
              }
            }

            foreach(KeyValuePair<long, List<SweepPiece>> pair in piecesByHost)
            {
              List<SweepPiece> hostPieces = pair.Value;
              SkirtingHost host = hostPieces[0].SweepPlan.Host;
              // A host is moved only when its pieces come from one row, all lie on one side, and
              // it is straight, not grouped, not pinned and has both faces measured. The first
              // failing check is the one counted.
              if(hostPieces.Select(p => p.SweepRow).Distinct().Count() > 1)
              {
                report.HostsTwoSweeps++;
              }
              else if(hostPieces.Select(p => p.SweepPieceData.LateralCentre >= 0d).Distinct().Count() > 1)
              {
                report.HostsBothSides++;
              }
              else if(!host.IsLine)
              {
                report.HostsCurved++;
              }
              else if(host.IsGroupMember)
              {
                report.HostsMoveSkippedGrouped++;
              }
              else if(host.Pinned)
              {
                report.HostsMoveSkippedPinned++;
              }
              else if(double.IsNaN(host.FaceLeft) || double.IsNaN(host.FaceRight))
              {
                report.HostsMoveUnmeasured++;
              }
              else
              {
                double width = pieceWidths[hostPieces[0].SweepRow];
                double side = hostPieces[0].SweepPieceData.LateralCentre >= 0d ? 1d : -1d;
                XYZ normal;
                try
                {
                  normal = LeftNormal(host.Curve, host.Curve.GetEndParameter(0));
                }
                catch
                {
                  continue;
                }
                // The host moves away from the sweep side by the new wall's width: left normal
                // (0,1), sweep on the left and width 0.05 ft give a move of (0,-0.05,0).
                XYZ move = new XYZ(-normal.X * side * width, -normal.Y * side * width, 0d);
                try
                {
                  ElementTransformUtils.MoveElement(doc, host.HostId, move);
                  movedHosts.Add(pair.Key);
                  hostMoves[host.HostId] = move;
                  report.HostsMovedBack++;
                }
                catch(Exception ex)
                {
                  report.HostsMoveRefused++;
                  report.Note(StringTable.GetString3345() + ErrorMessages.SummarizeException(ex));
                }
              }
            }
          }

          List<Stitcher.Strand> strands = new List<Stitcher.Strand>();
          List<SweepPiece> lineSweeps = new List<SweepPiece>();
          Dictionary<long, int> hostOrder = new Dictionary<long, int>();
          List<SweepPiece> allSweeps = new List<SweepPiece>();
          // Every piece of a Buildable plan becomes a SweepPiece. Only pieces on straight hosts
          // also become strands for corner stitching; pieces on arcs are built directly with
          // CreateOffsetCurve.
          foreach(SkirtingRow row in included)
          {
            if(!pieceTypes.ContainsKey(row))
            {
              continue;
            }
            double width = pieceWidths[row];
            foreach(SkirtingWallPlan plan in row.Plans)
            {
              if(!plan.Buildable || onlySelectedHosts && !plan.Host.Selected)
              {
                continue;
              }
              foreach(SkirtingPiece piece in plan.Pieces)
              {
                SweepPiece sweepPiece = new SweepPiece { SweepRow = row, SweepPlan = plan, SweepPieceData = piece };
                allSweeps.Add(sweepPiece);
                if(!plan.Host.IsLine)
                {
                  continue;
                }

                double side = piece.LateralCentre >= 0d ? 1d : -1d;
                double offset = GetLateralOffset(plan.Host, piece, width, fit);
                Curve hostCurve = plan.Host.Curve;
                XYZ hostStart = hostCurve.GetEndPoint(0);
                XYZ hostEnd = hostCurve.GetEndPoint(1);
                XYZ pieceStart = hostCurve.Evaluate(piece.Station0, false);
                XYZ pieceEnd = hostCurve.Evaluate(piece.Station1, false);
                XYZ normal = LeftNormal(hostCurve, piece.Station0);
                // Id equals the strand's index in both strands and lineSweeps, since the two lists
                // grow together, and the joins from Stitcher index lineSweeps through it. Host
                // ends come from the unmoved curve, the side points are the piece ends shifted by
                // the lateral offset, and the neighbours are the joined walls' orders.
                Stitcher.Strand strand = new Stitcher.Strand
                {
                  Id = strands.Count,
                  Order = GetHostOrder(hostOrder, plan.Host.HostId),
                  StartPoint = new Geometry2D.Point2D(hostStart.X, hostStart.Y),
                  EndPoint = new Geometry2D.Point2D(hostEnd.X, hostEnd.Y),
                  FirstSide = new Geometry2D.Point2D(pieceStart.X + normal.X * offset, pieceStart.Y + normal.Y * offset),
                  SecondSide = new Geometry2D.Point2D(pieceEnd.X + normal.X * offset, pieceEnd.Y + normal.Y * offset),
                  HasStartLink = piece.AtHostStart,
                  HasEndLink = piece.AtHostEnd,
                  Direction = new Geometry2D.Point2D(normal.X * side, normal.Y * side),
                  Radius = Math.Abs(offset),
                  Heading = piece.BottomZ,
                  StartNeighbors = plan.Host.JoinedAtStart.Select(id => GetHostOrder(hostOrder, id)).ToList(),
                  EndNeighbors = plan.Host.JoinedAtEnd.Select(id => GetHostOrder(hostOrder, id)).ToList()
                };
                strands.Add(strand);
                lineSweeps.Add(sweepPiece);
              }
            }
          }

          Stitcher.StitchResult stitched = Stitcher.Stitch(strands);
          report.CornersSkippedBusy += stitched.SkippedGroups;
          report.CornersSkippedMixed += stitched.JoinedCount;
          report.CornersSkippedParallel += stitched.RadiusMismatches;
          report.CornersSkippedFar += stitched.FallbackCount;

          // Maps each straight piece back to its strand, so its wall is built from the strand's
          // side points as Stitcher returns them.
          Dictionary<SweepPiece, int> strandIndex = new Dictionary<SweepPiece, int>();
          for(int i = 0; i < lineSweeps.Count; i++)
          {
            strandIndex[lineSweeps[i]] = i;
          }

          foreach(SweepPiece sweepPiece in allSweeps)
          {
            SkirtingRow row = sweepPiece.SweepRow;
            SkirtingPiece piece = sweepPiece.SweepPieceData;
            SkirtingHost host = sweepPiece.SweepPlan.Host;
            double width = pieceWidths[row];
            double levelZ = host.LevelZ;

            // Straight pieces are built from their strand's side points at the level height, and
            // other pieces are offset from the host curve. Both give null below 20 mm, which
            // counts as too short.
            Curve curve = null;
            if(strandIndex.TryGetValue(sweepPiece, out int index))
            {
              Stitcher.Strand strand = strands[index];
              XYZ start = new XYZ(strand.FirstSide.X, strand.FirstSide.Y, levelZ);
              XYZ end = new XYZ(strand.SecondSide.X, strand.SecondSide.Y, levelZ);
              if(start.DistanceTo(end) >= MinimumCurveLength)
              {
                try
                {
                  curve = Line.CreateBound(start, end);
                }
                catch
                {
                  curve = null;
                }
              }
            }
            else
            {
              curve = CreateOffsetCurve(host.Curve, piece.Station0, piece.Station1, GetLateralOffset(host, piece, width, fit), levelZ);
            }

            if(curve == null)
            {
              report.PiecesTooShort++;
              continue;
            }

            try
            {
              // Height has a 1 mm floor. The base offset is the piece bottom minus the level
              // elevation, so a bottom at 10.1 ft on a level at 10 ft gives an offset of 0.1 ft.
              double height = Math.Max(piece.Height, Geometry2D.MmToFeet(1d));
              Wall wall = Wall.Create(doc, curve, pieceTypes[row], host.LevelId, height, piece.BottomZ - levelZ, false, false);
              if(wall == null)
              {
                report.PiecesRefusedByRevit++;
                continue;
              }
              // Parameters are set only where present and writable, and the comment records the
              // host id text. Joins at both ends are disallowed, so the new wall joins nothing
              // until the corner pass allows it.
              SetParameter(wall, BuiltInParameter.WALL_KEY_REF_PARAM, 0);
              SetParameter(wall, BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, 0);
              if(host.WorksetId >= 0)
              {
                SetParameter(wall, BuiltInParameter.ELEM_PARTITION_PARAM, host.WorksetId);
              }
              SetParameter(wall, BuiltInParameter.PHASE_CREATED, host.PhaseCreatedId);
              SetParameter(wall, BuiltInParameter.PHASE_DEMOLISHED, host.PhaseDemolishedId);
              SetParameter(wall, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StringTable.GetString3346() + ElementSelection.ToIdText(host.HostId));
              try
              {
                WallUtils.DisallowWallJoinAtEnd(wall, 0);
              }
              catch
              {
              }
              try
              {
                WallUtils.DisallowWallJoinAtEnd(wall, 1);
              }
              catch
              {
              }
              sweepPiece.CreatedWallId = wall.Id;
              created.Add(sweepPiece);
            }
            catch(Exception ex)
            {
              report.PiecesRefusedByRevit++;
              // Only the first refusal's exception summary is kept.
              if(report.FirstRefusal.Length == 0)
              {
                report.FirstRefusal = ErrorMessages.SummarizeException(ex);
              }
            }
          }

          // The document is regenerated so the new walls exist before their ends are allowed to
          // join. A corner counts as mitred only when, after allowing both ends and regenerating,
          // each end joins the other wall and nothing else. Otherwise both ends are disallowed
          // again and the corner is left open.
          if(stitched.Joins.Count > 0)
          {
            try
            {
              doc.Regenerate();
            }
            catch
            {
            }
            foreach(Stitcher.StrandJoin join in stitched.Joins)
            {
              SweepPiece first = lineSweeps[join.FirstStrand];
              SweepPiece second = lineSweeps[join.SecondStrand];
              // A join whose two walls were not both created is skipped without being counted.
              if(first.CreatedWallId == null || second.CreatedWallId == null)
              {
                continue;
              }
              Wall firstWall = doc.GetElement(first.CreatedWallId) as Wall;
              Wall secondWall = doc.GetElement(second.CreatedWallId) as Wall;
              if(firstWall == null || secondWall == null)
              {
                continue;
              }

              bool mitred;
              try
              {
                WallUtils.AllowWallJoinAtEnd(firstWall, join.FirstSide);
                WallUtils.AllowWallJoinAtEnd(secondWall, join.SecondSide);
                doc.Regenerate();
                mitred = IsJoinedOnlyTo(firstWall, join.FirstSide, secondWall.Id)
                    && IsJoinedOnlyTo(secondWall, join.SecondSide, firstWall.Id);
              }
              catch
              {
                mitred = false;
              }

              if(mitred)
              {
                report.CornersMitred++;
                continue;
              }
              try
              {
                WallUtils.DisallowWallJoinAtEnd(firstWall, join.FirstSide);
              }
              catch
              {
              }
              try
              {
                WallUtils.DisallowWallJoinAtEnd(secondWall, join.SecondSide);
              }
              catch
              {
              }
              report.CornersLeftOpen++;
            }
          }

          foreach(SweepPiece sweepPiece in created)
          {
            // Embedding joins the new wall to its host with the new wall cutting the host. When
            // the host is the cutting element, the join order is switched.
            bool hostMoved = movedHosts.Contains(ElementSelection.ToIdValue(sweepPiece.SweepPlan.Host.HostId));
            // In AsTheSweepWas, a wall is joined into its host only when the measured piece
            // reached past the host face by more than OverlapTolerance. In the other fits a wall
            // is joined unless its host was set back (movedHosts is empty outside HostMovesBack).
            bool embed = fit == SkirtingFit.AsTheSweepWas
                ? sweepPiece.SweepPieceData.OverlapFeet > OverlapTolerance
                : !hostMoved;
            if(!embed)
            {
              continue;
            }
            Wall wall = doc.GetElement(sweepPiece.CreatedWallId) as Wall;
            Element hostElement = doc.GetElement(sweepPiece.SweepPlan.Host.HostId);
            if(wall == null || hostElement == null)
            {
              continue;
            }
            try
            {
              if(!JoinGeometryUtils.AreElementsJoined(doc, wall, hostElement))
              {
                JoinGeometryUtils.JoinGeometry(doc, wall, hostElement);
              }
              if(JoinGeometryUtils.IsCuttingElementInJoin(doc, hostElement, wall))
              {
                JoinGeometryUtils.SwitchJoinOrder(doc, wall, hostElement);
              }
              report.HostsJoinedForEmbed++;
            }
            catch(Exception ex)
            {
              report.Note(StringTable.GetString3347() + ErrorMessages.SummarizeException(ex));
            }
          }

          // A failed commit rolls back the whole group, dropping the walls and host moves of this
          // transaction.
          if(transaction.Commit() != TransactionStatus.Committed)
          {
            report.RolledBack = true;
            try
            {
              group.RollBack();
            }
            catch
            {
            }
            foreach(string message in failures.Messages)
            {
              report.Warnings.Add(message);
            }
            return;
          }
        }

        // Only walls still valid after the commit are marked created and listed on their plan; the
        // later checks and counts rely on IsCreated.
        foreach(SweepPiece sweepPiece in created)
        {
          Wall wall = doc.GetElement(sweepPiece.CreatedWallId) as Wall;
          sweepPiece.IsCreated = wall != null && wall.IsValidObject;
          if(sweepPiece.IsCreated)
          {
            sweepPiece.SweepPlan.CreatedIds.Add(sweepPiece.CreatedWallId);
          }
        }

        using(Transaction cleanup = new Transaction(doc, StringTable.GetString3348()))
        {
          cleanup.Start();
          FailureHandlingOptions options = cleanup.GetFailureHandlingOptions();
          options.SetFailuresPreprocessor(failures);
          options.SetClearAfterRollback(true);
          cleanup.SetFailureHandlingOptions(options);

          // unwound holds the ids of walls deleted during cleanup, so none is deleted or counted
          // twice and none appears in the final tally.
          HashSet<long> unwound = new HashSet<long>();
          // Type rows are handled per wall type, because all sweeps leaving one type go through a
          // single compound structure edit.
          foreach(IGrouping<long, SkirtingRow> typeGroup in included
              .Where(r => !r.IsInstanceSweep)
              .GroupBy(r => ElementSelection.ToIdValue(r.HostTypeId)))
          {
            List<SkirtingRow> typeRows = typeGroup.ToList();
            WallType wallType = doc.GetElement(typeRows[0].HostTypeId) as WallType;
            if(wallType == null)
            {
              continue;
            }

            List<SkirtingHost> hostsToPark = new List<SkirtingHost>();
            List<SkirtingHost> convertedHosts = new List<SkirtingHost>();
            // A host is complete when, for every row of this type that has a plan for it, the plan
            // is Buildable, the host is selected wherever onlySelectedHosts requires it, and every
            // piece got a created wall. Incomplete hosts must move to a parking type before the
            // sweeps leave the shared type.
            foreach(SkirtingHost host in typeRows.SelectMany(r => r.Plans).Select(p => p.Host).Distinct())
            {
              bool complete = true;
              foreach(SkirtingRow row in typeRows)
              {
                SkirtingWallPlan plan = row.Plans.FirstOrDefault(p => p.Host == host);
                if(plan == null)
                {
                  continue;
                }
                if(!plan.Buildable || onlySelectedHosts && !host.Selected)
                {
                  complete = false;
                  break;
                }
                if(created.Count(p => p.SweepPlan == plan && p.IsCreated) < plan.Pieces.Count)
                {
                  complete = false;
                  break;
                }
              }
              (complete ? convertedHosts : hostsToPark).Add(host);
            }

            // With no complete host, the type is left unchanged and all walls created for its rows
            // are deleted.
            if(convertedHosts.Count == 0)
            {
              UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow)), unwound, report);
              report.TypesNotConverted++;
              report.Note(wallType.Name + StringTable.GetString3349());
              continue;
            }

            if(hostsToPark.Count > 0)
            {
              // If any incomplete host cannot be retyped, such as a grouped, stacked or
              // other-user-owned wall, the whole type is abandoned. The note names up to three
              // distinct reasons.
              if(hostsToPark.Any(h => !h.Retypable))
              {
                UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow)), unwound, report);
                report.TypesNotConverted++;
                IEnumerable<string> reasons = hostsToPark
                    .Where(h => !h.Retypable)
                    .Select(h => h.Problem ?? (h.IsGroupMember ? StringTable.GetCachedString4557() : StringTable.GetCachedString4556()))
                    .Distinct()
                    .Take(3);
                report.Note(wallType.Name + StringTable.SeparatorText() + hostsToPark.Count(h => !h.Retypable).ToString()
                    + StringTable.GetString3350() + string.Join(StringTable.GetString2631(), reasons) + StringTable.GetString3351());
                continue;
              }

              // Walls built on hosts that will keep their sweeps through the parking type are
              // deleted first, so those hosts end up with their original sweeps and no added
              // walls.
              UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow) && hostsToPark.Contains(p.SweepPlan.Host)), unwound, report);
              WallType parkingType = GetParkingType(doc, wallType, report);
              if(parkingType == null)
              {
                UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow)), unwound, report);
                report.TypesNotConverted++;
                report.Note(wallType.Name + StringTable.GetString3352());
                continue;
              }

              int parked = 0;
              int refused = 0;
              foreach(SkirtingHost host in hostsToPark)
              {
                Wall wall = doc.GetElement(host.HostId) as Wall;
                if(wall == null)
                {
                  continue;
                }
                try
                {
                  wall.ChangeTypeId(parkingType.Id);
                  parked++;
                }
                catch(Exception ex)
                {
                  refused++;
                  report.Note(StringTable.GetString3353() + parkingType.Name + StringTable.SeparatorText() + ErrorMessages.SummarizeException(ex));
                }
              }
              report.HostsParked += parked;
              // One refused retype abandons the type, while the hosts already parked keep the
              // parking type.
              if(refused > 0)
              {
                UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow)), unwound, report);
                report.TypesNotConverted++;
                report.Note(wallType.Name + StringTable.SeparatorText() + refused.ToString() + StringTable.GetString3354());
                continue;
              }
            }

            // Only vertically compound structures are edited. Each sweep is removed by its index
            // and checked to be gone, and any failure goes to the catch, which deletes the type's
            // new walls. The structure is written back only after the sweeps of all rows have been
            // removed.
            try
            {
              CompoundStructure structure = wallType.GetCompoundStructure();
              if(structure == null || !structure.IsVerticallyCompound)
              {
                throw new InvalidOperationException(StringTable.GetString3355());
              }
              int removed = 0;
              foreach(SkirtingRow row in typeRows)
              {
                structure.RemoveWallSweep(WallSweepType.Sweep, row.SweepIndex);
                if(structure.GetWallSweepsInfo(WallSweepType.Sweep).Any(s => s != null && s.Id == row.SweepIndex))
                {
                  throw new InvalidOperationException(StringTable.GetString3356() + row.SweepIndex.ToString() + StringTable.GetString3357());
                }
                removed++;
              }
              wallType.SetCompoundStructure(structure);
              report.SweepsRemoved += removed;
              report.TypesUpdated++;
            }
            catch(Exception ex)
            {
              UnwindPieces(doc, created.Where(p => typeRows.Contains(p.SweepRow)), unwound, report);
              report.TypesNotConverted++;
              report.Note(wallType.Name + StringTable.GetString3358() + ErrorMessages.SummarizeException(ex) + StringTable.GetString3359());
            }
          }

          // An instance row converts only when every plan's host is free of problems, its plan is
          // Buildable, its host is selected where required, and every piece was built. Then each
          // sweep element of the row is deleted, and a failed deletion is noted without stopping
          // the others.
          foreach(SkirtingRow row in included.Where(r => r.IsInstanceSweep))
          {
            bool complete = true;
            foreach(SkirtingWallPlan plan in row.Plans)
            {
              if(plan.Host.Problem != null)
              {
                complete = false;
                break;
              }
              if(!plan.Buildable || onlySelectedHosts && !plan.Host.Selected)
              {
                complete = false;
                break;
              }
              if(created.Count(p => p.SweepPlan == plan && p.IsCreated) < plan.Pieces.Count)
              {
                complete = false;
                break;
              }
            }

            if(!complete)
            {
              UnwindPieces(doc, created.Where(p => p.SweepRow == row), unwound, report);
              report.TypesNotConverted++;
              report.Note(row.HostTypeName + StringTable.GetString3360());
              continue;
            }

            foreach(ElementId sweepId in row.InstanceSweepIds)
            {
              try
              {
                doc.Delete(sweepId);
                report.InstanceSweepsDeleted++;
              }
              catch(Exception ex)
              {
                report.Note(StringTable.GetString3361() + ErrorMessages.SummarizeException(ex));
              }
            }
          }

          // A moved host that keeps none of its new walls returns to where it stood.
          foreach(KeyValuePair<ElementId, XYZ> moved in hostMoves)
          {
            // A host counts as kept when at least one created wall on it was not unwound.
            // Otherwise the move is reversed and the moved count is reduced.
            bool kept = created.Any(p => p.SweepPlan.Host.HostId == moved.Key && p.IsCreated
                && !unwound.Contains(ElementSelection.ToIdValue(p.CreatedWallId)));
            if(kept)
            {
              continue;
            }
            try
            {
              ElementTransformUtils.MoveElement(doc, moved.Key, moved.Value.Negate());
              report.HostsMovedBack--;
            }
            catch(Exception ex)
            {
              report.Note(StringTable.GetString3345() + ErrorMessages.SummarizeException(ex));
            }
          }

          // A failed commit here rolls back both transactions through the group.
          if(cleanup.Commit() != TransactionStatus.Committed)
          {
            report.RolledBack = true;
            try
            {
              group.RollBack();
            }
            catch
            {
            }
            foreach(string message in failures.Messages)
            {
              report.Warnings.Add(message);
            }
            return;
          }

          // The final tally counts only walls that were created, not unwound and still present,
          // together with the lengths of their pieces.
          foreach(SweepPiece sweepPiece in created)
          {
            if(sweepPiece.IsCreated
                && !unwound.Contains(ElementSelection.ToIdValue(sweepPiece.CreatedWallId))
                && doc.GetElement(sweepPiece.CreatedWallId) != null)
            {
              report.CreatedIds.Add(sweepPiece.CreatedWallId);
              report.LengthCreatedFeet += sweepPiece.SweepPieceData.LengthFeet;
            }
          }
          report.WallsCreated = report.CreatedIds.Count;
        }

        // Assimilate merges both transactions into one undoable step.
        group.Assimilate();
      }

      // Warnings from both transactions are reported here on success; on rollback they were
      // already copied before returning.
      foreach(string message in failures.Messages)
      {
        report.Warnings.Add(message);
      }
    }

    /// <summary>
    /// Gives each host id a 1-based order on first sight, so hosts met as A, B, A get 1, 2, 1.
    /// Joined walls that carry no piece get an order too.
    /// </summary>
    private static int GetHostOrder(Dictionary<long, int> hostOrder, ElementId hostId)
    {
      long key = ElementSelection.ToIdValue(hostId);
      if(!hostOrder.TryGetValue(key, out int order))
      {
        order = hostOrder.Count + 1;
        hostOrder[key] = order;
      }
      return order;
    }

    /// <summary>
    /// True only when at least one element other than the wall joins at that end and every such
    /// element is otherId.
    /// </summary>
    private static bool IsJoinedOnlyTo(Wall wall, int end, ElementId otherId)
    {
      LocationCurve location = wall.Location as LocationCurve;
      if(location == null)
      {
        return false;
      }
      bool found = false;
      foreach(Element element in location.get_ElementsAtJoin(end))
      {
        if(element == null || element.Id == wall.Id)
        {
          continue;
        }
        if(element.Id != otherId)
        {
          return false;
        }
        found = true;
      }
      return found;
    }

    /// <summary>
    /// Deletes walls made for pieces whose type could not be finished.
    /// </summary>
    private static void UnwindPieces(Document doc, IEnumerable<SweepPiece> pieces, HashSet<long> unwound, SkirtingReport report)
    {
      // Skips pieces without a wall id and pieces already unwound. A wall already gone from the
      // document still counts as unwound. If deletion throws, the id is not recorded, but it is
      // still removed from the plan's created list.
      foreach(SweepPiece piece in pieces)
      {
        if(piece.CreatedWallId == null)
        {
          continue;
        }
        long key = ElementSelection.ToIdValue(piece.CreatedWallId);
        if(unwound.Contains(key))
        {
          continue;
        }
        try
        {
          if(doc.GetElement(piece.CreatedWallId) != null)
          {
            doc.Delete(piece.CreatedWallId);
          }
          unwound.Add(key);
          report.WallsUnwound++;
        }
        catch
        {
        }
        piece.SweepPlan.CreatedIds.Remove(piece.CreatedWallId);
      }
    }

    /// <summary>
    /// Resolves the wall type for a row's new walls, and its width. An explicit choice is used as
    /// it is and fails when missing or of zero width. The automatic choice needs a row width and
    /// then reuses a cached type, or an existing basic type named after the row label within 1 mm
    /// of that width. Failing both, it duplicates the host type, or else the first basic type, as a
    /// single-layer type of the row width and material.
    /// </summary>
    private static bool TryGetPieceWallType(Document doc, SkirtingRow row, Dictionary<string, ElementId> typeCache, SkirtingReport report, out ElementId typeId, out double width)
    {
      typeId = ElementId.InvalidElementId;
      width = 0d;

      SkirtingTypeChoice choice = row.ChosenType;
      if(choice != null && !choice.IsAuto && choice.WallTypeId != ElementId.InvalidElementId)
      {
        WallType chosen = doc.GetElement(choice.WallTypeId) as WallType;
        if(chosen == null)
        {
          return false;
        }
        typeId = chosen.Id;
        width = GetTypeWidth(chosen);
        return width > 0d;
      }

      if(row.WidthFeet <= 0d)
      {
        return false;
      }

      string typeName = GetRowLabel(doc, row);
      // The cache is keyed by label, so rows sharing a label share one type within a run.
      if(typeCache.TryGetValue(typeName, out ElementId cachedId))
      {
        typeId = cachedId;
        width = row.WidthFeet;
        return true;
      }

      WallType existing = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
          .Where(t => t.Name == typeName || t.Name.StartsWith(typeName + StringTable.StringAt696(), StringComparison.Ordinal))
          .ToList()
          .FirstOrDefault(t => IsBasicWallType(t) && Math.Abs(GetTypeWidth(t) - row.WidthFeet) <= Geometry2D.MmToFeet(1d));
      if(existing != null)
      {
        typeCache[typeName] = existing.Id;
        typeId = existing.Id;
        width = GetTypeWidth(existing);
        report.TypesReused++;
        return true;
      }

      // A free name is searched by appending the counters 2 to 99, and the first unused one is
      // taken. Any failure of the duplication that follows is caught and noted.
      string newName = typeName;
      HashSet<string> names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Select(t => t.Name));
      for(int n = 2; names.Contains(newName) && n < 100; n++)
      {
        newName = typeName + StringTable.StringAt696() + n.ToString() + StringTable.StringAt697();
      }

      try
      {
        WallType source = doc.GetElement(row.HostTypeId) as WallType;
        if(source == null)
        {
          source = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(IsBasicWallType);
        }
        if(source == null)
        {
          return false;
        }
        WallType duplicate = source.Duplicate(newName) as WallType;
        if(duplicate == null)
        {
          return false;
        }

        // A single finish layer is tried first. If the document rejects it, a structure layer of
        // the same width and material is used instead and a note is added.
        CompoundStructure structure = CompoundStructure.CreateSingleLayerCompoundStructure(
            MaterialFunctionAssignment.Finish1, row.WidthFeet, row.MaterialId ?? ElementId.InvalidElementId);
        if(!structure.IsValid(doc, out IDictionary<int, CompoundStructureError> errors, out IDictionary<int, int> twoLayerErrors))
        {
          structure = CompoundStructure.CreateSingleLayerCompoundStructure(
              MaterialFunctionAssignment.Structure, row.WidthFeet, row.MaterialId ?? ElementId.InvalidElementId);
          report.Note(newName + StringTable.GetString3362());
        }
        duplicate.SetCompoundStructure(structure);
        // FUNCTION_PARAM is set to 0, and a note is added when the row has no material to assign.
        SetParameter(duplicate, BuiltInParameter.FUNCTION_PARAM, 0);
        SetParameter(duplicate, BuiltInParameter.WINDOW_TYPE_ID, StringTable.DefaultText());
        if(row.MaterialId == null || row.MaterialId == ElementId.InvalidElementId)
        {
          report.Note(newName + StringTable.GetString3363());
        }

        typeCache[typeName] = duplicate.Id;
        typeId = duplicate.Id;
        width = row.WidthFeet;
        report.TypesCreated++;
        return true;
      }
      catch(Exception ex)
      {
        report.Note(StringTable.GetString3364() + newName + StringTable.SeparatorText() + ErrorMessages.SummarizeException(ex));
        return false;
      }
    }

    /// <summary>
    /// A copy of the original wall type that keeps its sweeps, for hosts that cannot be converted.
    /// </summary>
    private static WallType GetParkingType(Document doc, WallType wallType, SkirtingReport report)
    {
      // Reuses an existing type of the parking name when it is basic and has at least as many
      // sweeps as the source type; otherwise it duplicates the source under that name or a
      // numbered variant. Cleanup calls this before the source's sweeps are removed, so a new
      // duplicate keeps them. A failure is noted and null returned.
      string parkingName = wallType.Name + StringTable.GetString3365();
      WallType existing = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
          .FirstOrDefault(t => t.Name == parkingName);
      if(existing != null)
      {
        if(IsBasicWallType(existing) && GetTypeSweeps(existing).Count >= GetTypeSweeps(wallType).Count)
        {
          return existing;
        }
        HashSet<string> names = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().Select(t => t.Name));
        string candidate = parkingName;
        for(int n = 2; names.Contains(candidate) && n < 100; n++)
        {
          candidate = parkingName + StringTable.StringAt696() + n.ToString() + StringTable.StringAt697();
        }
        parkingName = candidate;
      }

      try
      {
        return wallType.Duplicate(parkingName) as WallType;
      }
      catch(Exception ex)
      {
        report.Note(StringTable.GetString3364() + parkingName + StringTable.SeparatorText() + ErrorMessages.SummarizeException(ex));
        return null;
      }
    }

    /// <summary>
    /// Sets an integer parameter when it is present and writable, ignoring failures.
    /// </summary>
    private static void SetParameter(Element element, BuiltInParameter parameterId, int value)
    {
      try
      {
        Parameter parameter = element.get_Parameter(parameterId);
        if(parameter != null && !parameter.IsReadOnly)
        {
          parameter.Set(value);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Skips null and invalid ids, so an unset phase or missing value is never written.
    /// </summary>
    private static void SetParameter(Element element, BuiltInParameter parameterId, ElementId value)
    {
      if(value == null || value == ElementId.InvalidElementId)
      {
        return;
      }
      try
      {
        Parameter parameter = element.get_Parameter(parameterId);
        if(parameter != null && !parameter.IsReadOnly)
        {
          parameter.Set(value);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// A null string is written as the default text.
    /// </summary>
    private static void SetParameter(Element element, BuiltInParameter parameterId, string value)
    {
      try
      {
        Parameter parameter = element.get_Parameter(parameterId);
        if(parameter != null && !parameter.IsReadOnly)
        {
          parameter.Set(value ?? StringTable.DefaultText());
        }
      }
      catch
      {
      }
    }

    #endregion

    #region Nested types

    /// <summary>
    /// Ties one measured piece to its row and plan, and carries the wall made for it and whether
    /// that wall survived the first commit. It has no equality override, so as a dictionary key it
    /// is matched by reference.
    /// </summary>
    private sealed class SweepPiece
    {
      public SkirtingRow SweepRow;
      public SkirtingWallPlan SweepPlan;
      public SkirtingPiece SweepPieceData;
      public ElementId CreatedWallId;
      public bool IsCreated;
    }

    /// <summary>
    /// Keeps the warnings and errors Revit raises, and rolls back when a group would be broken.
    /// </summary>
    private sealed class FailureCollector : IFailuresPreprocessor
    {
      /// <summary>
      /// Distinct messages from every transaction that uses this collector, with errors prefixed.
      /// </summary>
      public readonly List<string> Messages = new List<string>();

      /// <summary>
      /// Warnings are recorded and deleted so they do not stop the commit. Errors are recorded, and
      /// for group atom failures the transaction is rolled back at once; other errors take their
      /// default resolution where one exists. Messages are de-duplicated by their text.
      /// </summary>
      public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
      {
        foreach(FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
          string text;
          try
          {
            text = failure.GetDescriptionText();
          }
          catch
          {
            text = StringTable.GetCachedString4418();
          }

          if(failure.GetSeverity() == FailureSeverity.Warning)
          {
            if(!Messages.Contains(text))
            {
              Messages.Add(text);
            }
            failuresAccessor.DeleteWarning(failure);
            continue;
          }

          string errorText = StringTable.GetCachedString4419() + text;
          if(!Messages.Contains(errorText))
          {
            Messages.Add(errorText);
          }
          if(IsGroupFailure(failure))
          {
            return FailureProcessingResult.ProceedWithRollBack;
          }
          try
          {
            if(failure.HasResolutions())
            {
              failuresAccessor.ResolveFailure(failure);
            }
          }
          catch
          {
          }
        }
        return FailureProcessingResult.Continue;
      }

      /// <summary>
      /// Matches the four group failure definitions raised when an edit would change a member of a
      /// placed group. An exception counts as no match.
      /// </summary>
      private static bool IsGroupFailure(FailureMessageAccessor failure)
      {
        try
        {
          FailureDefinitionId id = failure.GetFailureDefinitionId();
          return id == BuiltInFailures.GroupFailures.AtomViolationWhenMultiPlacedInstances
              || id == BuiltInFailures.GroupFailures.AtomViolationWhenOnePlaceInstance
              || id == BuiltInFailures.GroupFailures.AtomTouchedNotAllowed
              || id == BuiltInFailures.GroupFailures.AtomTouchedNotAllowedDelete;
        }
        catch
        {
          return false;
        }
      }
    }

    #endregion
  }
}
