using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows;
using Alignment;
using WallSplitting;

namespace PELBEZA.UI
{
    /// <summary>
    /// The tools stop working. Plainly, without an error code, and with the two things
    /// a person needs anyway: how to prove what machine this is, and what to do about it.
    ///
    /// This window is deliberately not the okay window. The okay window suits a correction
    /// or a setting, where the honest answer to "can I carry on?" is yes. Here the honest
    /// answer is no, and softening that into something the button only half means would
    /// leave somebody rebooting to fix a commercial problem nobody can fix that way.
    /// </summary>
    public partial class SubscriptionWindow : Window
    {
        private const string RenewUrl = "";
        private const string SupportAddress = "support@quasavel.com";
        private const int RepeatAfterMinutes = 30;

        private bool _renewChosen;
        private bool _unlocked;        // a fresh check found a workable seat
        private string _toolId;        // which tool from the picker, if any
        private string _toolTitle;
        private string _clipboardText = "";

        /// <summary>
        /// The only constructor is private, so every window comes from Show, which fills each field
        /// and box before the window is displayed.
        /// </summary>
        private SubscriptionWindow()
        {
            InitializeComponent();
            Icon = AppIcon.Source;
        }

        /// <summary>
        /// Returns true when a fresh check of the seat has succeeded, so the caller can act as
        /// if nothing had gone wrong.
        /// </summary>
        public static bool Show(SubscriptionState state, string tool = null, DateTime? effectiveDate = null,
            string seat = null, string toolId = null)
        {
            SubscriptionWindow w = new SubscriptionWindow();
            w._toolId = toolId;
            w._toolTitle = tool;

            // States not named here, Expired among them, take the default wording of a
            // subscription that has ended.
            switch (state)
            {
                case SubscriptionState.NotActivated:
                    w.EyebrowText.Text = "PELBEZA · SUBSCRIPTION";
                    w.TitleText.Text = "This machine has no active seat";
                    w.MessageText.Text = "PELBEZA is installed here but no subscription has been activated for this machine yet. "
                        + "The tools stay locked until a seat is assigned to it.";
                    w.DateLabel.Text = "Installed";
                    break;

                case SubscriptionState.Suspended:
                    w.EyebrowText.Text = "PELBEZA · SUBSCRIPTION";
                    w.TitleText.Text = "This seat is on hold";
                    w.MessageText.Text = "The subscription covering this machine is on hold, which is usually a billing detail rather than "
                        + "anything to do with how PELBEZA is being used. Support can tell you exactly what is outstanding and lift it.";
                    w.DateLabel.Text = "On hold since";
                    break;

                case SubscriptionState.Active:
                    // Not a fault, and the window says exactly that instead of claiming a subscription has ended.
                    w.EyebrowText.Text = "PELBEZA · THIS DEVICE";
                    w.TitleText.Text = "This machine's seat";
                    w.MessageText.Text = "This machine has an active seat and every tool in its package is available. "
                        + "Enrolling binds it to a key that only this PC holds, so its Device ID stops being enough on its own to use PELBEZA.";
                    w.DateLabel.Text = "Installed";
                    break;

                case SubscriptionState.ToolLocked:
                    // A valid seat for this machine, and this particular tool is not in that seat.
                    // Reassuring the person that nothing was touched is the whole point of saying which it is.
                    w.EyebrowText.Text = "PELBEZA · PACKAGE";
                    w.TitleText.Text = "This tool is not in your package";
                    w.MessageText.Text = "This machine has an active seat, and this tool is not part of it. "
                        + "Nothing in your model was changed. Email support with the device ID below to have it added.";
                    w.DateLabel.Text = "Installed";
                    break;

                default:
                    w.EyebrowText.Text = "PELBEZA · SUBSCRIPTION";
                    w.TitleText.Text = "Your subscription has ended";
                    w.MessageText.Text = "The subscription covering this machine has ended, so the PELBEZA tools are locked until it is renewed.";
                    w.DateLabel.Text = "Ended";
                    break;
            }

            // The window title repeats the heading chosen above, so it has to come after the
            // switch.
            w.Title = "PELBEZA — " + w.TitleText.Text;
            w.ToolText.Text = string.IsNullOrEmpty(tool) ? "" : tool;

            // A missing ID shows placeholder wording, and that same wording is what the copied
            // details and the email subject carry, because both read the box rather than the ID.
            string deviceId = UpdateManager.GetMachineGuid();
            w.DeviceIdBox.Text = string.IsNullOrEmpty(deviceId) ? "unavailable on this machine" : deviceId;
            w.SeatBox.Text = string.IsNullOrEmpty(seat) ? "not assigned" : seat;
            w.VersionBox.Text = UpdateManager.GetCurrentVersion ?? "";
            // Decide the enrolment controls before the window first appears, so a machine that already
            // holds its key never flashes an empty box and a live Enrol button on screen.
            try { w.ShowEnrolmentState(); } catch { }

            // The date shows day, full month name and four-digit year in the current culture. With
            // no date, label and value are both collapsed, and BuildDetail then leaves the date
            // line out, because it checks DateBox visibility.
            if (effectiveDate.HasValue)
            {
                w.DateBox.Text = effectiveDate.Value.ToString("d MMMM yyyy");
            }
            else
            {
                w.DateLabel.Visibility = Visibility.Collapsed;
                w.DateBox.Visibility = Visibility.Collapsed;
            }

            // The XAML marks Renew as the default button, so it has to be cleared here before
            // Check again takes Enter. Otherwise two buttons would both claim it.
            if (string.IsNullOrWhiteSpace(RenewUrl))
            {
                // Support is the only route involved, so the renewal page should not be there for anyone to find.
                w.RenewButton.Visibility = Visibility.Collapsed;
                w.RenewButton.IsDefault = false;
                w.CheckAgainButton.IsDefault = true;
                w.StatusText.Text = "Once support has approved this machine, press Check again. Nothing to reinstall.";
            }
            else
            {
                // With a renewal page, Check again drops to the footer style so Renew stays the
                // only primary action.
                w.CheckAgainButton.Style = (Style)w.FindResource("FooterButton");
            }

            // The request button has to know who it is dealing with before it promises a request.
            // Asking twice creates a second thing for support to notice, nothing gets faster.
            try { w.ShapeRequestAccess(state); } catch { }

            // Pre-fill the requester from what we have saved, so a person who has asked before is
            // not retyping themselves. It is only ever a default: every field stays editable, and
            // nothing is sent until they send it themselves.
            try { w.PrefillRequester(); } catch { }

            // An active seat needs no request, so the page says whether this machine is enrolled
            // or how to enrol it.
            if (state == SubscriptionState.Active)
            {
                w.RequestAccessButton.Visibility = Visibility.Collapsed;
                w.ReassureText.Visibility = Visibility.Collapsed;
                // This write comes after ShapeRequestAccess and the renewal branch, both of which
                // may have set StatusText already. For an active seat this message is the one that
                // stays.
                w.StatusText.Text = DeviceIdentity.SeatIsBound()
                    ? "This machine is enrolled. Its key is what proves it is this PC - the Device ID alone is no longer enough."
                    : "To enrol, ask support for a code for the Device ID above, paste it in and press Enrol this PC.";
            }

            // BuildDetail reads the filled boxes and the date row's visibility, so it must run
            // after all of them are set. The text is fixed here: its When line is the time the
            // window opened, not the time of copying.
            w._clipboardText = BuildDetail(w, state, tool);

            // ShowDialog blocks until the window closes. If it throws, the result is whatever
            // _unlocked holds, which is false unless a check already succeeded.
            try { w.ShowDialog(); }
            catch { w.Close(); }

            return w._unlocked;
        }

