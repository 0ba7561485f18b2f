/*
 * Modal form that collects an output format, a file name and a destination folder for the selected
 * slides, then exposes the accepted path and format through FilePath and OutputFormat. The folder
 * box is read-only and changes only through the shell folder picker. The Save handler validates
 * the folder, adds the format's extension and confirms any overwrite before the dialog may close
 * with OK.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Bririto.Addin.Model;

namespace Bririto.Addin.UI
{
    internal sealed class SaveSelectedSlidesDialog : Form
    {
        private readonly ComboBox _format;
        private readonly TextBox _filename;
        private readonly TextBox _folder;
        /// <summary>
        /// Set only after validation passes and any overwrite is confirmed, so it stays null if the
        /// dialog never accepts.
        /// </summary>
        public string FilePath { get; private set; }
        public PresentationOutputFormat OutputFormat { get; private set; }

        public SaveSelectedSlidesDialog(string presentationName, string presentationPath)
        {
            Text = "Save Selected Slides";
            Width = 520;
            Height = 250;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;

            Controls.Add(Label("Format:", 20, 22));
            _format = new ComboBox
            {
                Left = 130,
                Top = 18,
                Width = 340,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // ValidateAndAccept casts the selected index straight to PresentationOutputFormat, so
            // these items must stay in the same order as that enum's values.
            _format.Items.AddRange(new object[] { "PPTX", "PPT", "PDF" });
            _format.SelectedIndex = 0;
            Controls.Add(_format);

            Controls.Add(Label("File name:", 20, 66));
            _filename = new TextBox
            {
                Left = 130,
                Top = 62,
                Width = 340,
                Text = PresentationFileRules.SuggestedSelectedSlidesName(presentationName)
            };
            Controls.Add(_filename);

            Controls.Add(Label("Folder:", 20, 110));
            // Starts at the given presentation path, or at the user's documents folder when that
            // is null or empty.
            _folder = new TextBox
            {
                Left = 130,
                Top = 106,
                Width = 258,
                ReadOnly = true,
                Text = !string.IsNullOrEmpty(presentationPath) ? presentationPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            };
            Controls.Add(_folder);

            var browse = new Button { Text = "Browse...", Left = 394, Top = 104, Width = 76 };
            browse.Click += (s, e) => Browse();
            Controls.Add(browse);

            // Because the button carries DialogResult.OK, the form would close after Click;
            // ValidateAndAccept sets DialogResult back to None to keep it open.
            var save = new Button { Text = "Save", Left = 304, Top = 158, Width = 80, DialogResult = DialogResult.OK };
            save.Click += (s, e) => ValidateAndAccept();
            Controls.Add(save);

            var cancel = new Button { Text = "Cancel", Left = 390, Top = 158, Width = 80, DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
        }

        private void Browse()
        {
            // Handle makes this form the picker's owner; a null result from cancel or failure
            // leaves the current folder untouched.
            var picked = ModernFolderPicker.Pick(Handle, "Choose where to save the selected slides", _folder.Text);
            if (picked != null)
                _folder.Text = picked;
        }

        /// <summary>
        /// Any failure, including the folder check, is shown as a message and cancels the close, so
        /// the user can correct the fields without losing them.
        /// </summary>
        private void ValidateAndAccept()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_folder.Text) || !Directory.Exists(_folder.Text))
                    throw new InvalidOperationException("Please choose a valid destination folder.");

                OutputFormat = (PresentationOutputFormat)_format.SelectedIndex;
                // The file name gets the extension for the chosen format before it is joined to
                // the folder.
                var fileName = PresentationFileRules.WithExtension(_filename.Text, OutputFormat);
                var path = Path.Combine(_folder.Text, fileName);
                // An existing file needs an explicit Yes; any other answer keeps the dialog open
                // with FilePath unchanged.
                if (File.Exists(path) && MessageBox.Show(this, "That file already exists. Replace it?",
                    "Bririto", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    DialogResult = DialogResult.None;
                    return;
                }
                FilePath = path;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Bririto", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None;
            }
        }

        private static Label Label(string text, int left, int top)
        {
            return new Label { Text = text, Left = left, Top = top, Width = 100, Height = 24 };
        }
    }
}
