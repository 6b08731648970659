/*
 * Shows a small fixed tool window in the bottom-right corner of the primary screen's working area,
 * carrying one of four fixed messages picked from a status. SetStatus turns the status into a
 * notification kind, writes the matching text into the single full-size label and shows the form.
 * Any other kind returns before Show, so the form keeps whatever text and visibility it already
 * had. A close by the user becomes a hide, so the caller keeps one instance and calls SetStatus
 * again for later notifications. Closes for any other reason go through.
 */
using System.Drawing;
using System.Windows.Forms;
using static eg.gui.AwsResources;

namespace eg.gui
{
    /// <summary>
    /// Popup near the tray telling of a status the user should act on. It stays until closed, and
    /// closing only hides it so the same instance shows the next notification.
    /// </summary>
    internal class NotificationDialog : Form
    {
        /// <summary>
        /// The \r\n splits each message onto two lines inside the centred label.
        /// </summary>
        private const string REBOOT_NEEDED_MESSAGE = "Update succeeded.\r\nPlease reboot your instance.";
        private const string UPDATE_FAILED_RETRY_MESSAGE = "Failed to update required components.\r\nThe update will be retried soon.";
        private const string UPDATE_FAILED_MESSAGE = "Unable to update required components.\r\nPlease check network connectivity and reboot your instance.";
        private const string CONNECTIVITY_ERROR_MESSAGE = "The attached accelerator is unreachable.\r\nPlease check network connectivity.";

        /// <summary>
        /// This is the only control on the form, docked to fill so the centred text sits in the
        /// middle of the 340 by 80 client area.
        /// </summary>
        private Label lblMessage;

        public NotificationDialog()
        {
            lblMessage = new Label();
            lblMessage.Dock = DockStyle.Fill;
            lblMessage.TextAlign = ContentAlignment.MiddleCenter;
            lblMessage.ForeColor = Color.White;
            Controls.Add(lblMessage);

            BackColor = AmazonColors.GrayBackground;
            ClientSize = new Size(340, 80);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            Text = "Notification";
            // Manual is needed for the Location set below to take effect; with another start
            // position Windows places the form itself.
            StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Width and Height are read after ClientSize and the border style are set, so they are
            // the outer size, title bar included, and the whole window ends flush with the working
            // area's bottom-right corner. The position is computed once here, so a later change of
            // screen layout does not move it.
            Location = new Point(area.Right - Width, area.Bottom - Height);
            FormClosing += new FormClosingEventHandler(NotificationDialog_FormClosing);
        }

        /// <summary>
        /// Shows the message for the status's notification kind; UNNEEDED shows nothing.
        /// </summary>
        public void SetStatus(EGStatus status)
        {
            // Kinds with no case fall to default and return before Show, so an earlier message
            // stays exactly as it was, whether visible or hidden.
            switch (status.AsNotificationStatus())
            {
                case NotificationStatus.REBOOT_NEEDED:
                    lblMessage.Text = REBOOT_NEEDED_MESSAGE;
                    break;
                case NotificationStatus.UPDATE_FAILED_RETRY:
                    lblMessage.Text = UPDATE_FAILED_RETRY_MESSAGE;
                    break;
                case NotificationStatus.UPDATE_FAILED:
                    lblMessage.Text = UPDATE_FAILED_MESSAGE;
                    break;
                case NotificationStatus.CONNECTIVITY_ERROR:
                    lblMessage.Text = CONNECTIVITY_ERROR_MESSAGE;
                    break;
                default:
                    return;
            }
            // Calling Show on a form that is already visible just keeps it up with the new text.
            Show();
        }

        private void NotificationDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only the user's own close is cancelled; shutdown and Application.Exit calls close
            // the form for real so the process can end.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Hide();
                // Cancelling keeps the form and its handle alive, so SetStatus can show the same
                // instance again.
                e.Cancel = true;
            }
        }
    }
}