        private void CheckAgainButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-check the installed seat, so a suspension or an approval takes effect the next
            // time someone clicks Check again - no reinstall.
            CheckAgainButton.IsEnabled = false;
            StatusText.Text = "Checking with the server...";

            DeviceIdentity.VerifyAsync(delegate(ChangeKind verdict)
            {
                try
                {
                    // Answer on the UI thread: this runs on a background thread and a WPF window
                    // must only be touched from its own dispatcher thread.
                    Dispatcher.BeginInvoke((Action)delegate
                    {
                        try
                        {
                            if (verdict == ChangeKind.Succeeded)
                            {
                                // The ribbon is refreshed on every successful check, including
                                // when the window then stays open below.
                                App.RefreshRibbonState();
                                if (_toolId != null && SubscriptionGuard.IsRegistered(_toolId))
                                {
                                    // The seat is active, and the tool picked is still not in it.
                                    // Stay here and say exactly what is wrong.
                                    StatusText.Text = "The seat is active, and this tool is still not in your package. Ask support to add it, then press Check again.";
                                    return;
                                }

                                // This is set before Close so that Show, which returns after
                                // ShowDialog, reports true.
                                _unlocked = true;
                                Close();
                            }
                            else
                            {
                                // The failure message depends on whether the server was reached at
                                // all, so the person knows whether to chase support or their
                                // connection.
                                StatusText.Text = DeviceIdentity.CouldReachServer()
                                    ? "Still no seat for this machine. Ask support to approve it, then press Check again."
                                    : "Could not reach the server. Check the connection, then press Check again.";
                            }
                        }
                        catch
                        {
                            // Never even a status message: the delegate above may run after this
                            // window has been closed or while the ui is tearing down.
                        }
                        finally
                        {
                            CheckAgainButton.IsEnabled = true;
                        }
                    }, new object[0]);
                }
                catch
                {
                    // BeginInvoke itself failed; the button is simply left where it is
                }
            });
        }

