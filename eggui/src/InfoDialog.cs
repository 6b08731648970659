/*
 * Shows an accelerator's ID, type and version above a colour-coded status panel, with help and
 * feedback links below. SetStatus turns an EGStatus into a GUI status through AsGuiStatus and
 * picks one of five views. Every view repaints the same shared panel, icon, heading, details label
 * and Read More link. The constructor runs a fixed sequence: build the controls, apply fonts and
 * link colours, show an initial out-of-service state, then hide the load panel. The link handlers
 * open pages through OpenLink, which uses xdg-open on Unix. The Feedback link reuses one
 * FeedbackDialog and centres it over this window.
 */
using eg.gui.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NLog;
using BellatiaResources = eg.gui.AwsResources;

namespace eg.gui
{
    /// <summary>
    /// Status window for the attached accelerator. Its controls are built once, and closing only
    /// hides the form, so one instance lives for the whole session and each SetStatus call repaints
    /// the same controls.
    /// </summary>
    class InfoDialog : Form
    {
        /// <summary>
        /// OpenLink opens one of these three from the Help, Read More and Terms of Use handlers.
        /// </summary>
        const string LINK_HELP_GENERAL = "http://docs.example/guide/elastic-gpus.html";
        const string LINK_HELP_DETAILED = "http://docs.example/guide/working-with-elastic-gpus.html";
        const string LINK_TERMS_OF_USE = "https://files.example/elastic-gpus/license.rtf";

        /// <summary>
        /// Each view writes its heading constant into txtStatus and its details constant into
        /// txtStatusDetails.
        /// </summary>
        const string HEALTHY_MESSAGE = "Healthy";
        const string HEALTHY_MESSAGE_DETAILS = "Elastic Graphics is healthy.";

        const string OUT_OF_SERVICE_MESSAGE = "Out of Service";
        /// <summary>
        /// SetOutOfServiceStatus's default branch uses this text, so it is the first detail text
        /// the window shows after construction.
        /// </summary>
        const string OUT_OF_SERVICE_AIM_UREACHABLE = "Please check the \"Elastic Graphics Manager\" Windows Service is running and try rebooting the instance.";
        const string OUT_OF_SERVICE_ERROR_UPDATE = "Unable to update required components. Please check network connectivity, refer to \"Configuring Your Security Groups\" in Elastic Graphics Documentation and try rebooting the instance.";
        /// <summary>
        /// The \r\n pairs split these texts over two lines inside txtStatusDetails, which is 338
        /// pixels wide and 40 high.
        /// </summary>
        const string OUT_OF_SERVICE_ERROR_LOAD_DRIVER = "Unable to load the driver.\r\nPlease try rebooting the instance.";
        const string OUT_OF_SERVICE_ERROR_GA_HEALTH = "Attached Elastic Graphics accelerator is not working properly.\r\nPlease stop and start your instance.";
        const string UPDATING_MESSAGE = "Updating...";
        const string UPDATING_MESSAGE_DETAILS = "Update in progress, please wait...";

        /// <summary>
        /// This heading is the same text as OUT_OF_SERVICE_MESSAGE. Warnings differ from
        /// out-of-service states only by their icon and the yellow, rather than red, text.
        /// </summary>
        const string WARNING_MESSAGE = "Out of Service";
        const string WARNING_MESSAGE_REBOOT = "Update succeeded.\r\nPlease reboot your instance to enable Elastic Graphics.";
        const string WARNING_MESSAGE_UPDATE_RETRY = "Failed to update required components.\r\nPlease wait, the update will be retried soon...";

        const string CONNECTIVITY_ERROR_MESSAGE = "Elastic Graphics is unreachable";
        const string CONNECTIVITY_ERROR_MESSAGE_DETAILS = "This instance is not able to reach the attached Elastic Graphics.\r\nPlease check network connectivity, refer to \"Configuring Your Security Groups\" section in Elastic Graphics Documentation.";

        /// <summary>
        /// It is created once in the constructor and kept for the form's lifetime. AskForFeedback
        /// only shows and moves it.
        /// </summary>
        private readonly FeedbackDialog m_feedback;
        Logger m_logger = LogManager.GetLogger("GUIEventLogger");

