/*
 * A fixed feedback dialog whose controls are internal, so that frmMain can read the choice and
 * comment after ShowDialog returns OK.
 */
using System.Drawing;
using System.Windows.Forms;
using SolutionsFrameworkService.HPDIA.Utils;

namespace SolutionsFrameworkService.HPDIA.Views
{
    /// <summary>
    /// Asks whether the assistant helped (yes, no, unsure) and for an optional comment; frmMain
    /// reads the choices after OK.
    /// </summary>
    internal class frmFeedback : Form
    {
        private frmMain mainForm;
        private Label lblQuestion;
        /// <summary>
        /// None of the three options is set as checked here, so OK can return with no choice made.
        /// </summary>
        internal RadioButton optYes;
        internal RadioButton optNo;
        internal RadioButton optUnsure;
        private Label lblComments;
        internal TextBox txtComments;
        private Button btnOK;
        private Button btnCancel;

        internal frmFeedback(frmMain owner)
        {
            mainForm = owner;
            InitializeComponent();
        }

        /// <summary>
        /// Enter triggers OK and Escape triggers Cancel, through AcceptButton and CancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            Localization tr = Localization.Instance;
            lblQuestion = new Label { Text = tr.GetTranslationFromKey("Feedback_Question"), Location = new Point(12, 12), Size = new Size(360, 34) };
            optYes = new RadioButton { Text = tr.GetTranslationFromKey("Feedback_Yes"), Location = new Point(12, 50), AutoSize = true };
            optNo = new RadioButton { Text = tr.GetTranslationFromKey("Feedback_No"), Location = new Point(132, 50), AutoSize = true };
            optUnsure = new RadioButton { Text = tr.GetTranslationFromKey("Feedback_Unsure"), Location = new Point(252, 50), AutoSize = true };
            lblComments = new Label { Text = tr.GetTranslationFromKey("Feedback_Comments"), Location = new Point(12, 82), AutoSize = true };
            txtComments = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 102), Size = new Size(360, 80) };
            btnOK = new Button { Text = tr.GetTranslationFromKey("Button_OK"), DialogResult = DialogResult.OK, Location = new Point(216, 194), Size = new Size(75, 25) };
            btnCancel = new Button { Text = tr.GetTranslationFromKey("Button_Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(297, 194), Size = new Size(75, 25) };

            Controls.AddRange(new Control[] { lblQuestion, optYes, optNo, optUnsure, lblComments, txtComments, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(384, 231);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