        /// <summary>
        /// Whether this state is one that a request to support can resolve.
        /// </summary>
        private static bool CanRequestAccess(SubscriptionState state)
        {
            // A suspended seat is a billing matter support resolves, so there is nothing
            // to configure and offering to configure one would be the wrong answer.
            return state == SubscriptionState.NotActivated
                || state == SubscriptionState.Expired
                || state == SubscriptionState.ToolLocked;
        }

        /// <summary>
        /// How long ago the last request went, in words a person reads at a glance.
        /// </summary>
        private static string Ago(int minutes)
        {
            // Whole minutes only. 12.7 minutes arrives floored to 12 and reads "12 min ago", and
            // anything under a minute reads "moments ago".
            if (minutes > 0) return minutes.ToString() + " min ago";
            return "moments ago";
        }

        /// <summary>
        /// Make the request button tell the truth about what a press will do.
        /// </summary>
        private void ShapeRequestAccess(SubscriptionState state)
        {
            if (!CanRequestAccess(state))
            {
                RequestAccessButton.Visibility = Visibility.Collapsed;
                RequesterCard.Visibility = Visibility.Collapsed;
                return;
            }

            // True when a renewal page exists. Renew then keeps the primary style and the Enter
            // key, and the request button keeps its footer style.
            bool freshIsWaiting = !string.IsNullOrWhiteSpace(RenewUrl);

            Style primary = (Style)FindResource("PrimaryButton");
            Style footer = (Style)FindResource("FooterButton");

            DateTime? asked = DeviceIdentity.LastAccessRequest();
            // -1 stands for "never asked". A stored time later than now also gives a negative
            // value, fails the test below and leaves the button enabled. For example, a request
            // 12.7 minutes ago is under 30, so the button reads "Asked 12 min ago" and is
            // disabled.
            double minutesAgo = asked.HasValue ? (DateTime.UtcNow - asked.Value).TotalMinutes : -1d;

            if (asked.HasValue && minutesAgo >= 0 && minutesAgo < RepeatAfterMinutes)
            {
                string when = Ago((int)Math.Floor(minutesAgo));

                _requestLabel = "Request again"; // asked minutes ago is simply waiting for support
                RequestAccessButton.Content = "Asked " + when;
                RequestAccessButton.IsEnabled = false;
                RequestAccessButton.Style = footer;
                RequestAccessButton.IsDefault = false;

                if (!freshIsWaiting)
                {
                    CheckAgainButton.Style = primary;
                    CheckAgainButton.IsDefault = true;
                }

                StatusText.Text = "You asked " + when + ". Once support approves this machine, press Check again.";
                return;
            }

            // The label chosen here is the one a failed send restores in OnRequestFinished.
            _requestLabel = asked.HasValue ? "Request again" : "Request access";
            RequestAccessButton.Content = _requestLabel;
            RequestAccessButton.IsEnabled = true;

            if (!freshIsWaiting)
            {
                RequestAccessButton.Style = primary;
                RequestAccessButton.IsDefault = true;
                CheckAgainButton.Style = footer;
                CheckAgainButton.IsDefault = false;
                StatusText.Text = "Request access sends your name, your phone and this device ID to support. Once the machine is approved, press Check again.";
            }
        }

