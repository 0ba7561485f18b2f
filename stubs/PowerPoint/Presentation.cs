// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): presentations and their
// slides, kept in memory; saving writes a plain-text listing of the slides and shapes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentations
    {
        private readonly Application _application;
        internal readonly List<Presentation> Items = new List<Presentation>();
        private int _created;

        internal Presentations(Application application)
        {
            _application = application;
        }

        public int Count => Items.Count;

        /// <summary>A new, empty presentation ("Presentation1", ...) in a window that becomes active.</summary>
        public Presentation Add()
        {
            return Add(MsoTriState.msoTrue);
        }

        /// <summary>A new, empty presentation; with msoFalse it has no window.</summary>
        public Presentation Add(MsoTriState WithWindow)
        {
            var presentation = new Presentation(_application, "Presentation" + (++_created));
            Items.Add(presentation);
            if (WithWindow != MsoTriState.msoFalse)
            {
                presentation.Window = new DocumentWindow(_application, presentation);
                _application.Activate(presentation.Window);
            }
            return presentation;
        }
    }

    public class Presentation
    {
        private readonly Application _application;
        /// <summary>Slide ids are unique in their presentation; PowerPoint's first slide id is 256.</summary>
        internal int NextSlideId = 256;

        internal Presentation(Application application, string name)
        {
            _application = application;
            Name = name;
            Slides = new Slides(this);
        }

        internal DocumentWindow Window;
        internal Application Application => _application;

        public Slides Slides { get; }
        public PageSetup PageSetup { get; } = new PageSetup();
        /// <summary>The folder of the saved file; empty until the presentation is saved.</summary>
        public string Path { get; private set; } = "";
        public string Name { get; private set; }

        public void Save()
        {
            if (string.IsNullOrEmpty(Path))
                throw new COMException("Presentation.Save : The presentation has not been saved yet; use SaveAs.");
            Write(System.IO.Path.Combine(Path, Name), PpSaveAsFileType.ppSaveAsOpenXMLPresentation);
        }

        /// <summary>Writes the file; except for PDF (an export), the presentation then takes the file's name and folder.</summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            Write(FileName, FileFormat);
            if (FileFormat == PpSaveAsFileType.ppSaveAsPDF)
                return;
            string full = System.IO.Path.GetFullPath(FileName);
            Path = System.IO.Path.GetDirectoryName(full);
            Name = System.IO.Path.GetFileName(full);
        }

        public void SaveCopyAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            Write(FileName, FileFormat);
        }

        /// <summary>Raises PresentationBeforeClose (which may cancel), then closes the presentation and its window.</summary>
        public void Close()
        {
            if (!_application.Presentations.Items.Contains(this))
                throw new COMException("Presentation.Close : The presentation is already closed.");
            if (!_application.BeforeClose(this))
                return;
            _application.Presentations.Items.Remove(this);
            if (Window != null)
                _application.CloseWindow(Window);
            Window = null;
        }

        private void Write(string fileName, PpSaveAsFileType format)
        {
            using (var writer = new StreamWriter(fileName))
            {
                writer.WriteLine("Presentation: " + Name);
                writer.WriteLine("Format: " + format);
                writer.WriteLine("Slide size: " + PageSetup.SlideWidth + " x " + PageSetup.SlideHeight);
                foreach (Slide slide in Slides)
                {
                    writer.WriteLine("Slide " + slide.SlideIndex + " (id " + slide.SlideID + ")");
                    foreach (Shape shape in slide.Shapes)
                        WriteShape(writer, shape, "  ");
                }
            }
        }

        private static void WriteShape(StreamWriter writer, Shape shape, string indent)
        {
            string text = shape.HasTextFrame == MsoTriState.msoTrue ? " text \"" + shape.TextFrame.TextRange.Text + "\"" : "";
            writer.WriteLine(indent + shape.Name + " (id " + shape.Id + ", " + shape.Type + ") at " + shape.Left + ", " + shape.Top
                + " size " + shape.Width + " x " + shape.Height + text);
            for (int index = 1; index <= shape.Tags.Count; index++)
                writer.WriteLine(indent + "  tag " + shape.Tags.Name(index) + " = " + shape.Tags.Value(index));
            if (shape.Children != null)
                foreach (Shape child in shape.Children)
                    WriteShape(writer, child, indent + "  ");
        }
    }

    /// <summary>Slide size in points; 960 x 540 is PowerPoint's 16:9 default.</summary>
    public class PageSetup
    {
        public float SlideWidth { get; set; } = 960f;
        public float SlideHeight { get; set; } = 540f;
    }

    /// <summary>A presentation's slides in order; indexes are 1-based.</summary>
    public class Slides : IEnumerable
    {
        private readonly Presentation _presentation;
        internal readonly List<Slide> Items = new List<Slide>();

        internal Slides(Presentation presentation)
        {
            _presentation = presentation;
        }

        public int Count => Items.Count;

        public Slide this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Items.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Integer out of range: " + Index);
                return Items[Index - 1];
            }
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        /// <summary>A new empty slide at Index (1 to Count + 1); a window with no slide in view goes to it.</summary>
        public Slide Add(int Index, PpSlideLayout Layout)
        {
            var slide = new Slide(_presentation);
            Insert(Index, slide);
            return slide;
        }

        /// <summary>Inserts copies of the slides last copied, so that the first becomes slide Index (-1: at the end).</summary>
        public SlideRange Paste(int Index = -1)
        {
            List<Slide> copied = _presentation.Application.CopiedSlides;
            if (copied.Count == 0)
                throw new COMException("Slides.Paste : Invalid request. Clipboard is empty or contains data which may not be pasted here.");
            int index = Index == -1 ? Items.Count + 1 : Index;
            var pasted = new List<Slide>();
            foreach (Slide source in copied)
            {
                Slide slide = source.CloneInto(_presentation);
                Insert(index++, slide);
                pasted.Add(slide);
            }
            return new SlideRange(pasted);
        }

        /// <summary>The slides at the given 1-based positions.</summary>
        public SlideRange Range(params int[] Index)
        {
            return new SlideRange(Index.Select(i => this[i]));
        }

        private void Insert(int index, Slide slide)
        {
            if (index < 1 || index > Items.Count + 1)
                throw new ArgumentOutOfRangeException(nameof(index), "Integer out of range: " + index);
            slide.SlideID = _presentation.NextSlideId++;
            Items.Insert(index - 1, slide);
            if (_presentation.Window != null && _presentation.Window.View.CurrentSlide == null)
                _presentation.Window.View.GotoSlide(slide.SlideIndex);
        }
    }

    public class Slide
    {
        internal Slide(Presentation presentation)
        {
            Presentation = presentation;
            Shapes = new Shapes(this);
        }

        internal Presentation Presentation;

        public object Parent => Presentation;
        public Shapes Shapes { get; }
        public int SlideID { get; internal set; }
        public int SlideIndex => Presentation.Slides.Items.IndexOf(this) + 1;

        /// <summary>Removes the slide; a window showing it moves to the slide now at its place, or the one before.</summary>
        public void Delete()
        {
            List<Slide> slides = Presentation.Slides.Items;
            int index = slides.IndexOf(this);
            slides.Remove(this);
            DocumentWindow window = Presentation.Window;
            if (window != null && window.View.CurrentSlide == this)
            {
                if (slides.Count == 0) window.View.Show(null);
                else window.View.GotoSlide(Math.Min(index, slides.Count - 1) + 1);
            }
        }

        /// <summary>Copies the slide with its shapes for a later Slides.Paste.</summary>
        public void Copy()
        {
            Presentation.Application.CopiedSlides.Clear();
            Presentation.Application.CopiedSlides.Add(CloneInto(null));
        }

        internal Slide CloneInto(Presentation presentation)
        {
            var copy = new Slide(presentation);
            copy.Shapes.NextId = Shapes.NextId;
            foreach (Shape shape in Shapes.Items)
                copy.Shapes.Items.Add(shape.CloneInto(copy, null, true));
            return copy;
        }
    }

    /// <summary>A set of slides; indexes are 1-based.</summary>
    public class SlideRange
    {
        internal readonly List<Slide> Items;

        internal SlideRange(IEnumerable<Slide> slides)
        {
            Items = slides.ToList();
        }

        public int Count => Items.Count;

        public Slide this[int Index]
        {
            get
            {
                if (Index < 1 || Index > Items.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Integer out of range: " + Index);
                return Items[Index - 1];
            }
        }

        /// <summary>Selects these slides (as in the thumbnail pane) in their presentation's window.</summary>
        public void Select()
        {
            DocumentWindow window = Items.FirstOrDefault()?.Presentation.Window
                ?? throw new COMException("SlideRange.Select : Invalid request. The slides have no window.");
            window.SelectSlides(this);
        }
    }
}