        private IContainer components = null;
        private Panel upperPanel;
        private Panel panelLoad;
        private Panel helpPanel;
        private Panel panelStatus;
        private Label lblEGLogo;
        private Label lblID;
        private Label lblVersion;
        private Label lblType;
        private Label txtVersion;
        private Label txtType;
        private Label txtID;
        private Label lblStatus;
        private LinkLabel linkLblReadMore;
        private Label lblStatusIcon;
        private Label txtStatus;
        private Label lblVram;
        private Label lblGpu;
        private Label txtGpuLoad;
        private ProgressBar pbVram;
        private Label txtVram;
        private ProgressBar pbGpu;
        private Label label2;
        private Label lblPipe;
        private LinkLabel linkLblFeedback;
        private LinkLabel linkLblTerms;
        private LinkLabel linkLblHelp;
        private Label lblCopyright;
        private Label label1;
        private Label txtStatusDetails;

        public InfoDialog(EGInquirer inquirer)
        {
            // Every control field is created here, and each later step reads or changes those
            // controls, so this call has to come first.
            InitializeComponent();
            // A fixed dialog border stops the user resizing the window by dragging, so the height
            // that HideLoadPanel sets stays as it is.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            SetCustomFonts();
            // This sets an initial state before any real status arrives. It must run after
            // SetCustomFonts, because that colours every link gray, and this step then gives the
            // read-more link its light gray.
            SetOutOfServiceStatus(EGStatus.UNKNOWN);

            // After this call the window shows only the header, status and help panels.
            HideLoadPanel();

            // Customize progress bar
            pbGpu.ForeColor = BellatiaResources.AmazonColors.Green;
            // Continuous style draws the bar as one solid fill rather than separate blocks.
            pbGpu.Style = ProgressBarStyle.Continuous;
            pbVram.ForeColor = BellatiaResources.AmazonColors.Green;
            pbVram.Style = ProgressBarStyle.Continuous;

            // One feedback dialog is created here and reused on every click of the Feedback link.
            m_feedback = new FeedbackDialog(inquirer);
        }

        private void HideLoadPanel()
        {
            panelLoad.Visible = false;

            // Setting Visible to false leaves panelLoad.Height as it was, so the same 116 pixels
            // can be taken off the window here and off the help panel's position below. With the
            // designer layout the client height drops from 515 to 399, and helpPanel moves from Y
            // 474 to 358, right under panelStatus. Each call shrinks the window again, so this
            // must run only once.
            Height -= panelLoad.Height;
            // Location returns a Point struct, which is a copy, so a new Point has to be assigned;
            // setting Location.Y directly would not move the panel.
            helpPanel.Location = new Point(helpPanel.Location.X, helpPanel.Location.Y - panelLoad.Height);
        }