        /// <summary>
        /// Only the name has a fallback. Phone and email come from settings as they are.
        /// </summary>
        private void PrefillRequester()
        {
            // Saved value wins, then the Windows account, otherwise the field starts empty.
            string name = UserSettings.RequesterName;
            if (string.IsNullOrWhiteSpace(name)) name = Environment.UserName ?? "";
            NameBox.Text = name;

            PhoneBox.Text = UserSettings.RequesterPhone;
            EmailBox.Text = UserSettings.RequesterEmail;
        }

        private void RequestAccessButton_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed values are what get validated, sent and later saved.
            string name = (NameBox.Text ?? "").Trim();
            string phone = (PhoneBox.Text ?? "").Trim();
            string email = (EmailBox.Text ?? "").Trim();

            // A request is only useful if support knows who is asking and how to reach them.
            if (!UserSettings.IsValidName(name))
            {
                StatusText.Text = "Type your name first, so support knows who is asking.";
                try { NameBox.Focus(); NameBox.SelectAll(); } catch { }
                return;
            }
            if (!UserSettings.IsValidPhone(phone))
            {
                StatusText.Text = "Type a phone number support can reach you on.";
                try { PhoneBox.Focus(); PhoneBox.SelectAll(); } catch { }
                return;
            }
            if (!UserSettings.IsValidEmail(email))
            {
                StatusText.Text = "Type your work email. The approval goes straight to it.";
                try { EmailBox.Focus(); EmailBox.SelectAll(); } catch { }
                return;
            }

