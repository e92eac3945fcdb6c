/*
 * Shows the add-in's about dialog: the installed version, when updates were last checked, and a
 * card for an update that is already downloaded and staged. The check button starts
 * UpdateManager's background check. Its two callbacks are queued back onto the window's dispatcher
 * through OnUi and are dropped once the window has closed. ShowStagedUpdate reads the pending
 * release, both at construction and after a check stages one. The install and skip buttons record
 * a choice for that release with UpdateManager, then swap the action buttons for a status line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Display;
using Updater;

namespace PELBEZA.UI
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Opened through the shell by LinkedInButton_Click.
        /// </summary>
        private const string LinkedInUrl = "https://www.linkedin.com/in/jordan-ellis";

        /// <summary>
        /// Set in OnClosed and read by OnUi, so callbacks from a check that finishes after the
        /// window has closed touch no controls.
        /// </summary>
        private bool _closed;

        public AboutWindow()
        {
            InitializeComponent();
            // AppIcon.Source is null when its icon file is missing, which leaves the window icon
            // unset.
            Icon = AppIcon.Source;
            // LoadImage returns null for a missing file, so an absent image leaves the control
            // empty instead of throwing.
            LinkedInIcon.Source = LoadImage("Resources/linkedin32.png");
            LogoImage.Source = LoadImage("Resources/logo_full_2000_transparent.png");

            // A null or empty version blanks the version line and shows only the product name;
            // "1.4.2" gives "Version V1.4.2" and "PELBEZA V1.4.2 is installed".
            var version = UpdateManager.GetCurrentVersion();
            VersionText.Text = string.IsNullOrEmpty(version) ? "" : "Version V" + version;
            InstalledVersionText.Text = string.IsNullOrEmpty(version) ? "PELBEZA" : "PELBEZA V" + version + " is installed";
            CheckStatusText.Text = LastCheckedText();

            // If an earlier check already staged a release, the card appears at once; otherwise it
            // keeps its XAML visibility.
            ShowStagedUpdate();
        }

        // -- Updates ------------------------------------------------------
        // Colours for the status line; built once rather than per result.
        private static readonly SolidColorBrush GoodInk = new SolidColorBrush(Color.FromRgb(127, 212, 138));
        /// <summary>
        /// Amber marks outcomes that need the user's attention: a failed download, no update
        /// address, or an unreachable server.
        /// </summary>
        private static readonly SolidColorBrush WarnInk = new SolidColorBrush(Color.FromRgb(242, 179, 107));
        /// <summary>
        /// Grey marks in-progress and neutral messages.
        /// </summary>
        private static readonly SolidColorBrush QuietInk = new SolidColorBrush(Color.FromRgb(168, 178, 188));

        /// <summary>
        /// Converts the stored UTC check time to local time so "today" and "yesterday" follow the
        /// user's calendar. Anything older gets a day-month-year date, with a 24-hour clock and
        /// invariant culture throughout; a check at 09:05 on the previous local day reads "Last
        /// checked yesterday at 09:05.".
        /// </summary>
        private static string LastCheckedText()
        {
            var when = UpdateManager.GetLastCheckUtc();
            if (!when.HasValue) return "Not checked on this PC yet.";

            var local = when.Value.ToLocalTime();
            var clock = local.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            if (local.Date == DateTime.Today) return "Last checked today at " + clock + ".";
            if (local.Date == DateTime.Today.AddDays(-1)) return "Last checked yesterday at " + clock + ".";
            return "Last checked " + local.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) + " at " + clock + ".";
        }

        /// <summary>
        /// The button is disabled before the check starts so a second click cannot start another
        /// one; ShowCheckResult re-enables it.
        /// </summary>
        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdatesButton.IsEnabled = false;
            CheckUpdatesButton.Content = "Checking…";
            SetStatus("Checking for updates…", QuietInk);

            // The first callback reports a found version while it downloads, and the second
            // delivers the final result; both go through OnUi so they touch controls only on this
            // window's dispatcher.
            UpdateManager.BeginCheckForUpdate(
                version => OnUi(() => SetStatus("PELBEZA " + version + " found. Downloading and checking it — this can take a minute.", QuietInk)),
                result => OnUi(() => ShowCheckResult(result)));
        }

        /// <summary>
        /// A null result is handled as Failed. The default branch covers Failed and any other
        /// status, and appends the last-check wording.
        /// </summary>
        private void ShowCheckResult(UpdateCheckResult r)
        {
            CheckUpdatesButton.IsEnabled = true;
            CheckUpdatesButton.Content = "Check for updates";

            var installed = UpdateManager.GetCurrentVersion();
            switch (r?.GetStatus() ?? UpdateCheckStatus.Failed)
            {
                case UpdateCheckStatus.UpToDate:
                    SetStatus("You're up to date. " + installed + " is the latest version.", GoodInk);
                    break;
                case UpdateCheckStatus.Staged:
                    SetStatus("PELBEZA " + r.GetRelease().GetVersion() + " is downloaded and ready — choose below when to install it.", GoodInk);
                    // Reveals the card for the release this check has just staged.
                    ShowStagedUpdate();
                    break;
                case UpdateCheckStatus.DownloadFailed:
                    SetStatus("PELBEZA " + r.GetMessage() + " is available, but the download did not finish or failed its safety check. Nothing was changed. Try again later.", WarnInk);
                    break;
                case UpdateCheckStatus.NotConfigured:
                    SetStatus("Updates are not set up on this PC (no update address). Install PELBEZA from the QuasaVel website to get them.", WarnInk);
                    break;
                // AlreadyRunning disables the button again, because the other check's result is
                // still to come.
                case UpdateCheckStatus.AlreadyRunning:
                    SetStatus("A check is already running — the answer will appear here.", QuietInk);
                    CheckUpdatesButton.IsEnabled = false;
                    CheckUpdatesButton.Content = "Checking…";
                    break;
                default:
                    SetStatus("Could not reach the update server. Check the internet connection and try again. " + LastCheckedText(), WarnInk);
                    break;
            }
        }

        private void SetStatus(string text, Brush ink)
        {
            CheckStatusText.Text = text;
            CheckStatusText.Foreground = ink;
        }

        /// <summary>
        /// Queues the action asynchronously. The _closed test runs when the action executes, not
        /// when it is queued, so a result arriving after close is dropped; exceptions from the
        /// action or from queuing are caught and ignored.
        /// </summary>
        private void OnUi(Action action)
        {
            try
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (_closed) return;
                    try { action(); } catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Raises the flag that actions queued by OnUi check before running.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        // -- Staged update ------------------------------------------------

        private void ShowStagedUpdate()
        {
            try
            {
                // With no pending release, the card and its buttons keep whatever visibility they
                // already have.
                var staged = UpdateManager.GetPendingRelease();
                if (staged == null) return;

                UpdateHeadline.Text = "PELBEZA " + staged.GetVersion() + " is downloaded and ready.";
                // The release date is optional; when it is blank the sentence ends after the
                // installed version.
                UpdateSubText.Text = string.IsNullOrWhiteSpace(staged.GetReleaseDate())
                    ? "You are on " + UpdateManager.GetCurrentVersion() + "."
                    : "You are on " + UpdateManager.GetCurrentVersion() + ". Released " + staged.GetReleaseDate() + ".";
                UpdateNotesText.Text = (staged.GetNotes() ?? "").Trim();
                // Hides the notes area instead of showing an empty scroll box.
                UpdateNotesScroll.Visibility = string.IsNullOrWhiteSpace(UpdateNotesText.Text) ? Visibility.Collapsed : Visibility.Visible;
                UpdateCard.Visibility = Visibility.Visible;
                UpdateActions.Visibility = Visibility.Visible;
                UpdateStatusText.Visibility = Visibility.Collapsed;

                // UpdateInstall_Click marks an armed release with SetSkipVersion, so a staged
                // version with that mark reopens in its armed state instead of offering the
                // buttons again.
                if (UpdateManager.IsSkippedVersion(staged.GetVersion()))
                    MarkArmed(staged.GetVersion());
            }
            catch { }
        }

        /// <summary>
        /// Changes only the UI, hiding Install and Skip and explaining when the update applies; the
        /// caller or the stored skip mark supplies the decision.
        /// </summary>
        private void MarkArmed(string version)
        {
            UpdateActions.Visibility = Visibility.Collapsed;
            UpdateStatusText.Visibility = Visibility.Visible;
            UpdateStatusText.Text = "PELBEZA " + version + " will install when you close Revit. "
                + "Nothing changes until then — carry on working, and reopen Revit afterwards to be on the new version.";
        }

        /// <summary>
        /// Arms the staged release by recording its version with SetSkipVersion, the same mark
        /// ShowStagedUpdate tests. Failures are reported in a warning box.
        /// </summary>
        private void UpdateInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var staged = UpdateManager.GetPendingRelease();
                if (staged == null) return;

                UpdateManager.SetSkipVersion(staged.GetVersion());
                MarkArmed(staged.GetVersion());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not arm the update:\n" + ex.Message, "PELBEZA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateSkip_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var staged = UpdateManager.GetPendingRelease();
                if (staged == null) return;

                // Any answer other than OK leaves the release and the card untouched.
                if (MessageBox.Show(this,
                        "Skip PELBEZA " + staged.GetVersion() + "?\n\n"
                        + "It will not be offered again, and the downloaded copy is deleted. "
                        + "A later version will still be offered.",
                        "PELBEZA", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                    return;

                // DismissVersion records that this version is not to be offered again; the card
                // then shows the result in place of the buttons.
                UpdateManager.DismissVersion(staged.GetVersion());
                UpdateActions.Visibility = Visibility.Collapsed;
                UpdateStatusText.Visibility = Visibility.Visible;
                UpdateStatusText.Text = "Skipped. PELBEZA " + staged.GetVersion() + " will not be offered again; a later version still will.";
            }
            catch { }
        }

        /// <summary>
        /// Resolves the path against the folder of the executing assembly, not the working
        /// directory. Returns null when the file is missing or loading throws.
        /// </summary>
        private BitmapImage LoadImage(string relativePath)
        {
            try
            {
                var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                var fullPath = Path.Combine(baseDir, relativePath);
                return File.Exists(fullPath) ? new BitmapImage(new Uri(fullPath)) : null;
            }
            catch { return null; }
        }

        private void LinkedInButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser instead of
                // treating it as an executable.
                Process.Start(new ProcessStartInfo(LinkedInUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the link:\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DeviceButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Closes this window before opening the subscription window with the current plan;
                // errors from either step are ignored.
                Close();
                SubscriptionWindow.Show(SubscriptionState.Active, null, null,
                    SubscriptionPlans.GetCurrentPlan(), null);
            }
            catch { }
        }
    }
}
