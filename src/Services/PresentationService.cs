/*
 * Runs the add-in's save, save-selected-slides and email commands against PowerPoint's active
 * presentation. Each public command first resolves the active presentation through
 * ActivePresentation, which shows its own message and returns null when there is none, so callers
 * simply return. Slide commands read a sorted set of selected slide indices and build a hidden
 * copy through CreateSelectedSlidesPresentation, which must be closed by the caller. Email
 * commands write a copy into a fresh temp folder, hand it to Outlook through late-bound COM, and
 * then delete it, recording the path in _temporaryFiles until deletion succeeds so Cleanup can
 * retry later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Bririto.Addin.Model;
using Bririto.Addin.UI;

namespace Bririto.Addin.Services
{
    internal sealed class PresentationService
    {
        private readonly Application _app;
        private readonly Func<bool> _canUseBririto;
        /// <summary>
        /// Paths of email attachments written to the temp folder whose deletion has not yet
        /// succeeded; compared case-insensitively like Windows paths, filled before each file is
        /// written and emptied by TryDeleteTemporary.
        /// </summary>
        private readonly HashSet<string> _temporaryFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public PresentationService(Application app, Func<bool> canUseBririto = null)
        {
            _app = app;
            // A null predicate means every command is allowed; the predicate is consulted only by
            // SaveSelectedSlides, after its dialog is confirmed.
            _canUseBririto = canUseBririto ?? (() => true);
        }

        /// <summary>
        /// A presentation with no file path cannot be saved in place, so it is routed to Save As;
        /// otherwise it is saved to its existing file.
        /// </summary>
        public void Save()
        {
            try
            {
                Presentation presentation = ActivePresentation();
                if (presentation == null)
                    return;

                // PresentationPath turns a failing Path read into null, so an unreadable path is
                // also treated as needing Save As.
                if (NeedsSaveAs(PresentationPath(presentation)))
                {
                    if (!ShowSaveAs())
                        Show("Bririto could not open PowerPoint's Save As dialog. Use File ▸ Save As to name this presentation.");
                    return;
                }

                presentation.Save();
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.Save", exception);
                Show("Bririto could not save the active presentation.");
            }
        }

        internal static bool NeedsSaveAs(string presentationPath)
        {
            return string.IsNullOrWhiteSpace(presentationPath);
        }

        private static string PresentationPath(Presentation presentation)
        {
            try
            {
                return presentation.Path;
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.PresentationPath", exception);
                return null;
            }
        }

        /// <summary>
        /// Prefers the ribbon's FileSaveAs command and falls back to the Office file dialog when
        /// that command is disabled, missing or throws; true means a dialog was shown, not that the
        /// file was saved.
        /// </summary>
        private bool ShowSaveAs()
        {
            try
            {
                CommandBars bars = _app?.CommandBars;
                if (bars == null)
                    return false;

                if (bars.GetEnabledMso("FileSaveAs"))
                {
                    bars.ExecuteMso("FileSaveAs");
                    return true;
                }
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.ShowSaveAs", exception);
            }

            return ShowOfficeSaveAsDialog();
        }

        private bool ShowOfficeSaveAsDialog()
        {
            try
            {
                FileDialog dialog = _app?.FileDialog[MsoFileDialogType.msoFileDialogSaveAs];
                if (dialog == null)
                    return false;

                // Show returns nonzero only when the user confirms, and Execute then performs the
                // save; a cancel still returns true, so Save shows no error for it.
                if (dialog.Show() != 0)
                    dialog.Execute();

                return true;
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.ShowOfficeSaveAsDialog", exception);
                return false;
            }
        }

        /// <summary>
        /// The copy is saved straight to the chosen file in the chosen format; the finally block
        /// closes the in-memory copy whether the save succeeded, failed or never started.
        /// </summary>
        public void SaveSelectedSlides()
        {
            Presentation result = null;
            try
            {
                Presentation source = ActivePresentation();
                if (source == null)
                    return;

                int[] indices = SelectedSlideIndices();
                if (indices == null)
                    return;

                using (var dialog =
                    new SaveSelectedSlidesDialog(source.Name, source.Path))
                {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;
                    // Checked only after the user confirms the dialog, so a refusal costs no slide
                    // copying.
                    if (!_canUseBririto())
                        return;

                    result = CreateSelectedSlidesPresentation(source, indices);
                    result.SaveAs(
                        dialog.FilePath,
                        SaveType(dialog.OutputFormat),
                        MsoTriState.msoFalse);
                     Show("Selected slides were saved to:\n" + dialog.FilePath);
                }
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.SaveSelectedSlides", exception);
                Show("Bririto could not save the selected slides.");
            }
            finally
            {
                CloseTemporary(result);
            }
        }

        /// <summary>
        /// SaveCopyAs writes a snapshot without changing the active document's own file or path,
        /// and the format follows the source name, so a .pptm keeps its macros and a .ppt stays
        /// legacy.
        /// </summary>
        public void EmailPresentation()
        {
            string path = null;
            try
            {
                Presentation source = ActivePresentation();
                if (source == null)
                    return;

                (string extension, PpSaveAsFileType type) = SnapshotType(source.Name);
                path = NewTemporaryPath(
                    PresentationFileRules.SafeTemporaryBaseName(source.Name),
                    extension);
                // Recorded before the file exists so that, if the later delete fails, Cleanup can
                // still find it.
                _temporaryFiles.Add(path);
                source.SaveCopyAs(path, type, MsoTriState.msoFalse);
                DisplayOutlookDraft(path, Path.GetFileNameWithoutExtension(source.Name));
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.EmailPresentation", exception);
                Show("Bririto could not create the Outlook draft. Confirm that desktop Outlook is installed.");
            }
            finally
            {
                TryDeleteTemporary(path);
            }
        }

        /// <summary>
        /// Copies the selected slides into a hidden presentation, saves it as .pptx in a fresh temp
        /// folder and attaches it to an Outlook draft.
        /// </summary>
        public void EmailSelectedSlides()
        {
            Presentation extract = null;
            string path = null;
            try
            {
                Presentation source = ActivePresentation();
                if (source == null)
                    return;

                int[] indices = SelectedSlideIndices();
                if (indices == null)
                    return;

                extract = CreateSelectedSlidesPresentation(source, indices);
                path = NewTemporaryPath(
                    PresentationFileRules.SafeTemporaryBaseName(source.Name) + "_Selected Slides",
                    ".pptx");
                _temporaryFiles.Add(path);
                extract.SaveAs(path, PpSaveAsFileType.ppSaveAsOpenXMLPresentation, MsoTriState.msoFalse);
                // Closed as soon as it is saved so the draft is built from a file no longer open
                // in PowerPoint; clearing the variable stops the finally block from closing it a
                // second time.
                CloseTemporary(extract);
                extract = null;
                DisplayOutlookDraft(path, "Selected Slides from " + Path.GetFileNameWithoutExtension(source.Name));
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.EmailSelectedSlides", exception);
                Show("Bririto could not create the selected-slides Outlook draft. Confirm that desktop Outlook is installed.");
            }
            finally
            {
                CloseTemporary(extract);
                TryDeleteTemporary(path);
            }
        }

        /// <summary>
        /// Iterates a snapshot because TryDeleteTemporary removes entries from the set, which would
        /// break live enumeration; files that still cannot be deleted stay recorded.
        /// </summary>
        public void Cleanup()
        {
            foreach (string path in _temporaryFiles.ToArray())
                TryDeleteTemporary(path);
        }

        /// <summary>
        /// Any COM failure while probing is reported with the same message as having no
        /// presentation open.
        /// </summary>
        private Presentation ActivePresentation()
        {
            try
            {
                if (_app == null || _app.Presentations.Count == 0 || _app.ActivePresentation == null)
                {
                    Show("No active PowerPoint presentation is available.");
                    return null;
                }
                return _app.ActivePresentation;
            }
            catch
            {
                Show("No active PowerPoint presentation is available.");
                return null;
            }
        }

        /// <summary>
        /// Only a slide selection from the thumbnail pane or Slide Sorter is accepted. Indices are
        /// deduplicated and sorted so copies follow deck order, not click order: selecting slides 5
        /// and then 2 yields [2, 5].
        /// </summary>
        private int[] SelectedSlideIndices()
        {
            try
            {
                var activeWindow = _app.ActiveWindow;
                if (activeWindow == null
                    || activeWindow.Selection.Type != PpSelectionType.ppSelectionSlides)
                {
                    Show("Select slides in the thumbnail pane or Slide Sorter view first.");
                    return null;
                }

                SlideRange range = activeWindow.Selection.SlideRange;
                var values = new List<int>();
                for (int index = 1; index <= range.Count; index++)
                    values.Add(range[index].SlideIndex);
                return values.Distinct().OrderBy(i => i).ToArray();
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.SelectedSlideIndices", exception);
                Show("Bririto could not read the selected slides.");
                return null;
            }
        }

        /// <summary>
        /// The destination is created without a window, its default slides are removed from the end
        /// backwards, and each source slide is copied through the clipboard and pasted at the end
        /// so order matches slideIndices. On any failure the half-built copy is closed and the
        /// error rethrown; on success the caller owns it.
        /// </summary>
        private Presentation CreateSelectedSlidesPresentation(
            Presentation source,
            IEnumerable<int> slideIndices)
        {
            Presentation destination = _app.Presentations.Add(MsoTriState.msoFalse);
            try
            {
                while (destination.Slides.Count > 0)
                    destination.Slides[destination.Slides.Count].Delete();

                foreach (int index in slideIndices)
                {
                    source.Slides[index].Copy();
                    destination.Slides.Paste(destination.Slides.Count + 1);
                }
                return destination;
            }
            catch
            {
                CloseTemporary(destination);
                throw;
            }
        }

        /// <summary>
        /// Any format other than Ppt or Pdf, including Pptx, maps to the Open XML presentation
        /// type.
        /// </summary>
        private static PpSaveAsFileType SaveType(PresentationOutputFormat format)
        {
            switch (format)
            {
                case PresentationOutputFormat.Ppt:
                    return PpSaveAsFileType.ppSaveAsPresentation;
                case PresentationOutputFormat.Pdf:
                    return PpSaveAsFileType.ppSaveAsPDF;
                default:
                    return PpSaveAsFileType.ppSaveAsOpenXMLPresentation;
            }
        }

        /// <summary>
        /// Compares the lower-cased extension, so "Deck.PPTM" gives the macro-enabled type; a null
        /// name or any other extension such as ".potx" falls back to ".pptx".
        /// </summary>
        private static (string Extension, PpSaveAsFileType Type) SnapshotType(string name)
        {
            string extension = Path.GetExtension(name)?.ToLowerInvariant();
            if (extension == ".ppt")
                return (".ppt", PpSaveAsFileType.ppSaveAsPresentation);
            if (extension == ".pptm")
                return (".pptm", PpSaveAsFileType.ppSaveAsOpenXMLPresentationMacroEnabled);
            return (".pptx", PpSaveAsFileType.ppSaveAsOpenXMLPresentation);
        }

        /// <summary>
        /// A new GUID-named folder per file lets the attachment keep a readable base name without
        /// colliding with earlier exports, e.g. &lt;temp&gt;\Bririto\Email\&lt;guid&gt;\Deck.pptx.
        /// </summary>
        private static string NewTemporaryPath(string baseName, string extension)
        {
            string folder = Path.Combine(
                Path.GetTempPath(),
                "Bririto",
                "Email",
                Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, baseName + extension);
        }

        /// <summary>
        /// Uses late-bound reflection so no Outlook interop assembly is needed; it attaches to a
        /// running Outlook or starts one, and throws when none is registered.
        /// </summary>
        private static void DisplayOutlookDraft(string attachmentPath, string subject)
        {
            object outlook = null;
            object message = null;
            object attachments = null;
            object attachment = null;
            try
            {
                try
                {
                    outlook = Marshal.GetActiveObject("Outlook.Application");
                }
                catch
                {
                    Type type = Type.GetTypeFromProgID("Outlook.Application");
                    if (type == null)
                        throw new InvalidOperationException("Desktop Outlook is not installed.");
                    outlook = Activator.CreateInstance(type);
                }

                // Item type 0 is Outlook's mail item.
                message = outlook.GetType().InvokeMember(
                    "CreateItem",
                    BindingFlags.InvokeMethod,
                    null,
                    outlook,
                    new object[] { 0 });
                message.GetType().InvokeMember(
                    "Subject",
                    BindingFlags.SetProperty,
                    null,
                    message,
                    new object[] { subject });
                attachments = message.GetType().InvokeMember(
                    "Attachments",
                    BindingFlags.GetProperty,
                    null,
                    message,
                    null);
                attachment = attachments.GetType().InvokeMember(
                    "Add",
                    BindingFlags.InvokeMethod,
                    null,
                    attachments,
                    new object[] { attachmentPath });
                // Passing false displays the draft without making it modal.
                message.GetType().InvokeMember(
                    "Display",
                    BindingFlags.InvokeMethod,
                    null,
                    message,
                    new object[] { false });
            }
            finally
            {
                // Released in reverse order of acquisition; each helper call skips nulls, so a
                // failure partway through releases only what was obtained.
                ReleaseCom(attachment);
                ReleaseCom(attachments);
                ReleaseCom(message);
                ReleaseCom(outlook);
            }
        }

        /// <summary>
        /// The path leaves _temporaryFiles only after File.Delete succeeds, because an exception
        /// jumps past Remove to the logging catch. Its GUID folder is removed only when empty, and
        /// folder errors are ignored.
        /// </summary>
        private void TryDeleteTemporary(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                _temporaryFiles.Remove(path);

                try
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory)
                        && Directory.Exists(directory)
                        && Directory.GetFileSystemEntries(directory).Length == 0)
                    {
                        Directory.Delete(directory);
                    }
                }
                catch
                {
                }
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.TryDeleteTemporary", exception);
            }
        }

        /// <summary>
        /// Close errors are logged rather than thrown so that finally blocks calling this do not
        /// replace an earlier exception.
        /// </summary>
        private static void CloseTemporary(Presentation presentation)
        {
            if (presentation == null)
                return;
            try
            {
                presentation.Close();
            }
            catch (Exception exception)
            {
                Log.Error("PresentationService.CloseTemporary", exception);
            }
        }

        /// <summary>
        /// Non-COM values are skipped and release failures are ignored, since this runs only in
        /// cleanup.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value == null || !Marshal.IsComObject(value))
                return;
            try
            {
                Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        private static void Show(string message)
        {
            System.Windows.MessageBox.Show(
                message,
                "Bririto",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Asterisk);
        }
    }
}
