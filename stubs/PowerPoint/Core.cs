// Stand-in for the part of Office's shared object model (Microsoft.Office.Core) that PowerPoint hands
// out and that src/Microsoft/Office/Core/Microsoft.Office.Core.cs does not declare.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    /// <summary>Base of Office's shared objects; the add-in uses none of its members.</summary>
    public interface _IMsoDispObj
    {
    }

    /// <summary>A task pane made by ICTPFactory.CreateCTP.</summary>
    public interface CustomTaskPane
    {
        bool Visible { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        void Delete();
        object ContentControl { get; }
        int Width { get; set; }
        event _CustomTaskPaneEvents_VisibleStateChangeEventHandler VisibleStateChange;
        event _CustomTaskPaneEvents_DockPositionStateChangeEventHandler DockPositionStateChange;
    }

    /// <summary>
    /// The host's built-in commands, run by their idMso. The stand-in knows one, FileSaveAs, which
    /// opens the application's Save As file dialog for the active presentation.
    /// </summary>
    public class CommandBars
    {
        private readonly Interop.PowerPoint.Application _application;

        internal CommandBars(Interop.PowerPoint.Application application)
        {
            _application = application;
        }

        public bool GetEnabledMso(string idMso)
        {
            return idMso == "FileSaveAs" && _application.Presentations.Count > 0;
        }

        public void ExecuteMso(string idMso)
        {
            if (!GetEnabledMso(idMso))
                throw new ArgumentException("The command " + idMso + " is not available.");
            FileDialog dialog = _application.FileDialog[MsoFileDialogType.msoFileDialogSaveAs];
            if (dialog.Show() != 0)
                dialog.Execute();
        }
    }

    /// <summary>A shape's text in Office's shared text model; it shares the characters of the shape's TextFrame.</summary>
    public class TextFrame2
    {
        private readonly Interop.PowerPoint.TextFrame _frame;

        internal TextFrame2(Interop.PowerPoint.TextFrame frame)
        {
            _frame = frame;
        }

        public MsoTriState HasText => _frame.HasText;

        public TextRange2 TextRange => new CharacterRange2(_frame, 1, -1);
    }

    /// <summary>A run of characters of a text frame; a length of -1 follows the whole text.</summary>
    internal sealed class CharacterRange2 : TextRange2
    {
        private readonly Interop.PowerPoint.TextFrame _frame;
        private readonly int _start;
        private readonly int _length;

        internal CharacterRange2(Interop.PowerPoint.TextFrame frame, int start, int length)
        {
            _frame = frame;
            _start = start;
            _length = length;
        }

        public string Text
        {
            get => _frame.Characters(_start, Length);
            set => _frame.Replace(_start, Length, value);
        }

        public TextRange2 this[int Start = -1, int Length = -1]
        {
            get
            {
                int start = Start < 1 ? 1 : Start;
                int available = Math.Max(0, this.Length - (start - 1));
                int length = Length < 0 ? available : Math.Min(Length, available);
                return new CharacterRange2(_frame, _start + start - 1, length);
            }
        }

        public Font2 Font => new CharacterFont2(_frame, _start, Length);

        public int Length => _length < 0 ? _frame.Length - (_start - 1) : _length;

        public IEnumerator GetEnumerator()
        {
            for (int index = 1; index <= Length; index++)
                yield return this[index, 1];
        }
    }

    internal sealed class CharacterFont2 : Font2
    {
        private readonly Interop.PowerPoint.TextFrame _frame;
        private readonly int _start;
        private readonly int _length;

        internal CharacterFont2(Interop.PowerPoint.TextFrame frame, int start, int length)
        {
            _frame = frame;
            _start = start;
            _length = length;
        }

        public FillFormat Fill => new CharacterFill(_frame, _start, _length);
    }

    /// <summary>The fill of text: its colour is the colour of the characters it covers.</summary>
    internal sealed class CharacterFill : FillFormat
    {
        private readonly Interop.PowerPoint.TextFrame _frame;
        private readonly int _start;
        private readonly int _length;

        internal CharacterFill(Interop.PowerPoint.TextFrame frame, int start, int length)
        {
            _frame = frame;
            _start = start;
            _length = length;
        }

        public ColorFormat ForeColor
        {
            get => new Interop.PowerPoint.ColorFormat(() => _frame.ColorAt(_start), rgb => _frame.SetColor(_start, _length, rgb));
            set => _frame.SetColor(_start, _length, value.RGB);
        }

        public MsoTriState Visible
        {
            get => _frame.TextFillVisible;
            set => _frame.TextFillVisible = value;
        }
    }

    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1,
        msoShapeDiamond = 4,
        msoShapeRoundedRectangle = 5,
        msoShapeIsoscelesTriangle = 7,
        msoShapeOval = 9,
        msoShapeHexagon = 10,
        msoShape5pointStar = 92,
        msoShapePie = 142
    }

    public enum MsoLineDashStyle
    {
        msoLineSolid = 1,
        msoLineSquareDot = 2,
        msoLineRoundDot = 3,
        msoLineDash = 4,
        msoLineDashDot = 5,
        msoLineLongDash = 7,
        msoLineLongDashDot = 8
    }

    /// <summary>The kinds of shape the stand-in makes; the add-in itself compares only with msoGroup.</summary>
    public enum MsoShapeType
    {
        msoAutoShape = 1,
        msoFreeform = 5,
        msoGroup = 6,
        msoLine = 9,
        msoTextBox = 17
    }

    /// <summary>Named only by an alias in the add-in; no value is used.</summary>
    public enum MsoThemeColorIndex
    {
    }
}
