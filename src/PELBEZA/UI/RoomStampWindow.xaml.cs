/*
 * Lets the user stamp room or space name and number parameters onto elements of chosen categories
 * in a Revit document. The constructor fills a Rooms/Spaces combo and builds one checkbox per
 * entry of the category table, with the category stored in each box's Tag. On Apply, the ticked
 * categories are read back from those boxes, matching instances are counted for a confirmation
 * prompt, and only after the user says Yes is the work handed to
 * ParameterWriter.WriteCategoryParameters. Its returned summary, or the exception message, is
 * shown in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Alignment;
using ElementPlacement;

namespace PELBEZA.UI
{
    /// <summary>
    /// Room &amp; Space Stamp UI: a Rooms/Spaces source toggle and a category list with
    /// MEP ticked by default.
    /// </summary>
    public partial class RoomStampWindow : Window
    {
        private readonly Document _doc;
        /// <summary>
        /// One writer instance per window, reused by every Apply click.
        /// </summary>
        private readonly ParameterWriter _service = new();
        /// <summary>
        /// Holds the generated checkboxes in table order so Apply can read their ticked state and
        /// Tag without walking the panel.
        /// </summary>
        private readonly List<CheckBox> _catChecks = new();

        /// <summary>
        /// Each entry gives the checkbox label, the Revit category it selects and whether it starts
        /// ticked; the first eight entries are ticked by default.
        /// </summary>
        private static readonly (string Label, BuiltInCategory Cat, bool Default)[] StampCategories = new[]
        {
            ("Pipes",                BuiltInCategory.OST_PipeCurves,        true),
            ("Pipe Fittings",        BuiltInCategory.OST_PipeFitting,       true),
            ("Pipe Accessories",     BuiltInCategory.OST_PipeAccessory,     true),
            ("Ducts",                BuiltInCategory.OST_DuctCurves,        true),
            ("Duct Fittings",        BuiltInCategory.OST_DuctFitting,       true),
            ("Duct Accessories",     BuiltInCategory.OST_DuctAccessory,     true),
            ("Air Terminals",        BuiltInCategory.OST_DuctTerminal,      true),
            ("Mechanical Equipment", BuiltInCategory.OST_MechanicalEquipment, true),
            ("Plumbing Fixtures",    BuiltInCategory.OST_PlumbingFixtures,  false),
            ("Sprinklers",           BuiltInCategory.OST_Sprinklers,        false),
            ("Lighting Fixtures",    BuiltInCategory.OST_LightingFixtures,  false),
            ("Lighting Devices",     BuiltInCategory.OST_LightingDevices,   false),
            ("Electrical Fixtures",  BuiltInCategory.OST_ElectricalFixtures,false),
            ("Electrical Equipment", BuiltInCategory.OST_ElectricalEquipment,false),
            ("Fire Alarm Devices",   BuiltInCategory.OST_FireAlarmDevices,  false),
            ("Communication Devices",BuiltInCategory.OST_CommunicationDevices,false),
            ("Data Devices",         BuiltInCategory.OST_DataDevices,       false),
            ("Security Devices",     BuiltInCategory.OST_SecurityDevices,   false),
        };

        public RoomStampWindow(Document doc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = doc;

            // Apply treats index 1 as Spaces and any other index as Rooms, so this order must
            // match that check.
            SourceCombo.ItemsSource = new List<string> { "Rooms", "Spaces" };
            SourceCombo.SelectedIndex = 0;

            foreach (var (label, cat, def) in StampCategories)
            {
                // Tag carries the category so Apply can recover it by cast instead of matching
                // label text.
                var cb = new CheckBox
                {
                    Content = label,
                    IsChecked = def,
                    Margin = new Thickness(0, 3, 0, 3),
                    FontSize = 12.5,
                    Foreground = (System.Windows.Media.Brush)FindResource("InkText"),
                    Tag = cat
                };
                _catChecks.Add(cb);
                CatPanel.Children.Add(cb);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing to true counts an unset or indeterminate
            // box as unticked.
            var selected = _catChecks.Where(c => c.IsChecked == true)
                                     .Select(c => (BuiltInCategory)c.Tag)
                                     .ToList();
            // With nothing ticked, Apply stops here, before any counting, prompt or writing.
            if (selected.Count == 0)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentDark");
                StatusText.Text = "Tick at least one category.";
                return;
            }

            bool useSpaces = SourceCombo.SelectedIndex == 1;

            int instanceCount;
            // The count is only for the prompt; any failure yields -1, which the prompt shows as
            // "an unknown number of", while 42 would read "onto 42 element(s)".
            try
            {
                var filter = new ElementMulticategoryFilter(selected);
                instanceCount = new FilteredElementCollector(_doc)
                    .WherePasses(filter)
                    .WhereElementIsNotElementType()
                    .GetElementCount();
            }
            catch { instanceCount = -1; }

            string nameParam   = useSpaces ? "BIM_Space Name"   : "BIM_Room Name";
            string numberParam = useSpaces ? "BIM_Space Number" : "BIM_Room Number";
            // Labels are taken from the same ticked boxes in table order, so the prompt lists
            // exactly the categories passed on.
            string catList = string.Join(", ", _catChecks.Where(c => c.IsChecked == true).Select(c => c.Content.ToString()!));
            string countNote = instanceCount >= 0 ? instanceCount.ToString() : "an unknown number of";

            var confirm = MessageBox.Show(
                $"This will create/bind '{nameParam}' and '{numberParam}' and write them onto {countNote} element(s) across:\n\n{catList}\n\nContinue?",
                "PELBEZA — Room / Space Stamp",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Declining returns before the button or cursor are touched, so nothing needs
            // restoring.
            if (confirm != MessageBoxResult.Yes) return;

            // The write runs synchronously on the UI thread; disabling the button and showing a
            // wait cursor keeps a second click from starting another run.
            ApplyButton.IsEnabled = false;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("InfoAccent");
            StatusText.Text = "Stamping…";

            try
            {
                string summary = _service.WriteCategoryParameters(_doc, _doc.Application, useSpaces, selected);
                // On success the status keeps the info colour set above and shows the writer's
                // summary verbatim.
                StatusText.Text = summary;
            }
            catch (Exception ex)
            {
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("AccentDark");
                StatusText.Text = "Failed: " + ex.Message;
                Notifier.ShowError("Room Stamp", "Could not stamp Room / Space onto the selected categories.", ex, _doc);
            }
            finally
            {
                // Runs on success and failure alike; without it the wait cursor and disabled
                // button would remain after an exception.
                System.Windows.Input.Mouse.OverrideCursor = null;
                ApplyButton.IsEnabled = true;
            }
        }
    }
}
