// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): a shape's fill, line,
// shadow and text, kept in memory.
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>A colour as an OLE RGB value (red in the low byte); it may read and write a text's characters.</summary>
    public class ColorFormat : Core.ColorFormat
    {
        private int _rgb;
        private readonly Func<int> _read;
        private readonly Action<int> _write;

        internal ColorFormat(int rgb)
        {
            _rgb = rgb;
        }

        internal ColorFormat(Func<int> read, Action<int> write)
        {
            _read = read;
            _write = write;
        }

        public int RGB
        {
            get => _read != null ? _read() : _rgb;
            set
            {
                if (_write != null) _write(value);
                else _rgb = value;
            }
        }
    }

    public class FillFormat : Core.FillFormat
    {
        private ColorFormat _foreColor;

        internal FillFormat(bool visible, int rgb)
        {
            Visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            _foreColor = new ColorFormat(rgb);
        }

        public MsoTriState Visible { get; set; }

        public ColorFormat ForeColor => _foreColor;

        Core.ColorFormat Core.FillFormat.ForeColor
        {
            get => ForeColor;
            set => _foreColor = new ColorFormat(value.RGB);
        }

        public float Transparency { get; set; }

        /// <summary>Makes the fill a visible solid colour.</summary>
        public void Solid()
        {
            Visible = MsoTriState.msoTrue;
        }

        internal FillFormat Clone()
        {
            return new FillFormat(Visible == MsoTriState.msoTrue, ForeColor.RGB) { Transparency = Transparency };
        }
    }

    public class LineFormat
    {
        internal LineFormat(bool visible, int rgb, float weight)
        {
            Visible = visible ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            ForeColor = new ColorFormat(rgb);
            Weight = weight;
        }

        public MsoTriState Visible { get; set; }
        public float Weight { get; set; }
        public ColorFormat ForeColor { get; }
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public MsoArrowheadStyle BeginArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;
        public MsoArrowheadStyle EndArrowheadStyle { get; set; } = MsoArrowheadStyle.msoArrowheadNone;

        internal LineFormat Clone()
        {
            return new LineFormat(Visible == MsoTriState.msoTrue, ForeColor.RGB, Weight)
            {
                DashStyle = DashStyle,
                BeginArrowheadStyle = BeginArrowheadStyle,
                EndArrowheadStyle = EndArrowheadStyle
            };
        }
    }

    public class ShadowFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
    }

    /// <summary>
    /// A shape's text. Each character keeps its own colour; size, font name, bold and alignment
    /// belong to the whole frame in the stand-in.
    /// </summary>
    public class TextFrame
    {
        private string _text = "";
        private readonly List<int> _colors = new List<int>();
        private int _defaultColor;

        internal TextFrame(Shape owner, int defaultColor)
        {
            Owner = owner;
            _defaultColor = defaultColor;
        }

        internal Shape Owner { get; }
        internal float FontSize = 18f;
        internal string FontName = "Calibri";
        internal MsoTriState FontBold = MsoTriState.msoFalse;
        internal PpParagraphAlignment Alignment = PpParagraphAlignment.ppAlignLeft;
        internal MsoTriState TextFillVisible = MsoTriState.msoTrue;

        public object Parent => Owner;
        public MsoTriState HasText => _text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        public TextRange TextRange => new TextRange(this, 1, -1);
        public MsoTriState WordWrap { get; set; } = MsoTriState.msoTrue;
        public PpAutoSize AutoSize { get; set; }
        public float MarginLeft { get; set; } = 7.2f;
        public float MarginRight { get; set; } = 7.2f;
        public float MarginTop { get; set; } = 3.6f;
        public float MarginBottom { get; set; } = 3.6f;
        public MsoVerticalAnchor VerticalAnchor { get; set; } = MsoVerticalAnchor.msoAnchorTop;

        internal int Length => _text.Length;

        internal string Characters(int start, int length)
        {
            return _text.Substring(start - 1, length);
        }

        /// <summary>New characters take the colour of the first character they replace, or the frame's colour.</summary>
        internal void Replace(int start, int length, string value)
        {
            value = value ?? "";
            int color = ColorAt(start);
            _text = _text.Substring(0, start - 1) + value + _text.Substring(start - 1 + length);
            _colors.RemoveRange(start - 1, length);
            for (int index = 0; index < value.Length; index++)
                _colors.Insert(start - 1 + index, color);
        }

        internal int ColorAt(int start)
        {
            return start - 1 < _colors.Count ? _colors[start - 1] : _defaultColor;
        }

        internal void SetColor(int start, int length, int rgb)
        {
            for (int index = start - 1; index < start - 1 + length && index < _colors.Count; index++)
                _colors[index] = rgb;
            if (start == 1 && length >= _colors.Count)
                _defaultColor = rgb;
        }

        internal TextFrame CloneFor(Shape owner)
        {
            var copy = new TextFrame(owner, _defaultColor)
            {
                _text = _text,
                FontSize = FontSize,
                FontName = FontName,
                FontBold = FontBold,
                Alignment = Alignment,
                TextFillVisible = TextFillVisible,
                WordWrap = WordWrap,
                AutoSize = AutoSize,
                MarginLeft = MarginLeft,
                MarginRight = MarginRight,
                MarginTop = MarginTop,
                MarginBottom = MarginBottom,
                VerticalAnchor = VerticalAnchor
            };
            copy._colors.AddRange(_colors);
            return copy;
        }
    }

    /// <summary>A run of a frame's characters, Start 1-based; a length of -1 follows the whole text.</summary>
    public class TextRange
    {
        private readonly TextFrame _frame;
        private readonly int _length;

        internal TextRange(TextFrame frame, int start, int length)
        {
            _frame = frame;
            Start = start;
            _length = length;
        }

        public object Parent => _frame;
        public int Start { get; }
        public int Length => _length < 0 ? _frame.Length - (Start - 1) : _length;

        public string Text
        {
            get => _frame.Characters(Start, Length);
            set => _frame.Replace(Start, Length, value);
        }

        public Font Font => new Font(_frame, Start, Length);
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(_frame);
    }

    public class Font
    {
        private readonly TextFrame _frame;
        private readonly int _start;
        private readonly int _length;

        internal Font(TextFrame frame, int start, int length)
        {
            _frame = frame;
            _start = start;
            _length = length;
        }

        public float Size { get => _frame.FontSize; set => _frame.FontSize = value; }
        public string Name { get => _frame.FontName; set => _frame.FontName = value; }
        public MsoTriState Bold { get => _frame.FontBold; set => _frame.FontBold = value; }
        public ColorFormat Color => new ColorFormat(() => _frame.ColorAt(_start), rgb => _frame.SetColor(_start, _length, rgb));
    }

    public class ParagraphFormat
    {
        private readonly TextFrame _frame;

        internal ParagraphFormat(TextFrame frame)
        {
            _frame = frame;
        }

        public PpParagraphAlignment Alignment { get => _frame.Alignment; set => _frame.Alignment = value; }
    }
}
