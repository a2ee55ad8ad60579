/*
 * Builds, in code, a fixed-border dialog with one numeric field. The OK button carries
 * DialogResult.OK and is the AcceptButton, so Enter or a click ends ShowDialog with OK.
 * EncoderFactor converts between the field's decimal Value and float.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataSetLoading
{
    /// <summary>
    /// Asks the operator for the encoder factor set on the scanner; OK closes it.
    /// </summary>
    public class EnterEncoderFactorForm : Form
    {
        private Label factorLabel;
        private NumericUpDown factorInput;
        private Button okButton;

        public EnterEncoderFactorForm()
        {
            this.factorLabel = new Label();
            this.factorLabel.Text = "Encoder factor:";
            this.factorLabel.Location = new Point(12, 15);
            this.factorLabel.Size = new Size(100, 20);

            this.factorInput = new NumericUpDown();
            // The field allows three decimals, steps of 0.1 and a maximum of 1000; the minimum
            // stays at the control's default of zero.
            this.factorInput.DecimalPlaces = 3;
            this.factorInput.Increment = 0.1M;
            this.factorInput.Maximum = 1000;
            this.factorInput.Location = new Point(115, 12);
            this.factorInput.Size = new Size(100, 20);

            this.okButton = new Button();
            this.okButton.Text = "OK";
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(75, 45);

            this.Text = "Encoder factor";
            this.ClientSize = new Size(230, 80);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AcceptButton = this.okButton;
            this.Controls.Add(this.factorLabel);
            this.Controls.Add(this.factorInput);
            this.Controls.Add(this.okButton);
        }

        public float EncoderFactor
        {
            get { return ((float)this.factorInput.Value); }
            // NumericUpDown throws ArgumentOutOfRangeException when Value is set outside
            // Minimum..Maximum, so a negative factor or one above 1000 throws here.
            set { this.factorInput.Value = (decimal)value; }
        }
    }
}
