/*
 * Lets the user pick one rehost discipline from four cards; each card's click handler passes its
 * value to Choose, which records it and ends the dialog.
 */
using System.Windows;
using PELBEZA.Models;

namespace PELBEZA.UI
{
    public partial class RehostDisciplineWindow : Window
    {
        /// <summary>
        /// Stays null unless a card is clicked, for example when the window is closed another way.
        /// </summary>
        public RehostDiscipline? SelectedDiscipline { get; private set; }

        public RehostDisciplineWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
        }

        private void ElectricalCard_Click(object sender, RoutedEventArgs e) => Choose(RehostDiscipline.Electrical);
        private void LowCurrentCard_Click(object sender, RoutedEventArgs e) => Choose(RehostDiscipline.LowCurrent);
        private void MechanicalCard_Click(object sender, RoutedEventArgs e) => Choose(RehostDiscipline.Mechanical);
        private void AllCard_Click(object sender, RoutedEventArgs e) => Choose(RehostDiscipline.All);

        private void Choose(RehostDiscipline d)
        {
            SelectedDiscipline = d;
            // On a window shown with ShowDialog, this closes it and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
