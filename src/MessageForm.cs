/*
 * Builds, in code, a fixed-border dialog with one text label and an OK button; MessageText reads
 * and writes the label's text directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataSetLoading
{
    /// <summary>
    /// Shows a message to the operator; OK closes it.
    /// </summary>
    public class MessageForm : Form
    {
        private Label messageLabel;
        private Button okButton;

        public MessageForm()
        {
            this.messageLabel = new Label();
            this.messageLabel.Location = new Point(12, 12);
            // The label has a fixed 360 by 60 area for the message.
            this.messageLabel.Size = new Size(360, 60);

            this.okButton = new Button();
            this.okButton.Text = "OK";
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(150, 80);

            this.Text = "DataSetLoading";
            this.ClientSize = new Size(384, 115);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            // OK is the AcceptButton with DialogResult.OK, so Enter, a click, or the tests'
            // PerformClick on AcceptButton closes a ShowDialog call with OK.
            this.AcceptButton = this.okButton;
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.okButton);
        }

        public string MessageText
        {
            get { return (this.messageLabel.Text); }
            set { this.messageLabel.Text = value; }
        }
    }
}
