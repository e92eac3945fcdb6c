/*
 * Shows the add-in's About window: its own icon and two images loaded from the Resources folder
 * next to the DLL, and the current version. When UpdateManager has a downloaded update cached, a
 * card appears whose buttons either arm that version to install when Revit closes or skip it.
 * Arming and skipping both swap the action buttons for a status line. Other buttons open an
 * external profile link, close the window, or close it and open the subscription window showing
 * this device's id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    public partial class AboutWindow : Window
    {
        private const string LinkedInUrl = "https://profile.example/in/author";

        public AboutWindow()
        {
            InitializeComponent();
            // Use the add-in's own icon rather than Revit's.
            Icon = AppIcon.Source;
            // LoadImage returns null for a missing or unreadable file, so the cast yields null and
            // the image stays blank instead of throwing.
            LinkedInIcon.Source = (ImageSource)LoadImage("Resources/linkedin32.png");
            LogoImage.Source    = (ImageSource)LoadImage("Resources/logo_full_2000_transparent.png");

            string ver = UpdateManager.GetCurrentVersion;
            // A null or empty version leaves the label blank rather than showing a bare "Version
            // V"; for example "1.4.2" becomes "Version V1.4.2".
            VersionText.Text = string.IsNullOrEmpty(ver) ? "" : "Version V" + ver;
            ShowStagedUpdate();
        }

        /// <summary>
        /// A downloaded update is waiting: say so, and offer to install it when
        /// Revit closes or to skip it.
        /// </summary>
        private void ShowStagedUpdate()
        {
            try
            {
                var staged = UpdateManager.CachedUpdate;
                if (staged == null)
                    return;   // nothing waiting: the card stays hidden

                UpdateHeadline.Text = "PELBEZA " + staged.Version + " is downloaded and ready.";
                // When InfoUrl is blank, the "Released …" sentence is left out.
                UpdateSubText.Text = string.IsNullOrWhiteSpace(staged.InfoUrl)
                    ? "You are on " + UpdateManager.GetCurrentVersion + "."
                    : $"You are on {UpdateManager.GetCurrentVersion}. Released {staged.InfoUrl}.";

                // Null notes become empty before Trim, so whitespace-only or missing notes
                // collapse the scroll area.
                UpdateNotesText.Text = (staged.Notes ?? "").Trim();
                UpdateNotesScroll.Visibility = string.IsNullOrWhiteSpace(UpdateNotesText.Text)
                    ? Visibility.Collapsed : Visibility.Visible;

                // The card is revealed only after every text is filled in, so an exception in the
                // steps above leaves it hidden, because the catch swallows it.
                UpdateCard.Visibility = Visibility.Visible;

                // Already armed: show that instead of the buttons.
                if (UpdateManager.IsArmed(staged.Version))
                    MarkArmed(staged.Version);
            }
            catch { /* purely cosmetic */ }
        }

        private void MarkArmed(string version)
        {
            UpdateActions.Visibility = Visibility.Collapsed;
            UpdateStatusText.Visibility = Visibility.Visible;
            UpdateStatusText.Text = "PELBEZA " + version + " will install when you close Revit. Nothing "
                + "changes until then — carry on working, and reopen Revit afterwards to be on the new version.";
        }

        private void UpdateInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CachedUpdate is read again at click time, and if nothing is staged any more the
                // click does nothing.
                var staged = UpdateManager.CachedUpdate;
                if (staged == null)
                    return;

                // Arming comes before MarkArmed, so the armed message appears only if ArmVersion
                // did not throw. On failure a warning is shown and the buttons stay.
                UpdateManager.ArmVersion(staged.Version);
                MarkArmed(staged.Version);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not arm the update:\n" + ex.Message, "PELBEZA",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateSkip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var staged = UpdateManager.CachedUpdate;
                if (staged == null)
                    return;

                var r = MessageBox.Show(
                    this,
                    "Skip PELBEZA " + staged.Version + "?\n\nIt will not be offered again, and the downloaded "
                    + "copy is deleted. A later version will still be offered.",
                    "PELBEZA",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question);
                // Cancel or closing the box leaves the update untouched.
                if (r != MessageBoxResult.OK)
                    return;

                // The update is skipped only after confirmation. If SkipVersion throws, the catch
                // keeps the buttons in place and shows no status.
                UpdateManager.SkipVersion(staged.Version);

                UpdateActions.Visibility = Visibility.Collapsed;
                UpdateStatusText.Visibility = Visibility.Visible;
                UpdateStatusText.Text = "Skipped. PELBEZA " + staged.Version + " will not be offered again; "
                    + "a later version still will.";
            }
            catch { /* purely cosmetic */ }
        }

        /// <summary>
        /// Looks next to this DLL.
        /// </summary>
        private BitmapImage? LoadImage(string relativePath)
        {
            try
            {
                // A null location falls back to "", which gives a relative path. Uri rejects that
                // path, and the catch turns it into null.
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string p = Path.Combine(baseDir, relativePath);
                if (File.Exists(p))
                    return new BitmapImage(new Uri(p));
                return null;
            }
            catch { return null; }
        }

        private void LinkedInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell hand the URL to the default browser instead of
                // trying to run it as an executable.
                Process.Start(new ProcessStartInfo(LinkedInUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the link:\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Opens the subscription window showing this device's id.
        /// </summary>
        private void DeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // About closes first, then the subscription window opens in the Active state with
                // only the device id supplied and the other arguments null.
                Close();
                // About does no network, so nothing is checked here: only this
                // device's id is shown.
                SubscriptionWindow.Show(SubscriptionState.Active, null, null, DeviceIdentity.GetDeviceId(), null);
            }
            catch { /* purely cosmetic */ }
        }
    }
}
