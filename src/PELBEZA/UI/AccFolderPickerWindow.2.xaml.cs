using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alignment;
using CadWallImport;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    /// <summary>
    /// Browse Autodesk's Construction Cloud (ACC / BIM 360) for the folder the
    /// Revit workspace's models come from.
    /// </summary>
    public partial class AccFolderPickerWindow : Window
    {
        /// <summary>
        /// Set only by Accept, so it stays null after Cancel or closing the window.
        /// </summary>
        public AccTreeNode ChosenFolder { get; private set; }

        /// <summary>
        /// The live tree's roots. Kept as a collection we add to, rather than
        /// building the whole tree then assigning once: the user should see the
        /// window appear and populate rather than stare at a frozen pane.
        /// </summary>
        private readonly ObservableCollection<AccTreeNode> _roots = new ObservableCollection<AccTreeNode>();

        public AccFolderPickerWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
            FolderTree.ItemsSource = _roots;

            // Hubs load only once the window is shown, so the status line and wait cursor appear
            // in a visible window.
            Loaded += (s, e) => LoadHubs();
            // Set last, so selection changes raised while InitializeComponent builds the tree are
            // ignored.
            _isInitialized = true;
        }

        private bool _isInitialized;

        /// <summary>
        /// Only a folder can be chosen; for a hub or project the OK button stays
        /// disabled and the line below the tree says why.
        /// </summary>
        private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!_isInitialized)
                return;

            var node = FolderTree.SelectedItem as AccTreeNode;
            // The loading marker and message nodes can be selected too; they get "Nothing chosen
            // yet."
            bool isFolder = node != null && node.Kind == AccNodeKind.Folder;
            OkButton.IsEnabled = isFolder;
            ChosenText.Text = isFolder
                ? "Chosen: " + node!.Breadcrumb
                : node != null && node.Kind == AccNodeKind.Project
                    ? "A project is not a folder — open it and pick the folder the models are in."
                    : "Nothing chosen yet.";
        }

        private void LoadHubs()
        {
            Say("Loading your ACC hubs…");
            Pump();
            // The finally below clears the wait cursor even when the fetch throws.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            List<AccTreeNode> hubs;
            try
            {
                hubs = AccTreeBrowser.LoadHubs(false);
            }
            catch (Exception ex)
            {
                // The error is shown as a node in the tree, and the status line gives the short
                // form.
                _roots.Add(Message("Could not read your ACC hubs: " + ErrorMessages.SummarizeException(ex)));
                Say("Could not read your ACC hubs.");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            foreach (var h in hubs)
                _roots.Add(Lazy(h));
            Say(hubs.Count == 0
                ? "The Autodesk account Revit is signed in with has no ACC hubs."
                : $"{hubs.Count} hub(s). Open one to see its projects.");

            if (hubs.Count == 1)
                _roots[0].IsExpanded = true;   // single hub: nothing to choose
        }

        /// <summary>
        /// Puts the marker child that gives a node the expand arrow, without
        /// fetching anything yet. The hub, each project and every folder are
        /// read one at a time as they are opened.
        /// </summary>
        private AccTreeNode Lazy(AccTreeNode node)
        {
            // This marker is what makes the TreeView draw an expand arrow; a successful read
            // clears it.
            node.Children.Add(new AccTreeNode { Kind = AccNodeKind.Loading, Name = "loading…" });
            node.Expanded += OnExpanded;
            return node;
        }

        private static AccTreeNode Message(string text)
            => new AccTreeNode { Kind = AccNodeKind.Message, Name = text };

        private void OnExpanded(AccTreeNode node)
        {
            // The flag is set before fetching because Pump lets the dispatcher run, and a second
            // expand arriving then must not start another fetch for the same node.
            if (node.ChildrenLoaded)
                return;
            node.ChildrenLoaded = true;

            Say("Reading " + node.Breadcrumb + "…");
            Pump();
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            List<AccTreeNode> kids;
            try
            {
                kids = AccTreeBrowser.GetChildren(node);
            }
            catch (Exception ex)
            {
                // The error replaces the marker and the flag is reset, so a later expansion reads
                // again.
                node.Children.Clear();
                node.Children.Add(Message("Could not read this: " + ErrorMessages.SummarizeException(ex)));
                node.ChildrenLoaded = false;
                Say("Could not read " + node.Name + ".");
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            node.Children.Clear();
            foreach (var k in kids)
                node.Children.Add(Lazy(k));
            // An empty result leaves a message, so the node does not look as if it were still
            // unread.
            if (kids.Count == 0)
                node.Children.Add(Message(
                    node.Kind == AccNodeKind.Hub
                        ? "(no projects)"
                        : "(no subfolders)"));
            Say(node.Breadcrumb);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            var chosen = FolderTree.SelectedItem as AccTreeNode;
            // Checked again at click time, independent of the OK button's enabled state.
            if (chosen == null || chosen.Kind != AccNodeKind.Folder)
                return;
            Accept(chosen);
        }


        /// <summary>Return the chosen folder to the caller by closing with OK.</summary>
        private void Accept(AccTreeNode node)
        {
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
            // A failed status update must never break loading.
            try { StatusText.Text = text; } catch { }
        }

        /// <summary>
        /// A synchronous fetch freezes the window until it returns; letting the
        /// dispatcher repaint first makes the status line show what is being read.
        /// </summary>
        private void Pump()
        {
            // An empty action at Background priority runs only after pending render work, so the
            // new status text is drawn before the blocking fetch.
            try { Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background); } catch { }
        }
    }
}
