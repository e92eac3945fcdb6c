using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PELBEZA.Models
{
    /// <summary>
    /// One node in the Autodesk Construction Cloud browser. Children are
    /// fetched one level at a time, on first expansion.
    /// </summary>
    public class AccTreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// A node whose children are added lazily through the Expanded event.
        /// </summary>
        public AccNodeKind Kind { get; set; }
        public string Name { get; set; } = "";

        /// <summary>
        /// What the dialog shows once this node is selected - "Hub › Project ›
        /// Folder ›".
        /// </summary>
        public string Breadcrumb { get; set; } = "";

        public string HubId { get; set; } = "";
        public string ProjectId { get; set; } = "";

        /// <summary>The folder's own id.</summary>
        public string FolderId { get; set; } = "";

        /// <summary>
        /// Defaults to "US", as on LinkReloadTarget and AccFolderRef.
        /// </summary>
        public string Region { get; set; } = "US";

        /// <summary>Service object behind the node.</summary>
        public object Handle { get; set; }

        /// <summary>False until the first expansion has fetched the children.</summary>
        public bool ChildrenLoaded { get; set; }

        public ObservableCollection<AccTreeNode> Children { get; } = new ObservableCollection<AccTreeNode>();

        /// <summary>
        /// Any kind other than hub, project or folder gets no glyph.
        /// </summary>
        public string Glyph { get => Kind switch
            {
                AccNodeKind.Hub     => "◆",
                AccNodeKind.Project => "▣",
                AccNodeKind.Folder  => "▪",
                _ => "",
            };
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Setting the same value again raises nothing and does not re-fire Expanded.
                if (_isExpanded == value) return;
                _isExpanded = value;
                Raise();
                // Fires only on a change to true. Collapsing fires nothing, and expanding again
                // after a collapse fires again. ChildrenLoaded is what tells a repeat expansion
                // apart.
                if (value) Expanded?.Invoke(this);
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; Raise(); }
        }
        private bool _isSelected;

        /// <summary>Raised on expand so the window can fetch the children.</summary>
        public event Action<AccTreeNode> Expanded;

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        public override string ToString() => Name;
    }

    /// <summary>
    /// A folder to browse. Carries its own hub/project/region.
    /// </summary>
    public class AccFolderRef
    {
        /// <summary>
        /// Holds its own hub, project and region, so a folder can be browsed without its tree node.
        /// </summary>
        public string HubId { get; set; } = "";
        public string ProjectId { get; set; } = "";
        public string FolderId { get; set; } = "";
        public string Region { get; set; } = "US";
        public string Breadcrumb { get; set; } = "";

        public override string ToString() => Breadcrumb;
    }
}
