/*
 * A WPF window with duct and pipe justification tabs, where each tab's panel is built only the
 * first time that tab is selected. The constructor sets _ready after InitializeComponent, so
 * tab-change events raised while the XAML loads are ignored, and then it builds the tab that
 * starts out selected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace PELBEZA.UI
{
    public partial class JustificationWindow : Window
    {
        private readonly UIDocument _uiDoc;

        /// <summary>
        /// Each stays null until its tab is first shown, and EnsureSelectedTab treats null as "not
        /// built yet".
        /// </summary>
        private JustificationPanel _ducts;
        private JustificationPanel _pipes;
        private bool _ready;

        public JustificationWindow(UIDocument uiDoc)
        {
            InitializeComponent();
            Icon = (ImageSource)AppIcon.Source;
            _uiDoc = uiDoc;
            _ready = true;
            EnsureSelectedTab();
        }

        // Fires automatically on tab switch. Only populate the newly
        // selected discipline; never boot hidden tabs.
        private void Tab_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;  // ignore selection changes bubbling from child controls
            if (!_ready) return;
            EnsureSelectedTab();
        }

        private void EnsureSelectedTab()
        {
            // Re-selecting a tab that is already built, or any other item, does nothing, so each
            // panel is built at most once per window.
            if (ReferenceEquals(MainTabs.SelectedItem, DuctTab) && _ducts == null)
            {
                DuctTab.Content = _ducts = Build(JustificationPanel.DisciplineSpec.Ducts());
            }
            else if (ReferenceEquals(MainTabs.SelectedItem, PipeTab) && _pipes == null)
            {
                PipeTab.Content = _pipes = Build(JustificationPanel.DisciplineSpec.Pipes());
            }
        }

        private JustificationPanel Build(JustificationPanel.DisciplineSpec spec)
        {
            // The wait cursor covers the panel construction, and the finally block restores the
            // default cursor even if the constructor throws.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                return new JustificationPanel(_uiDoc, spec);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
