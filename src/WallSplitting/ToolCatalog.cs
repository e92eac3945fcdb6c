/*
 * Holds the static catalog of commands. Each entry pairs a panel name and a display name with the
 * command type to run and a description. The list is built on the first read of ToolList, and that
 * same instance is returned afterwards. Entries keep their declaration order and are grouped by
 * the panel-name string they share, so any code that walks the list in order meets the panels in
 * that sequence.
 */
using System;
using System.Collections.Generic;
using App.Resources;
using PELBEZA;
using PELBEZA.Models;

namespace WallSplitting
{
    /// <summary>
    /// Callers need no setup, because the first ToolList access builds the catalog.
    /// </summary>
    public static class ToolCatalog
    {
        /// <summary>
        /// Null until the first ToolList read. After that it holds the built list for the rest of
        /// the process.
        /// </summary>
        private static List<ToolEntry> tools;

        /// <summary>
        /// Every read after the first returns the same list object, so changes made through this
        /// IList are seen by later readers.
        /// </summary>
        public static IList<ToolEntry> ToolList
        {
            get
            {
                // Building happens only while tools is null, so BuildTools runs once in normal use
                // and later reads skip it.
                if (tools == null)
                {
                    tools = BuildTools();
                }
                return tools;
            }
        }

        /// <summary>
        /// Only copies its arguments into a new ToolEntry. Neither the type nor the texts are
        /// checked.
        /// </summary>
        private static ToolEntry CreateEntry(string panelName, string name, Type commandType, string description)
        {
            return new ToolEntry { PanelName = panelName, Name = name, CommandType = commandType, Description = description };
        }

        /// <summary>
        /// Each call creates fresh entries, and all their texts come from StringTable. Lines that
        /// share a panel-name call form one group, in the order they are listed.
        /// </summary>
        private static List<ToolEntry> BuildTools()
        {
            // To add a tool, add a CreateEntry line inside the group for its panel. Its place in
            // the list sets where it falls among the other tools of that panel.
            return new List<ToolEntry>
            {
                CreateEntry(StringTable.GetString16(), StringTable.GetString3388(), typeof(NamingSchemaCommand), StringTable.GetString3389()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3390(), typeof(FineTuningCommand), StringTable.GetString3391()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3392(), typeof(NamingConventionCommand), StringTable.GetString3393()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3394(), typeof(WorksetsCommand), StringTable.GetString3395()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3396(), typeof(LevelNamingCommand), StringTable.GetString3397()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3398(), typeof(ViewTemplateNamingCommand), StringTable.GetString3399()),
                CreateEntry(StringTable.GetString16(), StringTable.GetString3400(), typeof(BrowserNamingCommand), StringTable.GetString3401()),

                CreateEntry(StringTable.GetString64(), StringTable.GetString3402(), typeof(SharedParametersCommand), StringTable.GetString3403()),
                CreateEntry(StringTable.GetString64(), StringTable.GetString3404(), typeof(ParamFindReplaceCommand), StringTable.GetString3405()),

                CreateEntry(StringTable.GetString78(), StringTable.GetString3406(), typeof(SheetXCommand), StringTable.GetString3407()),

                CreateEntry(StringTable.GetString86(), StringTable.GetString3408(), typeof(DuctWeightsCommand), StringTable.GetString3409()),
                CreateEntry(StringTable.GetString86(), StringTable.GetString3410(), typeof(DuctInsulationCommand), StringTable.GetString3411()),
                CreateEntry(StringTable.GetString86(), StringTable.GetString3412(), typeof(DuctLiningCommand), StringTable.GetString3413()),
                CreateEntry(StringTable.GetString86(), StringTable.GetString3414(), typeof(RoomStampCommand), StringTable.GetString3415()),
                CreateEntry(StringTable.GetString86(), StringTable.GetString3416(), typeof(PanelCircuitArrangerCommand), StringTable.GetString3417()),

                CreateEntry(StringTable.GetString113(), StringTable.GetString3418(), typeof(RehostCommand), StringTable.GetString3419()),
                CreateEntry(StringTable.GetString121(), StringTable.GetString123(), typeof(AuditCommand), StringTable.GetString3420()),
                CreateEntry(StringTable.GetString121(), StringTable.GetString3421(), typeof(HealthCheckCommand), StringTable.GetString3422()),
                CreateEntry(StringTable.GetString121(), StringTable.StringAt374(), typeof(ModelSnapshotCommand), StringTable.GetString3423()),
                CreateEntry(StringTable.GetString121(), StringTable.GetString3424(), typeof(NamingDashboardCommand), StringTable.GetString3425()),
                CreateEntry(StringTable.GetString121(), StringTable.GetStringAt1712(), typeof(DisconnectedMepCommand), StringTable.GetString3426()),
                CreateEntry(StringTable.GetString121(), StringTable.GetString3427(), typeof(ContextExportCommand), StringTable.GetString3428()),

                CreateEntry(StringTable.GetString160(), StringTable.GetString162(), typeof(ScheduleBuilderCommand), StringTable.GetString3429()),
                CreateEntry(StringTable.GetString160(), StringTable.GetStringAt1604(), typeof(EquipmentScheduleCommand), StringTable.GetString3430()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString175(), typeof(JustificationCommand), StringTable.GetString3431()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString181(), typeof(AssignCostCodesCommand), StringTable.GetString3432()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString3433(), typeof(CopyFromLinkCommand), StringTable.GetString3434()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString3435(), typeof(LevelCopyCommand), StringTable.GetString3436()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString3437(), typeof(GridLevelAlignCommand), StringTable.GetString3438()),
                CreateEntry(StringTable.GetString160(), StringTable.GetString206(), typeof(MirrorCommand), StringTable.GetString3439()),

                CreateEntry(StringTable.GetString211(), StringTable.GetString3440(), typeof(WallAttachCommand), StringTable.GetString3441()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3442(), typeof(FloorToCeilingCommand), StringTable.GetString3443()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3444(), typeof(FloorFromWallsCommand), StringTable.GetString3445()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3446(), typeof(CeilingBulkheadCommand), StringTable.GetString3447()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3448(), typeof(CadToWallsCommand), StringTable.GetString3449()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3450(), typeof(SkirtingFromSweepCommand), StringTable.GetString3451()),
                CreateEntry(StringTable.GetString211(), StringTable.GetString3452(), typeof(WallSplitAtStructureCommand), StringTable.GetString3453()),

                CreateEntry(StringTable.GetString259(), StringTable.GetString3454(), typeof(CloudCollaborateCommand), StringTable.GetString3455()),
                CreateEntry(StringTable.GetString259(), StringTable.GetString3456(), typeof(NwcExportCommand), StringTable.GetString3457()),
                CreateEntry(StringTable.GetString259(), StringTable.GetString3458(), typeof(LinkReloadCommand), StringTable.GetString3459()),

                CreateEntry(StringTable.GetString282(), StringTable.GetString3460(), typeof(AboutCommand), StringTable.GetString3461()),
            };
        }
    }
}
