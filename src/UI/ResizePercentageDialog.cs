/*
 * A modal WinForms dialog that asks for a resize percentage and keeps itself open until the input
 * is valid. Clicking OK, or pressing Enter through AcceptButton, runs the validation; rejected
 * input resets DialogResult so the dialog does not close. Percentage is set only on valid input,
 * so callers should read it only after ShowDialog returns OK.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Bririto.Addin.UI
{
    internal sealed class ResizePercentageDialog : Form
    {
        private readonly TextBox _percentage;

        /// <summary>
        /// Stays at 0 until a valid value is accepted.
        /// </summary>
        public double Percentage { get; private set; }

        public ResizePercentageDialog()
        {
            Text = "Resize Selected Shapes";
            Width = 420;
            Height = 210;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            var label = new Label { Text = "Percentage of current size:", Left = 20, Top = 24, Width = 190 };
            _percentage = new TextBox { Text = "100", Left = 218, Top = 20, Width = 150 };
            var hint = new Label
            {
                Text = "Example: 80 resizes every selected shape to 80% while keeping its centre fixed.",
                Left = 20, Top = 62, Width = 350, Height = 42,
                ForeColor = Color.DimGray
            };
            // Setting DialogResult on the button would close the form on its own; the Click
            // handler runs after that and can set it back to None.
            var ok = new Button { Text = "OK", Left = 202, Top = 118, Width = 80, DialogResult = DialogResult.OK };
            ok.Click += (sender, arguments) => ValidateAndAccept();
            var cancel = new Button { Text = "Cancel", Left = 288, Top = 118, Width = 80, DialogResult = DialogResult.Cancel };

            Controls.Add(label);
            Controls.Add(_percentage);
            Controls.Add(hint);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void ValidateAndAccept()
        {
            double value;
            // Parsed with the current culture, so "80,5" is accepted where a comma is the decimal
            // separator. Accepted range is (0, 1000]: 0 is rejected and 1000 accepted.
            if (!double.TryParse(_percentage.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                value <= 0 || value > 1000)
            {
                MessageBox.Show(this, "Enter a positive percentage no greater than 1000.",
                                "Bririto", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                // Resetting to None cancels the OK button's DialogResult, keeping the form open
                // for correction.
                DialogResult = DialogResult.None;
                return;
            }
            Percentage = value;
        }
    }
}