            try
            {
                RequestAccessButton.IsEnabled = false;
                RequestAccessButton.Content = "Sending...";
                StatusText.Text = "Sending your request to support...";

                // The title and the field values are copied into locals so the worker thread never
                // reads window members or controls.
                string toolTitle = _toolTitle;

                // The send runs off the UI thread so the window keeps responding. As a background
                // thread it does not keep the process alive on exit.
                new Thread(delegate()
                {
                    // Never let an unexpected failure leave the button disabled saying "Sending..."
                    bool sent = false;
                    try { sent = DeviceIdentity.NotifyAccessRequest(toolTitle, name, phone, email); }
                    catch { sent = false; }

                    // Call back on the UI thread, and even that is guarded: the window may
                    // already be closed by the time the server answers.
                    try
                    {
                        Dispatcher.BeginInvoke((Action)delegate()
                        {
                            try { OnRequestFinished(sent, name, phone, email); }
                            catch { /* window gone; nothing else to update */ }
                        }, new object[0]);
                    }
                    catch { /* dispatcher unavailable; best effort */ }
                }) { IsBackground = true }.Start();
            }
            catch
            {
                // Kick-off itself failed - restore the button rather than leave it disabled and
                // saying "Sending...".
                try { OnRequestFinished(false, name, phone, email); }
                catch { }
            }
        }

        private void OnRequestFinished(bool sent, string name, string phone, string email)
        {
            if (sent)
            {
                // Stored in UTC to match ShapeRequestAccess, which compares against
                // DateTime.UtcNow. Only a send that succeeded starts the 30-minute wait the next
                // time the window opens.
                DeviceIdentity.NoteAccessRequest(DateTime.UtcNow);
                // Save them after a request support received, so the next request is one press
                // rather than a re-typing exercise.
                UserSettings.SetRequester(name, phone, email);

                RequestAccessButton.Content = "Asked just now";
                RequestAccessButton.IsEnabled = false;
                StatusText.Text = "Support can see your name and this machine in the console now. Once they approve it, press Check again.";

                // Without a renewal page, Enter moves to Check again, the same swap
                // ShapeRequestAccess makes for a recent request.
                if (string.IsNullOrWhiteSpace(RenewUrl))
                {
                    RequestAccessButton.Style = (Style)FindResource("FooterButton");
                    RequestAccessButton.IsDefault = false;
                    CheckAgainButton.Style = (Style)FindResource("PrimaryButton");
                    CheckAgainButton.IsDefault = true;
                }
            }
            else
            {
                RequestAccessButton.IsEnabled = true;
                RequestAccessButton.Content = _requestLabel;
                StatusText.Text = "Could not send the request. Email support@quasavel.com with the device ID above.";
            }
        }

        private static string BuildDetail(SubscriptionWindow w, SubscriptionState state, string tool)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("PELBEZA subscription");
            // The enum member name, for example ToolLocked, goes out as it is.
            sb.AppendLine("Status    : " + state.ToString());
            if (!string.IsNullOrEmpty(tool)) sb.AppendLine("Tool      : " + tool);
            sb.AppendLine("Device ID : " + w.DeviceIdBox.Text);
            sb.AppendLine("Seat      : " + w.SeatBox.Text);
            if (w.DateBox.Visibility == Visibility.Visible)
                sb.AppendLine((w.DateLabel.Text + " ").PadRight(10) + ": " + w.DateBox.Text);
            sb.AppendLine("Version   : " + w.VersionBox.Text);
            sb.AppendLine("When      : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            return sb.ToString();
        }

        // The label the request button goes back to after a send that failed.
        private string _requestLabel = "Request access";

        /// <summary>
        /// Show whether this PC already holds its key. An enrolled machine has nothing left to
        /// paste, so the code box is taken away rather than left asking for one it no longer needs.
        /// </summary>
        internal void ShowEnrolmentState()
        {
            // If reading the binding fails, the machine counts as not enrolled, so enrolment stays
            // on offer.
            bool enrolled;
            try { enrolled = DeviceIdentity.SeatIsBound(); }
            catch { enrolled = false; }

            if (enrolled)
            {
                // The box's text is replaced, but the button is disabled as well, so that text is
                // never submitted as a code.
                EnrolCodeBox.Text = "this PC is enrolled";
                EnrolCodeBox.IsReadOnly = true;
                EnrolCodeBox.IsEnabled = false;
                EnrolButton.IsEnabled = false;
                EnrolButton.Content = "Enrolled";
                return;
            }

            // Everything is set back explicitly because this also runs after a failed enrolment,
            // when the button was left disabled showing "Enrolling...".
            EnrolCodeBox.IsReadOnly = false;
            EnrolCodeBox.IsEnabled = true;
            EnrolButton.IsEnabled = true;
            EnrolButton.Content = "Enrol this PC";
        }

        /// <summary>
        /// Take a short code from support and use it to move this machine onto its own key.
        /// Pasting is the whole task, so the box is the first thing offered and the lookup
        /// happens where nobody is waiting on it.
        /// </summary>
        private void EnrolButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty code never reaches the worker thread.
            string code = (EnrolCodeBox.Text ?? "").Trim();
            if (code.Length == 0)
            {
                StatusText.Text = "Paste the enrolment code support sent you for this PC.";
                try { EnrolCodeBox.Focus(); }
                catch { }
                return;
            }

            // Who claimed this machine - never asked for, never blocking.
            string name = (NameBox.Text ?? "").Trim();
            // Unlike a request, enrolment does not validate the name. A blank box falls back to
            // the Windows account name.
            if (name.Length == 0) name = Environment.UserName ?? "";

            try
            {
                EnrolButton.IsEnabled = false;
                EnrolButton.Content = "Enrolling...";
                StatusText.Text = "Binding this PC to its own key...";

                new Thread(delegate()
                {
                    bool ok = false;
                    string why = "";
                    // On failure the out message is shown as it is. A thrown exception gets a
                    // fixed message instead.
                    try { ok = DeviceIdentity.EnrolWithCode(code, name, out why); }
                    catch { ok = false; why = "Enrolment could not be completed."; }

                    try
                    {
                        Dispatcher.BeginInvoke((Action)delegate()
                        {
                            try { OnEnrolFinished(ok, why); }
                            catch { /* window gone; nothing else to update */ }
                        }, new object[0]);
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
            catch
            {
                // Kick-off itself failed - restore the button rather than leave it latched disabled.
                try { OnEnrolFinished(false, "Enrolment could not be started."); }
                catch { }
            }
        }

        private void OnEnrolFinished(bool ok, string why)
        {
            if (ok)
            {
                // The controls are refreshed before the re-check, so the code box is locked while
                // the seat is verified again.
                ShowEnrolmentState();
                // Enrolling changes how this machine is recognised, so check the seat again
                // straight away.
                StatusText.Text = "This PC is enrolled. Checking your seat again...";
                // The handler does not use its arguments, so null is passed. It disables Check
                // again and replaces this status text with its own.
                try { CheckAgainButton_Click(this, null); } catch { }
                return;
            }

            ShowEnrolmentState();
            StatusText.Text = string.IsNullOrEmpty(why) ? "That enrolment code was not accepted." : why;
            try { EnrolCodeBox.Focus(); EnrolCodeBox.SelectAll(); }
            catch { }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting the clipboard can throw while another process holds it open, so the
                // error is shown rather than raised.
                System.Windows.Clipboard.SetText(_clipboardText);
                StatusText.Text = "Copied — paste it into an email or a message.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not copy: " + ex.Message;
            }
        }

        private void SupportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string subject = "PELBEZA subscription — " + DeviceIdBox.Text;
                string body = "Please leave the details below in place; they identify the seat."
                    + Environment.NewLine + Environment.NewLine + _clipboardText;

                // EscapeDataString keeps spaces, line breaks, '&' and '?' in the details from
                // breaking the mailto query. UseShellExecute must be true on .NET 8 to hand a URI
                // to its registered handler.
                Process.Start(new ProcessStartInfo(
                    "mailto:" + SupportAddress
                    + "?subject=" + Uri.EscapeDataString(subject)
                    + "&body=" + Uri.EscapeDataString(body))
                { UseShellExecute = true });

                StatusText.Text = "Opening your email app, addressed to " + SupportAddress + ".";
            }
            catch (Exception ex)
            {
                // If no mail handler opens, the details still reach the clipboard so they can be
                // pasted into any message.
                try { System.Windows.Clipboard.SetText(_clipboardText); } catch { }
                StatusText.Text = "No email app opened (" + ex.Message + "). Email " + SupportAddress + " — the details are on your clipboard.";
            }
        }

        private void RenewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(RenewUrl) { UseShellExecute = true });
                _renewChosen = true;
                StatusText.Text = "Opened the renewal page in your browser.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Could not open the page (" + ex.Message + "). Email " + SupportAddress + " instead.";
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
