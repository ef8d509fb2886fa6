/*
 * A small fixed dialog whose three buttons close it with Yes, No or Cancel. Its caller acts on the
 * DialogResult that ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;
using SolutionsFrameworkService.HPDIA.Utils;

namespace SolutionsFrameworkService.HPDIA.Views
{
    /// <summary>
    /// Asked on closing while downloads are unfinished: Yes exits, No keeps running in the tray,
    /// Cancel keeps the window.
    /// </summary>
    internal class ExitPrompt : Form
    {
        internal ExitPrompt()
        {
            Localization tr = Localization.Instance;
            // Texts come from Localization by key, so the wording changes with the language, while
            // the sizes and positions stay in fixed pixels.
            Label lblMessage = new Label { Text = tr.GetTranslationFromKey("ExitPrompt_Message"), Location = new Point(12, 12), Size = new Size(360, 48) };
            // Setting DialogResult on a button closes the modal dialog with that result when the
            // button is clicked, without any click handler.
            Button btnExit = new Button { Text = tr.GetTranslationFromKey("ExitPrompt_Exit"), DialogResult = DialogResult.Yes, Location = new Point(12, 70), Size = new Size(110, 25) };
            Button btnTray = new Button { Text = tr.GetTranslationFromKey("ExitPrompt_Tray"), DialogResult = DialogResult.No, Location = new Point(132, 70), Size = new Size(130, 25) };
            Button btnCancel = new Button { Text = tr.GetTranslationFromKey("Button_Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(272, 70), Size = new Size(100, 25) };

            Controls.AddRange(new Control[] { lblMessage, btnExit, btnTray, btnCancel });
            // Escape acts like the Cancel button. Closing a modal dialog with its close box also
            // returns Cancel, so "keep the window" is the default.
            CancelButton = btnCancel;
            ClientSize = new Size(384, 107);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
