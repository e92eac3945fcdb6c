/*
 * Lets the user pick an existing shared parameter from the application's shared parameter file, or
 * enter a group and name for a new one, then binds that definition to one target category of the
 * document before the window closes. The constructor fills the text fields from the caller's
 * defaults, then reads the file through SharedParameterService into group nodes shown in a tree;
 * Browse switches the file and reloads. A tree pick and a typed name replace each other, so OK
 * acts on whichever was set last. OK checks the picked type against the wanted spec, finds or
 * creates the definition when needed, binds it in one transaction, and sets ResultParameterName
 * and DialogResult to true only if binding succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using PELBEZA.Models;
using Microsoft.Win32;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// Picks an existing shared parameter from the open document's shared parameter file, or creates
    /// a new one in it. Bound to the target category on OK.
    /// </summary>
    public partial class ParameterPickerWindow : Window
    {
        private readonly Document _doc;
        private readonly global::Autodesk.Revit.ApplicationServices.Application _app;
        private readonly Category _targetCategory;
        private readonly ForgeTypeId _specTypeId;
        /// <summary>
        /// One service instance handles reading the file, creating definitions and binding them.
        /// </summary>
        private readonly SharedParameterService _service = new SharedParameterService();

        /// <summary>
        /// Rebuilt on each load; the search filter walks this list and toggles IsVisible on its
        /// nodes.
        /// </summary>
        private List<SharedParamGroupNode> _groups = new List<SharedParamGroupNode>();
        /// <summary>
        /// The parameter leaf picked in the tree; null means OK takes the new-name path.
        /// </summary>
        private SharedParamNode _selectedNode;

        /// <summary>
        /// The parameter the user ended up with: picked from the file, or created fresh. Null if they
        /// cancelled.
        /// </summary>
        public string ResultParameterName { get; private set; }

        public ParameterPickerWindow(Document doc, global::Autodesk.Revit.ApplicationServices.Application app,
                                     Category targetCategory, ForgeTypeId specTypeId,
                                     string purposeLabel, string defaultGroupName, string defaultParamName)
        {
            InitializeComponent();
            Icon = AppIcon.Source;

            // These fields must be set before LoadSpfName and LoadExisting run, since both read
            // _app and _doc.
            _doc = doc;
            _app = app;
            _targetCategory = targetCategory;
            _specTypeId = specTypeId;

            PurposeText.Text = purposeLabel;
            NewGroupBox.Text = defaultGroupName;
            NewNameBox.Text = defaultParamName;
            LoadSpfName();
            LoadExisting();
        }

        private void LoadSpfName()
        {
            string path = _service.GetSharedParameterFilename(_app);
            // Only the file name is shown, not the full path; an empty or whitespace path shows a
            // prompt instead.
            SpfNameText.Text = string.IsNullOrWhiteSpace(path) ? "(none set — click Browse)" : Path.GetFileName(path);
        }

        private void BrowseSpfButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Shared Parameter File",
                Filter = "Shared Parameter Files (*.txt)|*.txt|All files (*.*)|*.*"
            };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog leaves the
            // current file unchanged.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // If setting the path throws, neither refresh runs and the label and tree keep
                // showing the previous file.
                _service.SetSharedParameterFilename(_app, dlg.FileName);
                LoadSpfName();
                LoadExisting();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not set the shared parameter file:\n" + ex.Message, "Shared parameter file",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadExisting()
        {
            try
            {
                List<SharedParamRow> rows = _service.ReadSharedParameters(_app, _doc, out List<string> warnings);

                // Groups are sorted by name and each group's children by name; every child keeps
                // its Definition and a Parent link, so OK can use the definition without reading
                // the file again.
                _groups = rows
                    .GroupBy(r => r.GroupName)
                    .OrderBy(g => g.Key)
                    .Select(g =>
                    {
                        var node = new SharedParamGroupNode { Name = g.Key };
                        foreach (SharedParamRow r in g.OrderBy(x => x.Name))
                            node.Children.Add(new SharedParamNode
                            {
                                Name = r.Name,
                                TypeName = r.TypeName,
                                AlreadyBound = r.AlreadyBound,
                                Definition = r.Definition,
                                Parent = node,
                            });
                        return node;
                    })
                    .ToList();

                ExistingTree.ItemsSource = null;
                ExistingTree.ItemsSource = _groups;
                ExistingHeaderText.Text = $"EXISTING SHARED PARAMETERS ({rows.Count} found)";
                // The reloaded tree starts with no search text and nothing picked, so an old
                // selection cannot point into the replaced nodes.
                SearchBox.Text = "";
                _selectedNode = null;

                // Warnings are shown only when no rows were read; if any row loaded, they are not
                // shown.
                if (rows.Count == 0 && warnings.Count > 0)
                {
                    MessageBox.Show(string.Join(Environment.NewLine, warnings), "Shared parameter file",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                // Keep the caller's suggested group while the dropdown is filled with the groups
                // already in the file.
                string current = NewGroupBox.Text;
                // Assigning ItemsSource can change the editable combo box's Text, hence the save
                // before and restore after.
                NewGroupBox.ItemsSource = rows.Select(r => r.GroupName).Distinct().OrderBy(g => g).ToList();
                NewGroupBox.Text = current;
            }
            catch (Exception ex)
            {
                // On a read failure, _groups and the tree keep what they held before.
                MessageBox.Show("Could not read the shared parameter file:\n" + ex.Message, "Shared parameter file",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = (SearchBox.Text ?? "").Trim();
            bool filtering = !string.IsNullOrEmpty(filter);

            foreach (SharedParamGroupNode group in _groups)
            {
                // A matching group shows all its children. With filter "wall", group "Walls" shows
                // every child, while group "Doors" with a child "Wall Offset" shows only that
                // child and stays visible itself.
                bool groupMatches = group.Name?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                int shown = 0;

                foreach (SharedParamNode child in group.Children)
                {
                    // A null child name compares as false, so it matches only through an empty
                    // filter or its group.
                    bool match = !filtering || groupMatches ||
                                 (child.Name?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
                    child.IsVisible = match;
                    if (match) shown++;
                }

                group.IsVisible = !filtering || groupMatches || shown > 0;

                // Expansion changes only while filtering; clearing the filter leaves groups
                // expanded or collapsed as last set.
                if (filtering) group.IsExpanded = group.IsVisible;
            }
        }

        private void ExistingTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Group headers are not SharedParamNode, so picking one gives null and leaves the name
            // box alone.
            _selectedNode = e.NewValue as SharedParamNode;
            // The name box's TextChanged then sees empty text and does not undo this selection.
            if (_selectedNode != null)
                NewNameBox.Text = "";
        }

        private void NewNameBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing a new name overrides the tree selection.
            if (!string.IsNullOrWhiteSpace(NewNameBox.Text))
                _selectedNode = null;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            ExternalDefinition definition;

            if (_selectedNode != null)
            {
                // The picked parameter has to actually be what we will write. If it is a different
                // type, refuse it.
                string wantedType = SafeSpecTypeName(_specTypeId);
                // If either type name is empty, the check is skipped and the picked parameter is
                // accepted.
                if (!string.IsNullOrEmpty(wantedType)
                    && !string.IsNullOrEmpty(_selectedNode.TypeName)
                    && !string.Equals(wantedType, _selectedNode.TypeName, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        $"'{_selectedNode.Name}' stores {_selectedNode.TypeName}; this tool writes {wantedType}.\n\n" +
                        "Pick a parameter of the right type, or enter a name for a new one.",
                        "Wrong parameter type", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                definition = _selectedNode.Definition;
            }
            else
            {
                string name = NewNameBox.Text?.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    MessageBox.Show("Pick an existing parameter above, or enter a name for a new one.",
                        "Nothing chosen", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A blank group falls back to "PELBEZA".
                string group = string.IsNullOrWhiteSpace(NewGroupBox.Text) ? "PELBEZA" : NewGroupBox.Text.Trim();
                // Returns null with an error message when the definition cannot be found or
                // created; the name is trimmed, so surrounding spaces never reach the file.
                definition = _service.FindOrCreateSharedParameter(_app, group, name, _specTypeId, out string error);
                if (definition == null)
                {
                    MessageBox.Show(error ?? "Could not create the parameter.", "Shared parameter file",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // Bind it to the document now, so it can be used straight away.
            bool bound;
            ElementTally bindResult;
            try
            {
                // Binding modifies the document, so it needs an open transaction; if anything
                // throws, Commit is never reached and the transaction is rolled back when
                // disposed.
                using (var t = new Transaction(_doc, "PELBEZA - Ensure Parameter Bound"))
                {
                    t.Start();

                    // Bound under the Data group.
                    bindResult = _service.BindParameters(_doc, _app,
                        new[] { definition }, new[] { _targetCategory },
                        true, GroupTypeId.Data);
                    // A count above zero means a new binding was made; zero means none was
                    // created, for example when the parameter is already bound.
                    bound = bindResult.CreatedCount > 0;

                    // Otherwise add the category to the parameter's existing binding.
                    if (!bound)
                        bound = _service.AddCategoryToBinding(_doc, _app, _targetCategory, definition.Name, GroupTypeId.Data);

                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not bind the parameter:\n" + ex.Message, "Parameter not bound",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only when no exception occurred, so bindResult is always assigned here.
            if (!bound)
            {
                string explanation =
                    "'" + definition.Name + "' could not be made available on " + _targetCategory.Name + ", " +
                    "so it cannot be used here.\n\n" +
                    "Bind it to " + _targetCategory.Name + " in Manage ‣ Project Parameters, " +
                    "or pick a different parameter.";
                // Any warnings the binding step collected are appended to help the user see why it
                // failed.
                if (bindResult.Warnings.Count > 0)
                    explanation += "\n\nRevit said:\n" + string.Join("\n", bindResult.Warnings);

                MessageBox.Show(explanation, "Parameter not bound", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the name is handed back; the caller looks the parameter up again by this name.
            ResultParameterName = definition.Name;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves ResultParameterName null, which callers treat as cancelled.
            DialogResult = false;
        }

        /// <summary>
        /// Short name of a spec type id, so it can be checked against the type name stored in the
        /// shared parameter file.
        /// </summary>
        private static string SafeSpecTypeName(ForgeTypeId specTypeId)
        {
            try
            {
                // A null spec id gives an empty string, which switches off the type check in OK.
                string system = specTypeId?.TypeId ?? "";
                string tail = system.Split(':').LastOrDefault() ?? system;
                int dash = tail.IndexOf('-');
                // For an id like "x:length-2" the tail is "length-2", the dash sits at 6, and
                // "length" is returned; no dash, or one at position 0, returns the whole tail.
                return dash > 0 ? tail.Substring(0, dash) : tail;
            }
            catch { return ""; }
        }
    }
}
