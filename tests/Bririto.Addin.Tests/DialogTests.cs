using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bririto.Addin.Model;
using Bririto.Addin.UI;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The WinForms dialogs, driven as a user would: fill the fields, press the accept button. A
    // refusal shows a message box (dismissed here) and keeps the dialog open. Run under Xvfb.
    public class DialogTests
    {
        [Theory]
        [InlineData("1000", true, 1000)]
        [InlineData("", false, 0)]
        [InlineData("0", false, 0)]
        [InlineData("1001", false, 0)]
        public void ResizePercentageAcceptsOnlyAPositivePercentageUpTo1000(string typed, bool accepted, double percentage)
        {
            using (var dialog = new ResizePercentageDialog())
            {
                var (result, warned) = Submit(dialog, () => dialog.Controls.OfType<TextBox>().Single().Text = typed);

                Assert.Equal(accepted ? DialogResult.OK : DialogResult.None, result);
                Assert.Equal(!accepted, warned);
                Assert.Equal(percentage, dialog.Percentage);
            }
        }

        [Theory]
        [InlineData("folder", " Deck ", 0, "Deck.pptx")]
        [InlineData("folder", "Deck.pptx", 2, "Deck.pdf")]
        [InlineData("", "Deck", 0, null)]
        [InlineData("missing", "Deck", 0, null)]
        [InlineData("folder", "  ", 0, null)]
        [InlineData("folder", "De/ck", 0, null)]
        [InlineData("folder", "Existing", 1, null)]
        public void SaveSelectedSlidesNeedsAFolderAValidNameAndConsentToReplace(string folderKind, string name, int format, string? savedAs)
        {
            string folder = Path.Combine(Path.GetTempPath(), "bririto-dialog-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // An existing file is only replaced after a Yes, which the dismissed box does not give.
            File.WriteAllText(Path.Combine(folder, "Existing.ppt"), "");
            try
            {
                using (var dialog = new SaveSelectedSlidesDialog("Deck.pptx", folder))
                {
                    var (result, warned) = Submit(dialog, () =>
                    {
                        var boxes = dialog.Controls.OfType<TextBox>().ToList();
                        boxes.Single(b => b.ReadOnly).Text = folderKind == "folder" ? folder
                            : folderKind == "missing" ? Path.Combine(folder, "missing") : "";
                        boxes.Single(b => !b.ReadOnly).Text = name;
                        dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = format;
                    });

                    Assert.Equal(savedAs != null ? DialogResult.OK : DialogResult.None, result);
                    Assert.Equal(savedAs == null, warned);
                    Assert.Equal(savedAs == null ? null : Path.Combine(folder, savedAs), dialog.FilePath);
                    if (savedAs != null) Assert.Equal((PresentationOutputFormat)format, dialog.OutputFormat);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // Shows the dialog, fills it and presses its accept button once. Any other form that opens
        // meanwhile is the dialog's message box: it is noted and closed. Returns the dialog's result
        // right after the press (None: still open) and whether a message box appeared.
        static (DialogResult Result, bool Warned) Submit(Form dialog, Action fill)
        {
            bool warned = false;
            var result = DialogResult.None;
            using (var dismiss = new Timer { Interval = 50 })
            {
                dismiss.Tick += (s, e) =>
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != dialog).ToList())
                    {
                        warned = true;
                        form.Close();
                    }
                };
                dialog.Shown += (s, e) =>
                {
                    fill();
                    dismiss.Start();
                    ((Button)dialog.AcceptButton).PerformClick();
                    dismiss.Stop();
                    result = dialog.DialogResult;
                    if (result == DialogResult.None) dialog.DialogResult = DialogResult.Cancel;
                };
                dialog.ShowDialog();
            }
            return (result, warned);
        }
    }
}
