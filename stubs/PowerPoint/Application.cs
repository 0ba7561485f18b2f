// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): the application, its
// document windows, their views and selections, and the application events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void EApplication_WindowBeforeRightClickEventHandler(Selection Sel, ref bool Cancel);
    public delegate void EApplication_WindowDeactivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);
    public delegate void EApplication_PresentationBeforeCloseEventHandler(Presentation Pres, ref bool Cancel);

    /// <summary>The application's events, as PowerPoint exposes them on its event interface.</summary>
    public interface EApplication_Event
    {
        event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        event EApplication_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
        event EApplication_WindowDeactivateEventHandler WindowDeactivate;
        event EApplication_WindowActivateEventHandler WindowActivate;
        event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;
    }

    public class Application : EApplication_Event
    {
        private readonly List<DocumentWindow> _windows = new List<DocumentWindow>();
        private int _windowsOpened;
        private DocumentWindow _activeWindow;

        public Application()
        {
            Presentations = new Presentations(this);
            CommandBars = new CommandBars(this);
            FileDialog = new FileDialogs(this);
        }

        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_WindowBeforeRightClickEventHandler WindowBeforeRightClick;
        public event EApplication_WindowDeactivateEventHandler WindowDeactivate;
        public event EApplication_WindowActivateEventHandler WindowActivate;
        public event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;

        /// <summary>The main window's handle; a made-up value, as there is no real window.</summary>
        public int HWND => 0x00010010;

        public Presentations Presentations { get; }
        public CommandBars CommandBars { get; }
        public FileDialogs FileDialog { get; }

        public DocumentWindow ActiveWindow =>
            _activeWindow ?? throw new COMException("Application.ActiveWindow : Invalid request. There is no currently active document window.");

        public Presentation ActivePresentation => ActiveWindow.Presentation;

        /// <summary>The slides of the last Slide.Copy, for Slides.Paste.</summary>
        internal readonly List<Slide> CopiedSlides = new List<Slide>();

        /// <summary>The stand-in keeps no undo history.</summary>
        public void StartNewUndoEntry()
        {
        }

        /// <summary>The stand-in has no window of its own to bring to the front.</summary>
        public void Activate()
        {
        }

        internal void Activate(DocumentWindow window)
        {
            if (!_windows.Contains(window))
                _windows.Add(window);
            DocumentWindow previous = _activeWindow;
            if (previous == window)
                return;
            _activeWindow = window;
            if (previous != null)
                WindowDeactivate?.Invoke(previous.Presentation, previous);
            WindowActivate?.Invoke(window.Presentation, window);
        }

        internal void CloseWindow(DocumentWindow window)
        {
            _windows.Remove(window);
            if (_activeWindow != window)
                return;
            _activeWindow = null;
            WindowDeactivate?.Invoke(window.Presentation, window);
            if (_windows.Count > 0)
                Activate(_windows[_windows.Count - 1]);
        }

        // Handles are never reused, as a closed window's handle is not handed to a new one.
        internal int NextWindowHandle() => HWND + 16 * ++_windowsOpened;

        internal bool BeforeClose(Presentation presentation)
        {
            bool cancel = false;
            PresentationBeforeClose?.Invoke(presentation, ref cancel);
            return !cancel;
        }

        internal void SelectionChanged(Selection selection)
        {
            WindowSelectionChange?.Invoke(selection);
        }
    }

    /// <summary>
    /// A presentation's window. Slide points map to screen pixels at a fixed zoom (100 %, 96 pixels
    /// per inch) from a fixed screen origin of the slide's top-left corner.
    /// </summary>
    public class DocumentWindow
    {
        private const float PixelsPerPoint = 96f / 72f;
        private const int SlideOriginX = 240;
        private const int SlideOriginY = 180;
        private readonly Application _application;

        internal DocumentWindow(Application application, Presentation presentation)
        {
            _application = application;
            Presentation = presentation;
            HWND = application.NextWindowHandle();
            View = new View(this);
            Selection = new Selection(this, PpSelectionType.ppSelectionNone);
        }

        public Presentation Presentation { get; }
        public View View { get; }
        public Selection Selection { get; private set; }
        public int HWND { get; }

        public int PointsToScreenPixelsX(float Points) => SlideOriginX + (int)Math.Round(Points * PixelsPerPoint);

        public int PointsToScreenPixelsY(float Points) => SlideOriginY + (int)Math.Round(Points * PixelsPerPoint);

        internal void SelectShape(Shape shape, bool replace)
        {
            Shape top = shape.TopLevel;
            bool extend = !replace && Selection.Type == PpSelectionType.ppSelectionShapes;
            var shapes = extend ? Selection.Shapes.ToList() : new List<Shape>();
            var children = extend ? Selection.Children.ToList() : new List<Shape>();
            if (shape != top && !children.Contains(shape)) children.Add(shape);
            if (!shapes.Contains(top)) shapes.Add(top);
            SetSelection(new Selection(this, PpSelectionType.ppSelectionShapes, shapes, children));
        }

        internal void SelectSlides(SlideRange slides)
        {
            SetSelection(new Selection(this, PpSelectionType.ppSelectionSlides, slides: slides));
        }

        /// <summary>Drops a deleted shape from the selection.</summary>
        internal void Forget(Shape shape)
        {
            if (!Selection.Shapes.Any(s => s.Contains(shape)))
                return;
            var shapes = Selection.Shapes.Where(s => !s.Contains(shape)).ToList();
            var children = Selection.Children.Where(s => !s.Contains(shape) && !shape.Contains(s)).ToList();
            SetSelection(shapes.Count == 0
                ? new Selection(this, PpSelectionType.ppSelectionNone)
                : new Selection(this, PpSelectionType.ppSelectionShapes, shapes, children));
        }

        internal void SetSelection(Selection selection)
        {
            Selection = selection;
            _application.SelectionChanged(selection);
        }
    }

    public class View
    {
        private readonly DocumentWindow _window;

        internal View(DocumentWindow window)
        {
            _window = window;
        }

        internal Slide CurrentSlide { get; private set; }

        /// <summary>The slide in view; typed dynamic as PowerPoint's VARIANT property is.</summary>
        public dynamic Slide =>
            CurrentSlide ?? throw new COMException("View.Slide : Invalid request. No slide is currently in view.");

        /// <summary>Shows slide Index (1-based); nothing is selected afterwards.</summary>
        public void GotoSlide(int Index)
        {
            Show(_window.Presentation.Slides[Index]);
        }

        internal void Show(Slide slide)
        {
            CurrentSlide = slide;
            _window.SetSelection(new Selection(_window, PpSelectionType.ppSelectionNone));
        }
    }

    /// <summary>What is selected in a window at one moment: shapes (and items inside a group), or slides; the stand-in selects no text.</summary>
    public class Selection
    {
        private readonly DocumentWindow _window;
        private readonly SlideRange _slides;
        internal readonly List<Shape> Shapes;
        internal readonly List<Shape> Children;

        internal Selection(DocumentWindow window, PpSelectionType type, List<Shape> shapes = null, List<Shape> children = null,
            SlideRange slides = null)
        {
            _window = window;
            Type = type;
            Shapes = shapes ?? new List<Shape>();
            Children = children ?? new List<Shape>();
            _slides = slides;
        }

        public PpSelectionType Type { get; }

        public ShapeRange ShapeRange => Shapes.Count > 0 ? new ShapeRange(Shapes) : throw NothingSelected("ShapeRange");

        public bool HasChildShapeRange => Children.Count > 0;

        public ShapeRange ChildShapeRange => Children.Count > 0 ? new ShapeRange(Children) : throw NothingSelected("ChildShapeRange");

        public TextRange TextRange => throw NothingSelected("TextRange");

        /// <summary>The selected slides, or the slide in view when shapes or text are selected.</summary>
        public SlideRange SlideRange
        {
            get
            {
                if (_slides != null) return _slides;
                if (Type != PpSelectionType.ppSelectionNone && _window.View.CurrentSlide != null)
                    return new SlideRange(new[] { _window.View.CurrentSlide });
                throw NothingSelected("SlideRange");
            }
        }

        private static COMException NothingSelected(string member)
        {
            return new COMException("Selection." + member + " : Invalid request. Nothing appropriate is currently selected.");
        }
    }

    /// <summary>The application's FileDialog property, indexed by dialog type.</summary>
    public class FileDialogs
    {
        private readonly SaveAsFileDialog _saveAs;

        internal FileDialogs(Application application)
        {
            _saveAs = new SaveAsFileDialog(application);
        }

        public SaveAsFileDialog this[MsoFileDialogType Type] =>
            Type == MsoFileDialogType.msoFileDialogSaveAs ? _saveAs : throw new ArgumentException("The stand-in has only the Save As dialog.");

        /// <summary>The Save As dialog, for a host or test to give the name a user would type (its type cannot be named outside the add-in).</summary>
        public SaveAsFileDialog SaveAs => _saveAs;
    }

    /// <summary>
    /// Save As for the active presentation. There is no one to type a name, so Show accepts
    /// InitialFileName when one was set and cancels (returns 0) otherwise; Execute saves under it.
    /// </summary>
    public class SaveAsFileDialog : FileDialog
    {
        private readonly Application _application;

        internal SaveAsFileDialog(Application application)
        {
            _application = application;
        }

        public string InitialFileName { get; set; } = "";

        public string Item => InitialFileName;

        public int Show() => string.IsNullOrEmpty(InitialFileName) ? 0 : -1;

        public void Execute()
        {
            _application.ActivePresentation.SaveAs(InitialFileName, PpSaveAsFileType.ppSaveAsOpenXMLPresentation, MsoTriState.msoFalse);
        }
    }
}
