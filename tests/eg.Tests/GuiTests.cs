/*
 * Drives the tray GUI's forms in process, using reflection to reach private fields, constants and
 * protected On methods so controls can be clicked and labels read without a real user. PumpUntil
 * replaces Application.Run, pumping messages until a condition holds or 30 seconds pass, and then
 * asserting the condition. The tests start stub IMDS and GAS servers or the manager's status
 * endpoint. They check the launcher's early exit, status changes reaching the tray text, info
 * dialog and notification, the feedback flow and its JSON, close handling, and the URLs handed to
 * the desktop opener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using eg.aim;
using eg.gui;
using Newtonsoft.Json.Linq;
using Xunit;

namespace eg.Tests
{
    public class GuiTests
    {
        /// <summary>
        /// Static is included so the same flags find static constants, such as InfoDialog's message
        /// texts, as well as instance fields.
        /// </summary>
        const BindingFlags NON_PUBLIC = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        /// <summary>
        /// Looks the field up on the runtime type of owner, so a private field declared only on a
        /// base class would not be found.
        /// </summary>
        static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, NON_PUBLIC).GetValue(owner);
        }

        /// <summary>
        /// Passes null as the target, which works because the field is static; const fields read
        /// the same way.
        /// </summary>
        static string InfoText(string constant)
        {
            return (string)typeof(InfoDialog).GetField(constant, NON_PUBLIC).GetValue(null);
        }

        /// <summary>
        /// What a user's click makes the control raise.
        /// </summary>
        static void Click(Control control)
        {
            // A LinkLabel raises LinkClicked from OnLinkClicked rather than from OnClick, so links
            // are driven through that method with their first link entry.
            var link = control as LinkLabel;
            if (link != null)
            {
                typeof(LinkLabel).GetMethod("OnLinkClicked", NON_PUBLIC).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            }
            else
            {
                // OnClick is protected on Control, hence the reflective call. It raises Click as a
                // mouse click would, without the control having to be shown.
                typeof(Control).GetMethod("OnClick", NON_PUBLIC).Invoke(control, new object[] { EventArgs.Empty });
            }
        }

        /// <summary>
        /// Runs the message loop, as Application.Run does, until the condition holds.
        /// </summary>
        static void PumpUntil(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The loop sleeps 20 ms between passes. The condition is checked again after the loop,
            // so a timeout fails the test instead of returning quietly.
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(condition());
        }

        static StubServer ImdsWithAttachment()
        {
            TestSettings.Set("useIMDSOnly", "true");
            // Gives IMDS an attachment, a GPU type, an instance type and a GAS address on loopback
            // at GAS_PORT. The GUI tests read these back as dialog labels and as feedback context.
            return StubServer.Imds("--attachment", "egpu-gui", "--gpu-type", "eg1.2xlarge", "--instance-type", "t3.large", "--gas", "127.0.0.1:" + StubServer.GAS_PORT);
        }

        [Fact]
        public void LauncherQuitsWhenImdsHasNoAccelerator()
        {
            TestSettings.Set("useIMDSOnly", "true");
            using (StubServer.Imds())
            {
                // Invokes the GUI assembly's entry point on its own thread with empty arguments.
                // Join returning true within 30 seconds shows that the launcher ended by itself.
                MethodInfo main = typeof(GuiManager).Assembly.EntryPoint;
                var launcher = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                launcher.Start();
                Assert.True(launcher.Join(TimeSpan.FromSeconds(30)));
            }
        }

        [Fact]
        public void StatusChangesReachTrayTooltipInfoDialogAndNotification()
        {
            // Saved so the finally block can put this thread's context back for later tests.
            SynchronizationContext context = SynchronizationContext.Current;
            // The launcher's UI thread has the WinForms context when GuiManager captures it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (ImdsWithAttachment())
            using (new StatusEndpoint(Status.OK))
            using (var manager = new GuiManager(new EGInquirer()))
            {
                // The forms are taken out before Start so the finally block can dispose them even
                // if Start throws.
                var icon = Field<ProcessIcon>(manager, "m_icon");
                var info = Field<InfoDialog>(manager, "m_infoDialog");
                var notification = Field<NotificationDialog>(manager, "m_notificationDialog");
                try
                {
                    manager.Start();
                    NotifyIcon trayIcon = Field<NotifyIcon>(icon, "m_icon");
                    // The tray tooltip is NotifyIcon.Text, and waiting on its suffix while pumping
                    // lets work posted to this thread's context run.
                    PumpUntil(() => trayIcon.Text.EndsWith(" - Healthy"));
                    Assert.Equal(InfoText("HEALTHY_MESSAGE"), Field<Label>(info, "txtStatus").Text);
                    Assert.Equal("egpu-gui", Field<Label>(info, "txtID").Text);
                    Assert.Equal("eg1.2xlarge", Field<Label>(info, "txtType").Text);
                    // A healthy status must leave the notification hidden.
                    Assert.False(notification.Visible);

                    // Changing what the endpoint answers must reach all three views without
                    // restarting the manager.
                    Status.Current = Status.ERROR_EGPU_CONNECTIVITY;
                    PumpUntil(() => notification.Visible);
                    Assert.EndsWith(" - Out of Service", trayIcon.Text);
                    Assert.Equal(InfoText("CONNECTIVITY_ERROR_MESSAGE"), Field<Label>(info, "txtStatus").Text);
                    Assert.Equal(InfoText("CONNECTIVITY_ERROR_MESSAGE_DETAILS"), Field<Label>(info, "txtStatusDetails").Text);
                    Assert.Contains("unreachable", Field<Label>(notification, "lblMessage").Text);
                }
                finally
                {
                    // The tray icon and forms are disposed explicitly, before the context is
                    // restored, so no window or tray icon outlives the test.
                    icon.Dispose();
                    notification.Dispose();
                    info.Dispose();
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }
        }

        [Fact]
        public void FeedbackStarEnablesSubmitWhichPostsUxJsonThroughGasAndResets()
        {
            string feedbackFile = Path.Combine(TestSettings.NewFolder("gam"), "feedback.log");
            using (ImdsWithAttachment())
            using (StubServer.Gas("--feedback", feedbackFile))
            using (var info = new InfoDialog(new EGInquirer()))
            {
                // Clicking the feedback link must show the info dialog's FeedbackDialog, with
                // Submit disabled until a star is chosen.
                Click(Field<LinkLabel>(info, "linkLblFeedback"));
                var dialog = Field<FeedbackDialog>(info, "m_feedback");
                var stars = Field<StarPanel>(dialog, "m_stars");
                var notes = Field<TextBox>(dialog, "txtNotes");
                var submit = Field<Button>(dialog, "btnSend");
                Assert.True(dialog.Visible);
                Assert.False(submit.Enabled);

                // The fourth star, at index 3, gives score 4, which enables both the notes box and
                // Submit.
                Click(stars.Controls[3]);
                Assert.Equal(4, stars.score);
                Assert.True(notes.Enabled);
                Assert.True(submit.Enabled);

                notes.Text = "Works here";
                // The file is read straight after PerformClick with no wait, so the post must have
                // completed within the click handling.
                submit.PerformClick();
                // The stub GAS writes the posted body to feedbackFile. The fields checked show
                // that score and notes sit under Value, and instance type and OS sit under
                // Context.
                JObject feedback = JObject.Parse(File.ReadAllText(feedbackFile));
                Assert.Equal("UX", (string)feedback["Feedback"]);
                Assert.Equal("4", (string)feedback["Value"]["Score"]);
                Assert.Equal("Works here", (string)feedback["Value"]["Notes"]);
                Assert.Equal("t3.large", (string)feedback["Context"]["InstanceType"]);
                Assert.Equal("Windows", (string)feedback["Context"]["OS"]);
                Assert.Equal("2017-07-01", (string)feedback["Version"]);

                // After a send, the dialog hides and resets: the score goes back to 0 and both
                // controls are disabled again.
                Assert.False(dialog.Visible);
                Assert.Equal(0, stars.score);
                Assert.False(submit.Enabled);
                Assert.False(notes.Enabled);
            }
        }

        [Fact]
        public void WithoutImdsFeedbackGoesToTheLocalGasAndPostsWithoutReadingTheReply()
        {
            string feedbackFile = Path.Combine(TestSettings.NewFolder("gam"), "feedback.log");
            TestSettings.Set("useIMDSOnly", "true");
            // No IMDS server runs here, so the only listener is the stub GAS on LOCAL_GAS_PORT,
            // which SendFeedback must reach.
            using (StubServer.LocalGas("--feedback", feedbackFile))
            {
                new EGInquirer().SendFeedback("{\"Feedback\": \"UX\"}");
                var client = new eg.gui.HttpReconnectingClient();
                // Uses the local port as an HTTP proxy, so the host name gam in the URI below
                // never has to resolve.
                client.SetProxy(new WebProxy(new Uri("http://127.0.0.1:" + StubServer.LOCAL_GAS_PORT), false));
                // withResponse: false posts without reading the reply. The file must then hold
                // both bodies, one per line, in the order they were sent.
                client.PostJson(new Uri("http://gam:8080/gam/rest/feedback"), "{\"Feedback\": \"BUG\"}", 5000, withResponse: false);
                Assert.Equal(new[] { "{\"Feedback\": \"UX\"}", "{\"Feedback\": \"BUG\"}" }, File.ReadAllLines(feedbackFile));
            }
        }

        [Fact]
        public void DialogsHideOnTheUsersCloseButCloseOnExitShutdownOrLogoff()
        {
            TestSettings.Set("useIMDSOnly", "false");
            using (var info = new InfoDialog(new EGInquirer()))
            using (var notification = new NotificationDialog())
            {
                // Runs the info dialog, its feedback dialog and the notification dialog through
                // the same three close reasons.
                foreach (Form form in new Form[] { info, Field<FeedbackDialog>(info, "m_feedback"), notification })
                {
                    foreach (CloseReason reason in new[] { CloseReason.UserClosing, CloseReason.ApplicationExitCall, CloseReason.WindowsShutDown })
                    {
                        var closing = new FormClosingEventArgs(reason, false);
                        // Calling OnFormClosing raises FormClosing without a real close, so each
                        // handler's choice shows up in Cancel. Only UserClosing may set it.
                        typeof(Form).GetMethod("OnFormClosing", NON_PUBLIC).Invoke(form, new object[] { closing });
                        Assert.Equal(reason == CloseReason.UserClosing, closing.Cancel);
                    }
                }
            }
        }

        [Fact]
        public void LinksHandTheirUrlsToTheDesktopOpener()
        {
            string opened = Path.Combine(TestSettings.NewFolder("desktop"), "xdg-open.log");
            // The file named here must end up with one line for each URL handed to the opener.
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", opened);
            TestSettings.Set("useIMDSOnly", "false");
            using (var info = new InfoDialog(new EGInquirer()))
            {
                foreach (string link in new[] { "linkLblHelp", "linkLblReadMore", "linkLblTerms" })
                {
                    Click(Field<LinkLabel>(info, link));
                }
                // Waits, pumping messages, until the log exists and holds three lines.
                PumpUntil(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
                string[] expected = { InfoText("LINK_HELP_GENERAL"), InfoText("LINK_HELP_DETAILED"), InfoText("LINK_TERMS_OF_USE") };
                // Both sides are sorted before comparing, so the order in which the URLs were
                // written does not matter.
                Assert.Equal(expected.OrderBy(url => url), File.ReadAllLines(opened).OrderBy(url => url));
            }
        }
    }
}
