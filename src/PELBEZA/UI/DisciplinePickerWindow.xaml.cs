using System.Windows;
using ElementPlacement;

namespace PELBEZA.UI
{
    /// <summary>
    /// Modal that asks which discipline to use (mechanical, electrical,
    /// structural, architecture). The choice is exposed through
    /// <see cref="SelectedDiscipline"/> and the dialog closes with a positive result.
    /// </summary>
    public partial class DisciplinePickerWindow : Window
    {
        /// <summary>
        /// Stays null when the user closes the dialog without clicking a card, so callers must
        /// check for null or for the dialog result.
        /// </summary>
        public OptionKind? SelectedDiscipline { get; private set; }

        public DisciplinePickerWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
        }

        private void MechanicalCard_Click(object sender, RoutedEventArgs e)
        {
            SelectedDiscipline = OptionKind.Standard;
            // Setting DialogResult also closes the window. WPF throws InvalidOperationException
            // here unless the window was opened with ShowDialog.
            DialogResult = true;
        }

        private void ElectricalCard_Click(object sender, RoutedEventArgs e)
        {
            SelectedDiscipline = OptionKind.StandardAlt;
            DialogResult = true;
        }

        private void StructuralCard_Click(object sender, RoutedEventArgs e)
        {
            SelectedDiscipline = OptionKind.Extended;
            DialogResult = true;
        }

        private void ArchitectureCard_Click(object sender, RoutedEventArgs e)
        {
            SelectedDiscipline = OptionKind.ExtendedAlt;
            DialogResult = true;
        }
    }
}
