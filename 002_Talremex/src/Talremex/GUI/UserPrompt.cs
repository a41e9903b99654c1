using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talremex.GUI
{
    /// <summary>
    /// A modal box that asks the user for one line of text (e.g. a code the bank sent while a
    /// download plays). Open boxes are kept so they can all be closed when the play ends.
    /// </summary>
    public class UserPrompt : Form
    {
        private static List<UserPrompt> dialogs = new List<UserPrompt>();
        private TextBox input;

        private UserPrompt(string text, string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            ClientSize = new Size(400, 120);

            Label label = new Label() { Left = 10, Top = 10, Width = 380, Height = 40, Text = text };
            input = new TextBox() { Left = 10, Top = 55, Width = 380 };
            Button ok = new Button() { Text = "OK", Left = 230, Top = 85, Width = 75, DialogResult = DialogResult.OK };
            Button cancel = new Button() { Text = "Cancel", Left = 315, Top = 85, Width = 75, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { label, input, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns the text entered, or "" when the box is cancelled or closed.
        /// </summary>
        public static string ShowDialog(string text, string caption)
        {
            UserPrompt prompt = new UserPrompt(text, caption);
            dialogs.Add(prompt);
            DialogResult result = prompt.ShowDialog();
            dialogs.Remove(prompt);
            string answer = result == DialogResult.OK ? prompt.input.Text : "";
            prompt.Dispose();
            return answer;
        }

        public static void CloseAllDialogs()
        {
            foreach (UserPrompt prompt in dialogs.ToArray())
            {
                prompt.Close();
            }
        }
    }
}