        private void SetCustomFonts()
        {
            // These fonts replace the designer's fonts, so this must run after
            // InitializeComponent.
            Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 12);
            // Headings and values use size 16 and the main status text uses 19. The details label
            // gets size 10 because it has to hold multi-line messages in 40 pixels of height.
            lblID.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtID.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            lblType.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtType.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            lblVersion.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtVersion.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            lblStatus.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtStatus.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 19);
            txtStatusDetails.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 10);
            lblGpu.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtGpuLoad.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            lblVram.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            txtVram.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 16);
            linkLblReadMore.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 12);
            linkLblHelp.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 11);
            linkLblTerms.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 11);
            linkLblFeedback.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 11);
            lblCopyright.Font = BellatiaResources.AmazonFonts.GetFont(FontStyle.Regular, 11);

            // All three link states are set to gray, which replaces the designer's link colour. A
            // link then looks the same when normal, pressed or visited, until a status view
            // changes LinkColor.
            LinkLabel[] links = new LinkLabel[] { linkLblReadMore, linkLblHelp, linkLblTerms, linkLblFeedback };
            foreach (LinkLabel link in links)
            {
                link.LinkColor = BellatiaResources.AmazonColors.Gray;
                link.VisitedLinkColor = BellatiaResources.AmazonColors.Gray;
                link.ActiveLinkColor = BellatiaResources.AmazonColors.Gray;
            }

            lblCopyright.ForeColor = BellatiaResources.AmazonColors.Gray;
        }

        public void SetInstanceInfo(InstanceInfo info)
        {
            // A null info leaves the current texts in place, which start as "N/A" from the
            // designer.
            if (info != null)
            {
                txtID.Text = info.Id;
                txtType.Text = info.GAType;
                txtVersion.Text = info.Version;
            }
        }

        /// <summary>
        /// Each view sets the panel colour, icon, Read More visibility, heading text and colour,
        /// and details text and colour, so nothing of these carries over from the previous view.
        /// Like any WinForms control access, this has to be called on the thread that created the
        /// form.
        /// </summary>
        public void SetStatus(EGStatus status)
        {
            // Any GUI status other than these four falls through to the out-of-service view.
            // There, the raw status picks the detail text.
            GuiStatus status_gui = status.AsGuiStatus();
            // For example, a status that AsGuiStatus maps to WARNING with the raw value
            // ERROR_UPDATE_RETRY shows the yellow "Out of Service" heading with the retry text.
            switch (status_gui) {
                case GuiStatus.HEALTHY:
                    SetHealthyStatus();
                    break;
                case GuiStatus.UPDATING:
                    SetUpdatingStatus();
                    break;
                case GuiStatus.WARNING:
                    SetWarningStatus(status);
                    break;
                case GuiStatus.CONNECTIVITY_ERROR:
                    SetConnectivityErrorStatus();
                    break;
                default:
                    SetOutOfServiceStatus(status);
                    break;
            }
        }

        /// <summary>
        /// This is the only view with a green panel, and, like the updating view, it hides Read
        /// More and uses white text.
        /// </summary>
        private void SetHealthyStatus()
        {
            panelStatus.BackColor = BellatiaResources.AmazonColors.Green;
            lblStatusIcon.Image = Resources.EG_healthy_24x24;
            linkLblReadMore.Visible = false;
            txtStatus.Text = HEALTHY_MESSAGE;
            txtStatus.ForeColor = Color.White;

            txtStatusDetails.Text = HEALTHY_MESSAGE_DETAILS;
            txtStatusDetails.ForeColor = Color.White;
        }

        private void SetUpdatingStatus()
        {
            // The panel is black like the error views, but the text stays white and Read More is
            // hidden.
            panelStatus.BackColor = BellatiaResources.AmazonColors.Black;
            lblStatusIcon.Image = Resources.EG_updating_24x24;
            linkLblReadMore.Visible = false;
            txtStatus.Text = UPDATING_MESSAGE;
            txtStatus.ForeColor = Color.White;

            txtStatusDetails.Text = UPDATING_MESSAGE_DETAILS;
            txtStatusDetails.ForeColor = Color.White;
        }

        private void SetWarningStatus(EGStatus status)
        {
            panelStatus.BackColor = BellatiaResources.AmazonColors.Black;
            lblStatusIcon.Image = Resources.EG_warning_24x24;
            linkLblReadMore.Visible = true;
            // Light gray replaces the gray set by SetCustomFonts, which is the colour the link
            // shows on the black panel.
            linkLblReadMore.LinkColor = BellatiaResources.AmazonColors.LightGray;
            txtStatus.Text = WARNING_MESSAGE;
            txtStatus.ForeColor = BellatiaResources.AmazonColors.Yellow;
            txtStatusDetails.ForeColor = BellatiaResources.AmazonColors.Yellow;
            // The raw status is tested here, not the GUI status, so NEEDS_REBOOT and
            // ERROR_UPDATE_RETRY can show different details under the same heading.
            switch(status) {
                case EGStatus.NEEDS_REBOOT:
                    txtStatusDetails.Text = WARNING_MESSAGE_REBOOT;
                    break;
                case EGStatus.ERROR_UPDATE_RETRY:
                    txtStatusDetails.Text = WARNING_MESSAGE_UPDATE_RETRY;
                    break;
                // Every warning status other than ERROR_UPDATE_RETRY gets the reboot text.
                default:
                    txtStatusDetails.Text = WARNING_MESSAGE_REBOOT;
                    break;
            }
        }

        /// <summary>
        /// It uses the warning icon and yellow text like SetWarningStatus, but has its own heading
        /// and one fixed details text whatever the raw status is.
        /// </summary>
        private void SetConnectivityErrorStatus()
        {
            panelStatus.BackColor = BellatiaResources.AmazonColors.Black;
            lblStatusIcon.Image = Resources.EG_warning_24x24;
            linkLblReadMore.LinkColor = BellatiaResources.AmazonColors.Green;
            linkLblReadMore.ActiveLinkColor = BellatiaResources.AmazonColors.Yellow;
            linkLblReadMore.Visible = true;
            linkLblReadMore.LinkColor = BellatiaResources.AmazonColors.LightGray;
            txtStatus.Text = CONNECTIVITY_ERROR_MESSAGE;
            txtStatus.ForeColor = BellatiaResources.AmazonColors.Yellow;
            txtStatusDetails.Text = CONNECTIVITY_ERROR_MESSAGE_DETAILS;
            txtStatusDetails.ForeColor = BellatiaResources.AmazonColors.Yellow;
        }

        /// <summary>
        /// Both SetStatus's default branch and the constructor call this. It is the only view that
        /// uses the out-of-service icon and red text.
        /// </summary>
        private void SetOutOfServiceStatus(EGStatus status)
        {
            panelStatus.BackColor = BellatiaResources.AmazonColors.Black;
            lblStatusIcon.Image = Resources.EG_outofservice_24x24;
            linkLblReadMore.Visible = true;
            linkLblReadMore.LinkColor = BellatiaResources.AmazonColors.LightGray;
            txtStatus.Text = OUT_OF_SERVICE_MESSAGE;
            txtStatus.ForeColor = BellatiaResources.AmazonColors.Red;
            txtStatusDetails.ForeColor = BellatiaResources.AmazonColors.Red;

            // For example, ERROR_LOAD_DRIVER gives the two-line driver text in red under the "Out
            // of Service" heading.
            switch(status) {
                case EGStatus.ERROR_UPDATE:
                    txtStatusDetails.Text = OUT_OF_SERVICE_ERROR_UPDATE;
                    break;
                case EGStatus.ERROR_LOAD_DRIVER:
                    txtStatusDetails.Text = OUT_OF_SERVICE_ERROR_LOAD_DRIVER;
                    break;
                case EGStatus.ERROR_GA_HEALTH:
                    txtStatusDetails.Text = OUT_OF_SERVICE_ERROR_GA_HEALTH;
                    break;
                // This covers UNKNOWN and every status not listed above, including the value
                // passed by the constructor.
                default:
                    txtStatusDetails.Text = OUT_OF_SERVICE_AIM_UREACHABLE;
                    break;
            }
        }

        private void AskForFeedback()
        {
            // Show runs before the position is set, so repeated clicks re-centre an already open
            // dialog over the window's current location.
            m_feedback.Show();

            // This centres the feedback dialog over this window using the outer sizes. For
            // example, a 644-wide window and a 400-wide dialog give x = 122. If the dialog is
            // larger than this window, the offset is negative and the dialog extends past the left
            // or top edge.
            int x = (Size.Width - m_feedback.Size.Width) / 2;
            int y = (Size.Height - m_feedback.Size.Height) / 2;
            // For a top-level form, Location is in screen coordinates, so adding the offsets
            // places the dialog in screen coordinates as well.
            m_feedback.Location = new Point(Location.X + x, Location.Y + y);
        }

        private void InfoDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling keeps the form and its controls alive, so a later Show reuses them. Only a
            // user's close is cancelled; an application exit or a Windows shutdown or logoff closes it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Hide only sets Visible to false, so a later Show displays this same form again
                // with its last status still painted.
                Hide();
                e.Cancel = true;
            }
        }

        private void linkLblHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // On .NET Framework, Process.Start with a URL goes through the shell, which opens the
            // user's default handler for the link.
            OpenLink(LINK_HELP_GENERAL);
        }

        /// <summary>
        /// The link can only be clicked in the warning, connectivity-error and out-of-service
        /// views, because the healthy and updating views hide it.
        /// </summary>
        private void linkLblReadMore_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenLink(LINK_HELP_DETAILED);
        }

        private void linkLblTerms_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The system's registered handler for this URL decides how the file opens.
            OpenLink(LINK_TERMS_OF_USE);
        }

        /// <summary>
        /// Mono (6.8) never reaches its xdg-open fallback when started with a URL, so off Windows
        /// the opener is named.
        /// </summary>
        private static void OpenLink(string url)
        {
            // Every platform value other than Unix, Win32NT included, takes the plain
            // Process.Start path.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The URL goes in as the whole argument string without quoting; none of the three
                // constants contains a space, so each arrives as a single argument.
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else
            {
                // Nothing here catches exceptions, so a missing handler or a failed launch comes
                // out of the LinkClicked handler that called this.
                System.Diagnostics.Process.Start(url);
            }
        }

        private void linkLblFeedback_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            AskForFeedback();
        }

        protected override void Dispose(bool disposing)
        {
            // components is disposed only when disposing is true, that is, through Dispose rather
            // than from a finalizer. base.Dispose disposes the child controls through the Controls
            // collection.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds four stacked panels that do not overlap: upperPanel at Y 0 (283 high),
        /// panelStatus at 283 (75), panelLoad at 358 (116) and helpPanel at 474 (40). Together they
        /// reach Y 514 in the 515-pixel client area. The fonts set here are replaced later by
        /// SetCustomFonts. Each SuspendLayout is paired with a ResumeLayout at the end, so layout
        /// runs once after every property is set.
        /// </summary>
        private void InitializeComponent()
        {
            this.upperPanel = new Panel();
            this.txtVersion = new Label();
            this.txtType = new Label();
            this.txtID = new Label();
            this.lblVersion = new Label();
            this.lblType = new Label();
            this.lblID = new Label();
            this.lblEGLogo = new Label();
            this.panelLoad = new Panel();
            this.pbVram = new ProgressBar();
            this.txtVram = new Label();
            this.pbGpu = new ProgressBar();
            this.txtGpuLoad = new Label();
            this.lblVram = new Label();
            this.lblGpu = new Label();
            this.helpPanel = new Panel();
            this.label1 = new Label();
            this.lblCopyright = new Label();
            this.label2 = new Label();
            this.lblPipe = new Label();
            this.linkLblFeedback = new LinkLabel();
            this.linkLblTerms = new LinkLabel();
            this.linkLblHelp = new LinkLabel();
            this.panelStatus = new Panel();
            this.txtStatus = new Label();
            this.lblStatusIcon = new Label();
            this.lblStatus = new Label();
            this.linkLblReadMore = new LinkLabel();
            this.txtStatusDetails = new Label();
            this.upperPanel.SuspendLayout();
            this.panelLoad.SuspendLayout();
            this.helpPanel.SuspendLayout();
            this.panelStatus.SuspendLayout();
            this.SuspendLayout();
            //
            // upperPanel
            //
            this.upperPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.upperPanel.BackColor = Color.FromArgb(68, 68, 68);
            this.upperPanel.Controls.Add(this.txtVersion);
            this.upperPanel.Controls.Add(this.txtType);
            this.upperPanel.Controls.Add(this.txtID);
            this.upperPanel.Controls.Add(this.lblVersion);
            this.upperPanel.Controls.Add(this.lblType);
            this.upperPanel.Controls.Add(this.lblID);
            this.upperPanel.Controls.Add(this.lblEGLogo);
            this.upperPanel.Location = new Point(0, 0);
            this.upperPanel.Margin = new Padding(0);
            this.upperPanel.Name = "upperPanel";
            this.upperPanel.Size = new Size(644, 283);
            this.upperPanel.TabIndex = 0;
            //
            // txtVersion
            //
            this.txtVersion.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtVersion.ForeColor = Color.White;
            this.txtVersion.Location = new Point(191, 199);
            this.txtVersion.Margin = new Padding(2, 0, 2, 0);
            this.txtVersion.Name = "txtVersion";
            this.txtVersion.Size = new Size(440, 69);
            this.txtVersion.TabIndex = 6;
            this.txtVersion.Text = "N/A";
            //
            // txtType
            //
            this.txtType.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtType.ForeColor = Color.White;
            this.txtType.Location = new Point(191, 169);
            this.txtType.Margin = new Padding(2, 0, 2, 0);
            this.txtType.Name = "txtType";
            this.txtType.Size = new Size(440, 19);
            this.txtType.TabIndex = 5;
            this.txtType.Text = "N/A";
            this.txtType.TextAlign = ContentAlignment.MiddleLeft;
            //
            // txtID
            //
            this.txtID.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtID.ForeColor = Color.White;
            this.txtID.Location = new Point(191, 140);
            this.txtID.Margin = new Padding(2, 0, 2, 0);
            this.txtID.Name = "txtID";
            this.txtID.Size = new Size(440, 19);
            this.txtID.TabIndex = 4;
            this.txtID.Text = "N/A";
            this.txtID.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblVersion
            //
            this.lblVersion.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblVersion.ForeColor = Color.White;
            this.lblVersion.Location = new Point(7, 199);
            this.lblVersion.Margin = new Padding(2, 0, 2, 0);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(180, 19);
            this.lblVersion.TabIndex = 3;
            this.lblVersion.Text = "Version :";
            this.lblVersion.TextAlign = ContentAlignment.MiddleRight;
            //
            // lblType
            //
            this.lblType.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblType.ForeColor = Color.White;
            this.lblType.Location = new Point(7, 169);
            this.lblType.Margin = new Padding(2, 0, 2, 0);
            this.lblType.Name = "lblType";
            this.lblType.Size = new Size(180, 19);
            this.lblType.TabIndex = 2;
            this.lblType.Text = "Elastic Graphics Type :";
            this.lblType.TextAlign = ContentAlignment.MiddleRight;
            //
            // lblID
            //
            this.lblID.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblID.ForeColor = Color.White;
            this.lblID.Location = new Point(7, 140);
            this.lblID.Margin = new Padding(2, 0, 2, 0);
            this.lblID.Name = "lblID";
            this.lblID.Size = new Size(180, 19);
            this.lblID.TabIndex = 1;
            this.lblID.Text = "Elastic Graphics ID :";
            this.lblID.TextAlign = ContentAlignment.MiddleRight;
            //
            // lblEGLogo
            //
            this.lblEGLogo.Image = Resources.EG_logo;
            this.lblEGLogo.Location = new Point(97, 35);
            this.lblEGLogo.Margin = new Padding(0);
            this.lblEGLogo.Name = "lblEGLogo";
            this.lblEGLogo.Size = new Size(333, 82);
            this.lblEGLogo.TabIndex = 0;
            //
            // panelLoad
            //
            this.panelLoad.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panelLoad.BackColor = Color.White;
            this.panelLoad.Controls.Add(this.pbVram);
            this.panelLoad.Controls.Add(this.txtVram);
            this.panelLoad.Controls.Add(this.pbGpu);
            this.panelLoad.Controls.Add(this.txtGpuLoad);
            this.panelLoad.Controls.Add(this.lblVram);
            this.panelLoad.Controls.Add(this.lblGpu);
            this.panelLoad.Location = new Point(0, 358);
            this.panelLoad.Margin = new Padding(0);
            this.panelLoad.Name = "panelLoad";
            this.panelLoad.Size = new Size(644, 116);
            this.panelLoad.TabIndex = 2;
            //
            // pbVram
            //
            this.pbVram.Location = new Point(195, 92);
            this.pbVram.Margin = new Padding(2);
            this.pbVram.Name = "pbVram";
            this.pbVram.Size = new Size(232, 16);
            this.pbVram.Step = 5;
            this.pbVram.TabIndex = 12;
            this.pbVram.Value = 60;
            //
            // txtVram
            //
            this.txtVram.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtVram.Location = new Point(191, 69);
            this.txtVram.Margin = new Padding(2, 0, 2, 0);
            this.txtVram.Name = "txtVram";
            this.txtVram.Size = new Size(285, 19);
            this.txtVram.TabIndex = 11;
            this.txtVram.Text = "tot % max vram tot %";
            this.txtVram.TextAlign = ContentAlignment.MiddleLeft;
            //
            // pbGpu
            //
            this.pbGpu.Location = new Point(195, 39);
            this.pbGpu.Margin = new Padding(2);
            this.pbGpu.Name = "pbGpu";
            this.pbGpu.Size = new Size(232, 16);
            this.pbGpu.Step = 5;
            this.pbGpu.TabIndex = 10;
            this.pbGpu.Value = 50;
            //
            // txtGpuLoad
            //
            this.txtGpuLoad.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtGpuLoad.Location = new Point(191, 14);
            this.txtGpuLoad.Margin = new Padding(2, 0, 2, 0);
            this.txtGpuLoad.Name = "txtGpuLoad";
            this.txtGpuLoad.Size = new Size(285, 19);
            this.txtGpuLoad.TabIndex = 9;
            this.txtGpuLoad.Text = "100 %";
            this.txtGpuLoad.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblVram
            //
            this.lblVram.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblVram.Location = new Point(7, 69);
            this.lblVram.Margin = new Padding(2, 0, 2, 0);
            this.lblVram.Name = "lblVram";
            this.lblVram.Size = new Size(180, 19);
            this.lblVram.TabIndex = 8;
            this.lblVram.Text = "VRAM :";
            this.lblVram.TextAlign = ContentAlignment.MiddleRight;
            //
            // lblGpu
            //
            this.lblGpu.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblGpu.Location = new Point(7, 14);
            this.lblGpu.Margin = new Padding(2, 0, 2, 0);
            this.lblGpu.Name = "lblGpu";
            this.lblGpu.Size = new Size(180, 19);
            this.lblGpu.TabIndex = 7;
            this.lblGpu.Text = "GPU Load :";
            this.lblGpu.TextAlign = ContentAlignment.MiddleRight;
            //
            // helpPanel
            //
            this.helpPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.helpPanel.BackColor = Color.White;
            this.helpPanel.Controls.Add(this.label1);
            this.helpPanel.Controls.Add(this.lblCopyright);
            this.helpPanel.Controls.Add(this.label2);
            this.helpPanel.Controls.Add(this.lblPipe);
            this.helpPanel.Controls.Add(this.linkLblFeedback);
            this.helpPanel.Controls.Add(this.linkLblTerms);
            this.helpPanel.Controls.Add(this.linkLblHelp);
            this.helpPanel.Location = new Point(0, 474);
            this.helpPanel.Margin = new Padding(0);
            this.helpPanel.Name = "helpPanel";
            this.helpPanel.Size = new Size(644, 40);
            this.helpPanel.TabIndex = 3;
            //
            // label1
            //
            this.label1.AutoSize = true;
            this.label1.Location = new Point(61, 12);
            this.label1.Margin = new Padding(2, 0, 2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new Size(15, 13);
            this.label1.TabIndex = 15;
            this.label1.Text = " | ";
            //
            // lblCopyright
            //
            this.lblCopyright.Font = new Font("Microsoft Sans Serif", 10.2F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblCopyright.Location = new Point(208, 11);
            this.lblCopyright.Margin = new Padding(2, 0, 2, 0);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new Size(437, 19);
            this.lblCopyright.TabIndex = 7;
            this.lblCopyright.Text = "Copyright © 2016-2018 Contoso, Inc. or its affiliates. All rights reserved.";
            this.lblCopyright.TextAlign = ContentAlignment.BottomLeft;
            //
            // label2
            //
            this.label2.AutoSize = true;
            this.label2.Location = new Point(194, 13);
            this.label2.Margin = new Padding(2, 0, 2, 0);
            this.label2.Name = "label2";
            this.label2.Size = new Size(15, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = " | ";
            //
            // lblPipe
            //
            this.lblPipe.AutoSize = true;
            this.lblPipe.Location = new Point(103, 13);
            this.lblPipe.Margin = new Padding(2, 0, 2, 0);
            this.lblPipe.Name = "lblPipe";
            this.lblPipe.Size = new Size(15, 13);
            this.lblPipe.TabIndex = 13;
            this.lblPipe.Text = " | ";
            //
            // linkLblFeedback
            //
            this.linkLblFeedback.AutoSize = true;
            this.linkLblFeedback.LinkColor = Color.FromArgb(1, 213, 140);
            this.linkLblFeedback.Location = new Point(5, 13);
            this.linkLblFeedback.Margin = new Padding(2, 0, 2, 0);
            this.linkLblFeedback.Name = "linkLblFeedback";
            this.linkLblFeedback.Size = new Size(55, 13);
            this.linkLblFeedback.TabIndex = 12;
            this.linkLblFeedback.TabStop = true;
            this.linkLblFeedback.Text = "Feedback";
            this.linkLblFeedback.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLblFeedback_LinkClicked);
            //
            // linkLblTerms
            //
            this.linkLblTerms.AutoSize = true;
            this.linkLblTerms.LinkColor = Color.FromArgb(1, 213, 140);
            this.linkLblTerms.Location = new Point(118, 13);
            this.linkLblTerms.Margin = new Padding(2, 0, 2, 0);
            this.linkLblTerms.Name = "linkLblTerms";
            this.linkLblTerms.Size = new Size(70, 13);
            this.linkLblTerms.TabIndex = 11;
            this.linkLblTerms.TabStop = true;
            this.linkLblTerms.Text = "Terms of Use";
            this.linkLblTerms.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLblTerms_LinkClicked);
            //
            // linkLblHelp
            //
            this.linkLblHelp.AutoSize = true;
            this.linkLblHelp.LinkColor = Color.FromArgb(1, 213, 140);
            this.linkLblHelp.Location = new Point(77, 13);
            this.linkLblHelp.Margin = new Padding(2, 0, 2, 0);
            this.linkLblHelp.Name = "linkLblHelp";
            this.linkLblHelp.Size = new Size(29, 13);
            this.linkLblHelp.TabIndex = 10;
            this.linkLblHelp.TabStop = true;
            this.linkLblHelp.Text = "Help";
            this.linkLblHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLblHelp_LinkClicked);
            //
            // panelStatus
            //
            this.panelStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.panelStatus.BackColor = Color.FromArgb(34, 34, 34);
            this.panelStatus.Controls.Add(this.txtStatus);
            this.panelStatus.Controls.Add(this.lblStatusIcon);
            this.panelStatus.Controls.Add(this.lblStatus);
            this.panelStatus.Controls.Add(this.linkLblReadMore);
            this.panelStatus.Controls.Add(this.txtStatusDetails);
            this.panelStatus.Location = new Point(0, 283);
            this.panelStatus.Margin = new Padding(0);
            this.panelStatus.Name = "panelStatus";
            this.panelStatus.Size = new Size(644, 75);
            this.panelStatus.TabIndex = 1;
            //
            // txtStatus
            //
            this.txtStatus.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtStatus.ForeColor = Color.FromArgb(204, 204, 204);
            this.txtStatus.Location = new Point(226, 9);
            this.txtStatus.Margin = new Padding(2, 0, 2, 0);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new Size(333, 26);
            this.txtStatus.TabIndex = 9;
            this.txtStatus.Text = "UNKNOWN";
            this.txtStatus.TextAlign = ContentAlignment.MiddleLeft;
            //
            // lblStatusIcon
            //
            this.lblStatusIcon.Image = Resources.EG_updating_24x24;
            this.lblStatusIcon.Location = new Point(186, 16);
            this.lblStatusIcon.Margin = new Padding(0);
            this.lblStatusIcon.Name = "lblStatusIcon";
            this.lblStatusIcon.Size = new Size(36, 36);
            this.lblStatusIcon.TabIndex = 8;
            //
            // lblStatus
            //
            this.lblStatus.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.ForeColor = Color.White;
            this.lblStatus.Location = new Point(7, 20);
            this.lblStatus.Margin = new Padding(2, 0, 2, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(180, 22);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.Text = "Status :";
            this.lblStatus.TextAlign = ContentAlignment.MiddleRight;
            //
            // linkLblReadMore
            //
            this.linkLblReadMore.AutoSize = true;
            this.linkLblReadMore.LinkColor = Color.FromArgb(1, 213, 140);
            this.linkLblReadMore.Location = new Point(568, 23);
            this.linkLblReadMore.Margin = new Padding(2, 0, 2, 0);
            this.linkLblReadMore.Name = "linkLblReadMore";
            this.linkLblReadMore.Size = new Size(60, 13);
            this.linkLblReadMore.TabIndex = 0;
            this.linkLblReadMore.TabStop = true;
            this.linkLblReadMore.Text = "Read More";
            this.linkLblReadMore.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLblReadMore_LinkClicked);
            //
            // txtStatusDetails
            //
            this.txtStatusDetails.ForeColor = SystemColors.ControlLightLight;
            this.txtStatusDetails.Location = new Point(226, 34);
            this.txtStatusDetails.Name = "txtStatusDetails";
            this.txtStatusDetails.Size = new Size(338, 40);
            this.txtStatusDetails.TabIndex = 10;
            this.txtStatusDetails.Text = "details";
            //
            // InfoDialog
            //
            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(644, 515);
            this.Controls.Add(this.helpPanel);
            this.Controls.Add(this.panelLoad);
            this.Controls.Add(this.panelStatus);
            this.Controls.Add(this.upperPanel);
            this.Margin = new Padding(2);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InfoDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Contoso Elastic Graphics";
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.InfoDialog_FormClosing);
            this.upperPanel.ResumeLayout(false);
            this.panelLoad.ResumeLayout(false);
            this.helpPanel.ResumeLayout(false);
            this.helpPanel.PerformLayout();
            this.panelStatus.ResumeLayout(false);
            this.panelStatus.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
