using System;
using System.Windows.Forms;

namespace eg.gui
{
    /// <summary>
    /// Tray icon whose image and tooltip follow the mapped GUI status; a left click opens the
    /// shared info dialog.
    /// </summary>
    class ProcessIcon : IDisposable
    {
        /// <summary>
        /// The NotifyIcon object.
        /// </summary>
        private NotifyIcon m_icon;
        private InfoDialog m_refInfoDialog;
        private const string TOOLTIP_BASE_MESSAGE = "Amazon Elastic Graphics";
        private const string TOOLTIP_HEALTHY_STATUS_MESSAGE = " - Healthy";
        private const string TOOLTIP_UPDATING_STATUS_MESSAGE = " - Updating...";
        private const string TOOLTIP_WARNING_STATUS_MESSAGE = " - Warning";
        private const string TOOLTIP_OUT_OF_SERVICE_STATUS_MESSAGE = " - Out of Service";

        /// <summary>
        /// Constructor initializes the NotifyIcon.
        /// </summary>
        public ProcessIcon(InfoDialog dialog)
        {
            this.m_icon = new NotifyIcon();
            this.m_refInfoDialog = dialog;
        }

        /// <summary>
        /// Displays the icon on the system tray.
        /// </summary>
        public void Display()
        {
            // Attach event handlers.
            this.m_icon.MouseClick += new MouseEventHandler(this.IconMouseClick);
            // Shows out of service until the first status differing from UNKNOWN arrives.
            m_icon.Icon = Properties.Resources.EG_outofservice;
            this.SetTooltip(TOOLTIP_BASE_MESSAGE);
            this.m_icon.Visible = true;
        }

        /// <summary>
        /// Changes the system tray icon
        /// </summary>
        /// <param name="status">Current Elastic GPU Status</param>
        public void SetStatus(EGStatus status)
        {
            string tooltip = TOOLTIP_BASE_MESSAGE;
            // Each resource lookup makes a new icon, so the one it replaces is released below.
            System.Drawing.Icon previous = this.m_icon.Icon;
            // CONNECTIVITY_ERROR and any other unmapped value share the out-of-service icon and
            // text.
            switch (status.AsGuiStatus())
            {
                case GuiStatus.HEALTHY:
                    this.m_icon.Icon = Properties.Resources.EG_healthy;
                    tooltip += TOOLTIP_HEALTHY_STATUS_MESSAGE;
                    break;
                case GuiStatus.UPDATING:
                    this.m_icon.Icon = Properties.Resources.EG_updating;
                    tooltip += TOOLTIP_UPDATING_STATUS_MESSAGE;
                    break;
                case GuiStatus.WARNING:
                    this.m_icon.Icon = Properties.Resources.EG_warning;
                    tooltip += TOOLTIP_WARNING_STATUS_MESSAGE;
                    break;
                case GuiStatus.OUTOFSERVICE:
                default:
                    this.m_icon.Icon = Properties.Resources.EG_outofservice;
                    tooltip += TOOLTIP_OUT_OF_SERVICE_STATUS_MESSAGE;
                    break;
            }
            this.SetTooltip(tooltip);
            previous?.Dispose();
        }

        /// <summary>
        /// Changes the icon tooltip message.
        /// </summary>
        public void SetTooltip(string tooltipMessage)
        {
            // NotifyIcon rejects text longer than 63 characters, so new suffixes must keep the
            // tooltip within that limit.
            this.m_icon.Text = tooltipMessage;
        }

        /// <summary>
        /// Releases the NotifyIcon.
        /// </summary>
        public void Dispose()
        {
            //Clean up any components being used.
            if (null != this.m_icon)
                this.m_icon.Dispose();
        }

        /// <summary>
        /// Handles the MouseClick event of the NotifyIcon.
        /// </summary>
        void IconMouseClick(object sender, MouseEventArgs e)
        {
            // Handle mouse button click.
            if (e.Button == MouseButtons.Left)
            {
                // Show alone may leave an already open dialog behind other windows, hence
                // BringToFront.
                m_refInfoDialog.Show();
                m_refInfoDialog.BringToFront();
            }
        }
    }
}
