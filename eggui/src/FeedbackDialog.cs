/*
 * Shows a fixed, always-on-top feedback window with a star rating, a notes box and a Submit
 * button. The notes and Submit open locked and stay that way until EnableControls is called from
 * outside this class. Submit packs the inquirer's instance type, the star score and the notes into
 * a JsonUXFeedback, sends it to the inquirer as indented JSON, then resets and hides. A user's
 * close also resets and hides instead of disposing, so one instance is shown again and again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using static eg.gui.AwsResources;
using Newtonsoft.Json;
using NLog;

namespace eg.gui
{
    internal class FeedbackDialog : Form
    {
        private const string FeedbackDefaultText = "Write here your feedback...";

        /// <summary>
        /// Built in the constructor with this dialog as owner; its score is read on Submit and its
        /// selection is cleared on every reset.
        /// </summary>
        private StarPanel m_stars;
        /// <summary>
        /// True while the notes box shows the placeholder, so the first mouse press empties it.
        /// </summary>
        private bool m_clearOnClick = true;
        /// <summary>
        /// Supplies the instance type at send time and receives the serialized feedback.
        /// </summary>
        private EGInquirer m_inquirer;
        private Logger m_logger;

        private IContainer components;
        private Label label1;
        private Panel panelStars;
        private Panel panelNotes;
        private Button btnSend;
        private TextBox txtNotes;

        public FeedbackDialog(EGInquirer inquirer)
        {
            InitializeComponent();

            // FixedDialog stops the user from resizing, so the centring below stays valid.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            m_logger = LogManager.GetLogger("GUIEventLogger");
            m_inquirer = inquirer;
            m_stars = new StarPanel(this);
            panelStars.Controls.Add(m_stars);
            m_stars.Anchor = AnchorStyles.None;

            // Centres the star panel in panelStars, e.g. a 200-wide panel in the 414-wide host
            // gives x = 107; Anchor None keeps it centred when the host resizes.
            int x = (panelStars.Size.Width - m_stars.Size.Width)/2;
            // Integer division rounds down, so an odd leftover puts the extra pixel below or to
            // the right.
            int y = (panelStars.Size.Height - m_stars.Size.Height)/2;

            m_stars.Location = new Point(x, y);
            // InitializeColors ends in DisableControls, so the dialog first appears with notes and
            // Submit locked.
            InitializeColors();
            // Replaces the designer's text with FeedbackDefaultText and re-arms clear-on-click.
            ResetNotes();
        }

        private void InitializeColors()
        {
            label1.BackColor = AmazonColors.GrayBackground;
            label1.ForeColor = Color.White;

            panelStars.BackColor = AmazonColors.GrayBackground;
            m_stars.BackColor = AmazonColors.GrayBackground;

            panelNotes.BackColor = AmazonColors.GrayBackground;

            DisableControls();
        }

        public void EnableControls()
        {
            btnSend.BackColor = AmazonColors.Green;
            btnSend.ForeColor = Color.White;
            txtNotes.ForeColor = Color.White;
            txtNotes.Enabled = true;
            btnSend.Enabled = true;
        }

        /// <summary>
        /// Notes and Submit stay locked until EnableControls is called.
        /// </summary>
        public void DisableControls()
        {
            txtNotes.Enabled = false;
            btnSend.Enabled = false;
            // m_clearOnClick is left unchanged here, so callers that need the placeholder cleared
            // on the next press also call ResetNotes.
            txtNotes.Text = FeedbackDefaultText;
            txtNotes.ForeColor = AmazonColors.GrayForeground;
            btnSend.BackColor = AmazonColors.GrayForeground;
            txtNotes.BackColor = AmazonColors.MediumGray;
            btnSend.ForeColor = AmazonColors.MediumGray;
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            var uxFeedback = new JsonUXFeedback();
            // The instance info is fetched on each Submit rather than cached.
            uxFeedback.Context.InstanceType = m_inquirer.GetInstanceInfo().AIType;
            uxFeedback.Value.Score = m_stars.score.ToString();
            uxFeedback.Value.Notes = txtNotes.Text;

            // Null properties are left out of the JSON rather than written as null.
            var ratingJson = JsonConvert.SerializeObject(uxFeedback, Formatting.Indented,
                new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

            // If SendFeedback throws, the reset and Hide below are skipped and the dialog stays as
            // the user left it.
            m_inquirer.SendFeedback(ratingJson);

            // Resets before hiding so the next showing starts empty.
            ResetNotes();
            resetDialog();
            Hide();
        }

        private void txtNotes_MouseDown(object sender, MouseEventArgs e)
        {
            // Only the first press after a reset empties the box, so later clicks keep what the
            // user typed.
            if (m_clearOnClick)
            {
                txtNotes.Text = string.Empty;
                m_clearOnClick = false;
            }
        }

        private void ResetNotes()
        {
            m_clearOnClick = true;
            txtNotes.Text = FeedbackDefaultText;
        }

        private void resetDialog()
        {
            DisableControls();
            m_stars.clearSelection();
            btnSend.Focus();
        }

        /// <summary>
        /// A user's close only hides the form: cancelling keeps this instance alive so it can be shown
        /// again, and the reset puts the placeholder back and clears the stars for the next use.
        /// </summary>
        private void FeedbackDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            ResetNotes();
            resetDialog();
            // Closes for any other reason, such as application exit, still reset the dialog but
            // let it close.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Hide();
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The label and star panel dock to the top and the notes panel fills the rest; the colours
        /// and notes text set here are replaced by the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            label1 = new Label();
            panelStars = new Panel();
            panelNotes = new Panel();
            btnSend = new Button();
            txtNotes = new TextBox();
            panelNotes.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Dock = DockStyle.Top;
            label1.Font = new Font("Microsoft Sans Serif", 11.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label1.Location = new Point(0, 0);
            label1.Margin = new Padding(2, 0, 2, 0);
            label1.Name = "label1";
            label1.Size = new Size(414, 35);
            label1.TabIndex = 0;
            label1.Text = "How was your experience ?";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // panelStars
            // 
            panelStars.BackColor = Color.Silver;
            panelStars.BackgroundImageLayout = ImageLayout.Center;
            panelStars.Dock = DockStyle.Top;
            panelStars.Location = new Point(0, 35);
            panelStars.Margin = new Padding(2);
            panelStars.Name = "panelStars";
            panelStars.Size = new Size(414, 45);
            panelStars.TabIndex = 1;
            // 
            // panelNotes
            // 
            panelNotes.BackColor = Color.Silver;
            panelNotes.Controls.Add(btnSend);
            panelNotes.Controls.Add(txtNotes);
            panelNotes.Dock = DockStyle.Fill;
            panelNotes.Location = new Point(0, 80);
            panelNotes.Margin = new Padding(2);
            panelNotes.Name = "panelNotes";
            panelNotes.Size = new Size(414, 161);
            panelNotes.TabIndex = 2;
            // 
            // btnSend
            // 
            btnSend.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnSend.BackColor = Color.FromArgb(0, 192, 0);
            btnSend.FlatAppearance.BorderSize = 0;
            btnSend.FlatStyle = FlatStyle.Flat;
            btnSend.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            btnSend.ForeColor = SystemColors.ButtonHighlight;
            btnSend.Location = new Point(163, 128);
            btnSend.Margin = new Padding(2);
            btnSend.Name = "btnSend";
            btnSend.Size = new Size(88, 24);
            btnSend.TabIndex = 2;
            btnSend.Text = "Submit";
            btnSend.UseVisualStyleBackColor = false;
            btnSend.Click += new EventHandler(btnSend_Click);
            // 
            // txtNotes
            // 
            txtNotes.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            txtNotes.BorderStyle = BorderStyle.FixedSingle;
            txtNotes.ForeColor = SystemColors.WindowText;
            txtNotes.Location = new Point(35, 10);
            txtNotes.Margin = new Padding(2);
            txtNotes.Multiline = true;
            txtNotes.Name = "txtNotes";
            txtNotes.Size = new Size(344, 111);
            txtNotes.TabIndex = 10;
            txtNotes.Text = "Write your feedback here";
            txtNotes.MouseDown += new MouseEventHandler(txtNotes_MouseDown);
            // 
            // FeedbackDialog
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Silver;
            ClientSize = new Size(414, 241);
            Controls.Add(panelNotes);
            Controls.Add(panelStars);
            Controls.Add(label1);
            Margin = new Padding(2);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FeedbackDialog";
            ShowIcon = false;
            Text = "Amazon Elastic Graphics";
            TopMost = true;
            FormClosing += new FormClosingEventHandler(FeedbackDialog_FormClosing);
            panelNotes.ResumeLayout(false);
            panelNotes.PerformLayout();
            ResumeLayout(false);
        }
    }
}
