/*
 * Backs the Context Export window. The user picks a folder and which snapshots to write; Export
 * passes those choices to ModelReport.Export, shows progress labels while it runs, then lists what
 * was written, what failed and what was not chosen.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Context Export — writes the chosen JSON snapshots of the model (status, disconnected
    /// elements, health check, quantity records) into a folder. Read-only against the model.
    /// </summary>
    public partial class ContextExportWindow : Window
    {
        private readonly Document _doc;

        public ContextExportWindow(UIDocument uidoc)
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            _doc = uidoc?.Document;
            // The default folder under the user's Documents is only text in the box; nothing in
            // this window creates it.
            FolderBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PELBEZA context");
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens on whatever path is typed in the box, and the box changes only when
            // the user confirms a folder.
            var dlg = new OpenFolderDialog { Title = "Folder for the context export", InitialDirectory = FolderBox.Text };
            if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            string folder = FolderBox.Text?.Trim() ?? "";
            // A blank or whitespace-only folder, or a window opened without a document, stops
            // before any export.
            if (_doc == null || folder.Length == 0)
            {
                MessageBox.Show("Open a model and choose a folder first.", "Context Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var options = new ModelReport.ReportOptions
            {
                IncludeStatus = StatusCheck.IsChecked == true,
                IncludeDisconnected = DisconnectedCheck.IsChecked == true,
                IncludeHealth = HealthCheck.IsChecked == true,
                IncludeFamilies = FamiliesCheck.IsChecked == true
            };

            // The button is disabled and the cursor set to wait for the run; finally restores both
            // even when the export throws.
            ExportButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The callback writes each progress label into ResultText, and the summary below
                // replaces the last one.
                var result = ModelReport.Export(_doc, folder, options, label => ResultText.Text = label);
                ResultText.Text =
                    $"Written to {folder}:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", result.Written) +
                    (result.Failed.Count > 0 ? Environment.NewLine + "Failed:" + Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", result.Failed) : "") +
                    (result.Skipped.Count > 0 ? Environment.NewLine + "Not chosen: " + string.Join(", ", result.Skipped) : "");
            }
            catch (Exception ex)
            {
                ResultText.Text = "The export stopped: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ExportButton.IsEnabled = true;
            }
        }
    }
}
