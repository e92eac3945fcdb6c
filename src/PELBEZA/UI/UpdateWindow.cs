/*
 * A WPF dialog that offers the cached update, if any, and lets the user schedule it for when Revit
 * closes, be reminded tomorrow, skip that version, or toggle automatic checks. The constructor
 * reads UpdateManager.CachedUpdate once into _info; when that is null, the choice buttons are
 * hidden and only the close path remains. Each choice calls UpdateManager and then ShowDone, which
 * swaps the choice buttons for a confirmation card and makes Close the primary button. Offer
 * builds the window, applies an optional tool title, and shows it modally.
 */
using System;
using System.Windows;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
	public partial class UpdateWindow : Window
	{
		/// <summary>
		/// Snapshot of the update taken at construction; null means nothing to offer, so Install
		/// and Skip do nothing.
		/// </summary>
		private readonly UpdateInfo _info;

		/// <summary>
		/// Set only as the constructor's last step, so every handler below ignores events raised
		/// while the window is still being filled in.
		/// </summary>
		private bool _isInitialized;

		private string _toolTitle;

		public UpdateWindow()
		{
			InitializeComponent();
			base.Icon = AppIcon.Source;
			_info = UpdateManager.CachedUpdate;
			string text = UpdateManager.GetCurrentVersion;
			if (_info == null)
			{
				HeadlineText.Text = "You are up to date";
				VersionTrailText.Text = "PELBEZA " + text;
				NewVersionBadge.Text = text;
				NotesText.Text = "There is nothing to install.";
				ChoicesLabel.Visibility = Visibility.Collapsed;
				InstallButton.Visibility = Visibility.Collapsed;
				RemindButton.Visibility = Visibility.Collapsed;
				SkipButton.Visibility = Visibility.Collapsed;
			}
			else
			{
				HeadlineText.Text = "PELBEZA " + _info.Version + " is ready to install";
				VersionTrailText.Text = (string.IsNullOrWhiteSpace(_info.InfoUrl) ? ("You are on " + text) : ("You are on " + text + "   ·   released " + _info.InfoUrl));
				NewVersionBadge.Text = _info.Version;
				string text2 = (_info.Notes ?? "").Trim();
				NotesText.Text = ((text2.Length > 0) ? text2 : "No release notes were published for this version.");
				// A version scheduled in an earlier session opens straight into the done state, so
				// it cannot be scheduled a second time.
				if (UpdateManager.IsArmed(_info.Version))
				{
					HeadlineText.Text = "PELBEZA " + _info.Version + " installs when you close Revit";
					ShowDone("Scheduled.", ArmedMessage(_info.Version));
				}
			}
			// Runs on both branches, so the disable row always matches the current setting.
			RefreshDisableRow();
			FooterText.Text = "Downloaded and verified on this PC. Nothing is sent anywhere when you choose.";
			_isInitialized = true;
		}

		public static void Offer(string toolTitle)
		{
			UpdateWindow updateWindow = new UpdateWindow();
			// A failure in setup or in ShowDialog is swallowed, and the window is closed on a
			// best-effort basis, so the calling tool carries on.
			try
			{
				updateWindow.SetToolContext(toolTitle);
				updateWindow.ShowDialog();
			}
			catch
			{
				try
				{
					updateWindow.Close();
				}
				catch
				{
				}
			}
		}

		private void SetToolContext(string toolTitle)
		{
			// A blank or whitespace title leaves the context bar and the Close button exactly as
			// they are.
			if (!string.IsNullOrWhiteSpace(toolTitle))
			{
				_toolTitle = toolTitle.Trim();
				ToolContextText.Text = _toolTitle + " opens as soon as you close this window. Nothing installs while Revit is running.";
				ToolContextBar.Visibility = Visibility.Visible;
				CloseButton.Content = ContinueLabel();
			}
		}

		private string ContinueLabel()
		{
			if (string.IsNullOrEmpty(_toolTitle))
			{
				return "Close";
			}
			// A title longer than 22 characters gives "Continue"; "Wall Split" (10 characters)
			// gives "Open Wall Split".
			if (_toolTitle.Length > 22)
			{
				return "Continue";
			}
			return "Open " + _toolTitle;
		}

		private static string ArmedMessage(string version)
		{
			return "PELBEZA " + version + " installs when you close Revit. Carry on working, because nothing changes until then. Reopen Revit afterwards and you are on the new version.";
		}

		private void RefreshDisableRow()
		{
			bool updatesDisabled = UpdateManager.ChecksDisabled;
			DisableTitle.Text = (updatesDisabled ? "Turn automatic update checks back on" : "Turn off automatic update checks");
			DisableSub.Text = (updatesDisabled ? "PELBEZA is not looking for updates and is not asking. Turning this back on checks once a day, in the background." : "PELBEZA stops looking for updates and stops asking when you open a tool. You can turn it back on here at any time.");
		}

		private void ShowDone(string title, string detail)
		{
			DoneTitle.Text = title;
			DoneSub.Text = detail;
			DoneCard.Visibility = Visibility.Visible;
			ChoicesLabel.Visibility = Visibility.Collapsed;
			InstallButton.Visibility = Visibility.Collapsed;
			RemindButton.Visibility = Visibility.Collapsed;
			SkipButton.Visibility = Visibility.Collapsed;
			// If FindResource cannot find the style key, the button keeps its current style and
			// focus is not moved.
			try
			{
				CloseButton.Style = (Style)FindResource("PrimaryButton");
				CloseButton.Focus();
			}
			catch
			{
			}
		}

		private void Install_Click(object sender, RoutedEventArgs e)
		{
			if (_isInitialized && _info != null)
			{
				try
				{
					UpdateManager.ArmVersion(_info.Version);
					HeadlineText.Text = "PELBEZA " + _info.Version + " installs when you close Revit";
					ShowDone("Scheduled.", ArmedMessage(_info.Version));
				}
				catch (Exception ex)
				{
					// Install is the only action whose failure is reported to the user; the other
					// handlers fail silently.
					MessageBox.Show(this, "Could not schedule the update:\n" + ex.Message, "PELBEZA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				}
			}
		}

		private void Remind_Click(object sender, RoutedEventArgs e)
		{
			if (_isInitialized)
			{
				try
				{
					UpdateManager.SnoozeForOneDay();
					ShowDone("Reminder set.", "PELBEZA asks again tomorrow. The download stays on this PC, so nothing is fetched twice.");
				}
				catch
				{
				}
			}
		}

		private void Skip_Click(object sender, RoutedEventArgs e)
		{
			if (!_isInitialized || _info == null)
			{
				return;
			}
			// Any result other than OK, including closing the message box, cancels the skip.
			if (MessageBox.Show(this, "Skip PELBEZA " + _info.Version + "?\n\nIt will not be offered again, and the downloaded copy is deleted. A later version will still be offered.", "PELBEZA", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
			{
				return;
			}
			try
			{
				UpdateManager.SkipVersion(_info.Version);
				HeadlineText.Text = "PELBEZA " + _info.Version + " will not be offered again";
				ShowDone("Skipped.", "PELBEZA " + _info.Version + " will not be offered again. A later version still will.");
			}
			catch
			{
			}
		}

		private void Disable_Click(object sender, RoutedEventArgs e)
		{
			if (_isInitialized)
			{
				try
				{
					// Reads the current setting and writes its opposite, so each click flips the
					// state and the row text follows.
					bool turnOff = !UpdateManager.ChecksDisabled;
					UpdateManager.ChecksDisabled = turnOff;
					RefreshDisableRow();
					FooterText.Text = (turnOff ? "Automatic checks are off. Reopen this window to turn them back on." : "Automatic checks are on again. PELBEZA looks once a day, in the background.");
				}
				catch
				{
				}
			}
		}

		private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Enter closes the window in any state, the same as pressing Close or Continue.
			if (_isInitialized && e.Key == System.Windows.Input.Key.Return)
			{
				e.Handled = true;
				Close();
			}
		}

		private void Close_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void Device_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// This dialog is closed before the subscription window opens.
				Close();
				SubscriptionWindow.Show(SubscriptionState.Active, null, null, DeviceIdentity.GetDeviceId(), null);
			}
			catch
			{
			}
		}
	}
}
