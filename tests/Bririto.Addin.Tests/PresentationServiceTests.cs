using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Bririto.Addin.UI;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace Bririto.Addin.Tests
{
    // Save and Save Selected Slides through PresentationService on the PowerPoint stand-in, whose
    // saved files list the slides and shapes they hold. The WinForms dialog is answered as a user
    // would (run under Xvfb). The service reports through WPF's MessageBox, which cannot load under
    // Mono: that failure stands for "a message was shown".
    public class PresentationServiceTests : IDisposable
    {
        private readonly Application _app = new Application();
        private readonly Presentation _deck;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "bririto-save-" + Guid.NewGuid().ToString("N"));
        private bool _access;
        private readonly PresentationService _service;

        public PresentationServiceTests()
        {
            Directory.CreateDirectory(_folder);
            _deck = _app.Presentations.Add();
            for (int index = 1; index <= 3; index++)
                _deck.Slides.Add(index, PpSlideLayout.ppLayoutBlank)
                    .Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 10, 10, 50, 50).Name = "Marker " + index;
            _service = new PresentationService(_app, () => _access);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        [Theory]
        [InlineData(0, "Picked.pptx", "ppSaveAsOpenXMLPresentation")]
        [InlineData(1, "Picked.ppt", "ppSaveAsPresentation")]
        [InlineData(2, "Picked.pdf", "ppSaveAsPDF")]
        public void SaveSelectedSlides_SavesCopiesOfTheSelectedSlidesInDeckOrder(int format, string fileName, string savedFormat)
        {
            _access = true;
            _deck.Slides.Range(3, 1).Select();

            int dialogs = AnswerSaveDialog(format, () => Assert.True(ShowsMessage(_service.SaveSelectedSlides)));

            Assert.Equal(1, dialogs);
            string[] saved = File.ReadAllLines(Path.Combine(_folder, fileName));
            Assert.Contains("Format: " + savedFormat, saved);
            Assert.Equal(new[] { "Marker 1", "Marker 3" }, saved.Where(line => line.Contains("Marker")).Select(line => line.Trim().Substring(0, 8)));
            // The extract is closed again; the deck itself is untouched.
            Assert.Equal(1, _app.Presentations.Count);
            Assert.Equal(3, _deck.Slides.Count);
            Assert.Equal("", _deck.Path);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void SaveSelectedSlides_WithoutSelectedSlidesOrAccess_SavesNothing(bool slidesSelected, bool access)
        {
            _access = access;
            if (slidesSelected) _deck.Slides.Range(2).Select();
            else _deck.Slides[1].Shapes[1].Select();

            int dialogs = AnswerSaveDialog(0, () => Assert.Equal(!slidesSelected, ShowsMessage(_service.SaveSelectedSlides)));

            // Without selected slides the user is told so and no dialog opens; without access the
            // dialog is answered but nothing is made.
            Assert.Equal(slidesSelected ? 1 : 0, dialogs);
            Assert.Empty(Directory.GetFiles(_folder));
            Assert.Equal(1, _app.Presentations.Count);
        }

        [Fact]
        public void Save_OfANeverSavedDeck_GoesThroughSaveAsAndLaterSavesInPlace()
        {
            string path = Path.Combine(_folder, "Deck.pptx");

            // Cancelling PowerPoint's Save As (no name given) writes nothing.
            _service.Save();
            Assert.Empty(Directory.GetFiles(_folder));

            _app.FileDialog.SaveAs.InitialFileName = path;
            _service.Save();
            Assert.Equal(_folder, _deck.Path);
            Assert.Equal("Deck.pptx", _deck.Name);

            _deck.Slides[2].Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval, 0, 0, 5, 5).Name = "Added later";
            _service.Save();
            Assert.Contains(File.ReadAllLines(path), line => line.Contains("Added later"));
        }

        [Fact]
        public void EmailPresentation_SendsASnapshotAndLeavesTheDeckAsItWas()
        {
            _access = true;
            string emailFolder = Path.Combine(Path.GetTempPath(), "Bririto", "Email");
            int Snapshots() => Directory.Exists(emailFolder) ? Directory.GetFiles(emailFolder, "*", SearchOption.AllDirectories).Length : 0;
            int before = Snapshots();
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bririto", "Bririto.log");
            long logLength = File.Exists(log) ? new FileInfo(log).Length : 0;

            // There is no Outlook here: the draft fails after the snapshot was written, and the user is told.
            Assert.True(ShowsMessage(_service.EmailPresentation));

            string logged;
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logLength, SeekOrigin.Begin);
                logged = reader.ReadToEnd();
            }
            Assert.Contains("PresentationService.EmailPresentation", logged);
            Assert.Contains("DisplayOutlookDraft", logged);
            // The snapshot is a copy: the deck keeps no path, and the temporary file is gone again.
            Assert.Equal("", _deck.Path);
            Assert.Equal(before, Snapshots());
        }

        // Runs the command while a timer answers the Save Selected Slides dialog: the folder of this
        // test, the name "Picked", the given format, then Save. Returns how many dialogs it answered.
        private int AnswerSaveDialog(int format, Action command)
        {
            int answered = 0;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (sender, arguments) =>
                {
                    foreach (SaveSelectedSlidesDialog dialog in System.Windows.Forms.Application.OpenForms.OfType<SaveSelectedSlidesDialog>().ToList())
                    {
                        var boxes = dialog.Controls.OfType<TextBox>().ToList();
                        boxes.Single(box => box.ReadOnly).Text = _folder;
                        boxes.Single(box => !box.ReadOnly).Text = "Picked";
                        dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = format;
                        ((Button)dialog.AcceptButton).PerformClick();
                        answered++;
                    }
                };
                timer.Start();
                command();
            }
            return answered;
        }

        // True when the command ended by showing a message box, which here fails to load WPF.
        private static bool ShowsMessage(Action command)
        {
            Exception error = Record.Exception(command);
            Assert.True(error == null || (error is FileNotFoundException missing && missing.FileName.StartsWith("PresentationFramework")), error?.ToString());
            return error != null;
        }
    }
}
