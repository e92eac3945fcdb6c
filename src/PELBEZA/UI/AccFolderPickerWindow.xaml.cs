/*
 * Lets the user pick a folder from the ACC hubs the signed-in Revit session can see, in a tree
 * filled on demand. Hubs are read when the window loads. Each node added gets a placeholder child
 * and an Expanded handler, and the first expansion replaces the placeholder with children fetched
 * from AccFolderService. Fetches block the UI thread, so Pump repaints the status first and the
 * wait cursor covers the call. Only Folder nodes enable OK, and Accept stores the node in
 * ChosenFolder and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PELBEZA.Models;
using App.Display;
using NodeKind = PELBEZA.Models.AccNodeKind;

namespace PELBEZA.UI
{
    /// <summary>
    /// Browse the ACC hubs the Revit session is signed in to and choose a folder.
    ///
    /// Children load on demand, when a node is expanded.
    /// </summary>
    public partial class AccFolderPickerWindow : Window
    {
        /// <summary>The chosen node.</summary>
        public AccTreeNode ChosenFolder { get; private set; }

        /// <summary>
        /// Bound as the tree's ItemsSource, so nodes added here appear at the top level.
        /// </summary>
        private readonly ObservableCollection<AccTreeNode> _roots = new ObservableCollection<AccTreeNode>();
        /// <summary>
        /// Keeps the selection handler from running on events raised before the constructor has
        /// finished.
        /// </summary>
        private bool _isInitialized;

        public AccFolderPickerWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            FolderTree.ItemsSource = _roots;
            // Hubs load on Loaded, not in the constructor, so the window is already on screen and
            // can show its status during the wait.
            Loaded += (s, e) =>
            {
                LoadHubs();
            };
            _isInitialized = true;
        }

        /// <summary>
        /// Both texts are optional; null or empty keeps the XAML defaults.
        /// </summary>
        public AccFolderPickerWindow(string eyebrow, string heading)
            : this()
        {
            if (!string.IsNullOrEmpty(eyebrow)) EyebrowText.Text = eyebrow;
            if (!string.IsNullOrEmpty(heading)) HeadingText.Text = heading;
        }

        private void LoadHubs()
        {
            Say("Loading your ACC hubs…");
            // Repaints before the blocking call so the loading text is visible.
            Pump();
            Mouse.OverrideCursor = Cursors.Wait;

            List<AccTreeNode> hubs;
            try
            {
                hubs = AccFolderService.GetHubs(false);
            }
            catch (Exception ex)
            {
                // On failure the error becomes the only root node; the finally block still clears
                // the wait cursor before the return.
                _roots.Add(Message("Could not read your ACC hubs: " + ErrorFormatter.Describe(ex)));
                Say("Could not read your ACC hubs.");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            foreach (var hub in hubs)
                _roots.Add(Lazy(hub));

            if (hubs.Count == 0)
                Say("The Autodesk account Revit is signed in with has no ACC hubs.");
            else
                Say(hubs.Count + " hub(s). Open one to see its projects.");

            // One hub means no choice to make - save a click.
            if (hubs.Count == 1) _roots[0].IsExpanded = true;
        }

        /// <summary>Give a node a placeholder child so WPF shows an expand arrow it can
        /// replace once the real children arrive.</summary>
        private AccTreeNode Lazy(AccTreeNode node)
        {
            node.Children.Add(new AccTreeNode { Kind = NodeKind.Loading, Name = "loading…" });
            // Every node gets the handler, leaves included, so the first expansion of any node
            // triggers a fetch.
            node.Expanded += OnExpanded;
            return node;
        }

        private static AccTreeNode Message(string text)
        {
            return new AccTreeNode { Kind = NodeKind.Message, Name = text };
        }

        /// <summary>
        /// ChildrenLoaded is set before the fetch so re-entry does not fetch twice. On failure it
        /// is reset, so collapsing and reopening the node tries again, with the error shown as the
        /// node's only child.
        /// </summary>
        private void OnExpanded(AccTreeNode node)
        {
            if (node.ChildrenLoaded) return;
            node.ChildrenLoaded = true;

            Say("Reading " + node.Breadcrumb + "…");
            Pump();
            Mouse.OverrideCursor = Cursors.Wait;

            List<AccTreeNode> children;
            try
            {
                children = AccFolderService.GetChildren(node);
            }
            catch (Exception ex)
            {
                node.Children.Clear();
                node.Children.Add(Message("Could not read this: " + ErrorFormatter.Describe(ex)));
                node.ChildrenLoaded = false;
                Say("Could not read " + node.Name + ".");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // The placeholder is removed only after a successful fetch.
            node.Children.Clear();

            foreach (var child in children)
                node.Children.Add(Lazy(child));

            // An empty result gets a message node so the open node does not look stuck; a hub's
            // children are projects, deeper levels hold folders.
            if (children.Count == 0)
                node.Children.Add(Message(node.Kind == NodeKind.Hub
                    ? "(no projects)" : "(no subfolders)"));

            Say(node.Breadcrumb);
        }

        /// <summary>
        /// Only a Folder can be chosen. A selected project gets a hint to open it; hubs,
        /// placeholders and messages show the empty text.
        /// </summary>
        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_isInitialized) return;

            var node = FolderTree.SelectedItem as AccTreeNode;
            bool canChoose = node != null && node.Kind == NodeKind.Folder;

            OkButton.IsEnabled = canChoose;
            ChosenText.Text = canChoose ? "Chosen: " + node.Breadcrumb
                : node != null && node.Kind == NodeKind.Project
                    ? "A project is not a folder — open it and pick the folder the models are in."
                    : "Nothing chosen yet.";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var node = FolderTree.SelectedItem as AccTreeNode;
            // Repeats the folder rule, so OK does nothing unless the selection is a folder.
            if (node == null || node.Kind != NodeKind.Folder) return;
            Accept(node);
        }

        private void Accept(AccTreeNode node)
        {
            // Callers read ChosenFolder once ShowDialog has returned true.
            ChosenFolder = node;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Say(string text)
        {
            try { StatusText.Text = text; }
            catch { }
        }

        /// <summary>
        /// Let the window repaint before it waits on ACC, so it does not go white
        /// and say "Not Responding" while it works.
        /// </summary>
        private void Pump()
        {
            // Invoking an empty action at Background priority makes the dispatcher first run
            // pending higher-priority work, rendering included, and then return.
            try
            {
                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { }));
            }
            catch { }
        }
    }
}
