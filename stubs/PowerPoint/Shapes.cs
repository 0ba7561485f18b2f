// Stand-in for PowerPoint's object model (Microsoft.Office.Interop.PowerPoint): shapes on a slide, kept
// in memory in z-order, with groups, tags and freeforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>A slide's top-level shapes, back to front; indexes are 1-based.</summary>
    public class Shapes : IEnumerable
    {
        internal readonly List<Shape> Items = new List<Shape>();
        internal readonly Slide Slide;
        /// <summary>Shape ids are unique on their slide; PowerPoint's first shape id is 2.</summary>
        internal int NextId = 2;

        internal Shapes(Slide slide)
        {
            Slide = slide;
        }

        public int Count => Items.Count;

        /// <summary>By 1-based position or by name.</summary>
        public Shape this[object Index]
        {
            get
            {
                if (Index is string name)
                    return Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new ArgumentException("The item with the specified name wasn't found: " + name);
                int position = Convert.ToInt32(Index);
                if (position < 1 || position > Items.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Integer out of range: " + position);
                return Items[position - 1];
            }
        }

        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        /// <summary>Names, positions, or arrays of either; no argument means every shape.</summary>
        public ShapeRange Range(object Index = null)
        {
            if (Index == null)
                return new ShapeRange(Items);
            IEnumerable keys = Index is string || !(Index is IEnumerable) ? new[] { Index } : (IEnumerable)Index;
            var shapes = new List<Shape>();
            foreach (object key in keys)
                shapes.Add(this[key]);
            return new ShapeRange(shapes);
        }

        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            var shape = new Shape(Slide, MsoShapeType.msoAutoShape, AutoShapeName(Type), Left, Top, Width, Height);
            shape.Fill = new FillFormat(true, 0xC47244);
            shape.Line = new LineFormat(true, 0x7E4A2F, 1f);
            shape.TextFrame = new TextFrame(shape, 0xFFFFFF);
            return Add(shape);
        }

        public Shape AddTextbox(MsoTextOrientation Orientation, float Left, float Top, float Width, float Height)
        {
            // The Orientation argument is ignored in this stub, whereas PowerPoint uses it to set
            // the new text box's text direction.
            var shape = new Shape(Slide, MsoShapeType.msoTextBox, "TextBox", Left, Top, Width, Height);
            shape.Fill = new FillFormat(false, 0xFFFFFF);
            shape.Line = new LineFormat(false, 0, 0.75f);
            shape.TextFrame = new TextFrame(shape, 0);
            return Add(shape);
        }

        public Shape AddLine(float BeginX, float BeginY, float EndX, float EndY)
        {
            var shape = new Shape(Slide, MsoShapeType.msoLine, "Straight Connector",
                Math.Min(BeginX, EndX), Math.Min(BeginY, EndY), Math.Abs(EndX - BeginX), Math.Abs(EndY - BeginY));
            shape.Fill = new FillFormat(false, 0xFFFFFF);
            shape.Line = new LineFormat(true, 0xC47244, 0.75f);
            return Add(shape);
        }

        public FreeformBuilder BuildFreeform(MsoEditingType EditingType, float X1, float Y1)
        {
            // EditingType is ignored in this stub, whereas PowerPoint gives it to the first node
            // as that node's editing type.
            return new FreeformBuilder(this, X1, Y1);
        }

        internal Shape Add(Shape shape)
        {
            shape.Id = NextId++;
            if (shape.Name == null)
                shape.Name = shape.KindName + " " + (shape.Id - 1);
            Items.Add(shape);
            return shape;
        }

        private static string AutoShapeName(MsoAutoShapeType type)
        {
            switch (type)
            {
                case MsoAutoShapeType.msoShapeRectangle: return "Rectangle";
                case MsoAutoShapeType.msoShapeDiamond: return "Diamond";
                case MsoAutoShapeType.msoShapeRoundedRectangle: return "Rounded Rectangle";
                case MsoAutoShapeType.msoShapeIsoscelesTriangle: return "Isosceles Triangle";
                case MsoAutoShapeType.msoShapeOval: return "Oval";
                case MsoAutoShapeType.msoShapeHexagon: return "Hexagon";
                case MsoAutoShapeType.msoShape5pointStar: return "5-Point Star";
                case MsoAutoShapeType.msoShapePie: return "Pie";
                default: return "AutoShape";
            }
        }
    }

    public class Shape
    {
        private float _left, _top, _width, _height;
        private Tags _tags = new Tags();
        private Adjustments _adjustments = new Adjustments();
        private bool _deleted;

        internal Shape(Slide slide, MsoShapeType type, string kindName, float left, float top, float width, float height)
        {
            Slide = slide;
            Type = type;
            KindName = kindName;
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }

        internal Slide Slide;
        internal Shape Group;
        internal List<Shape> Children;
        internal string KindName;

        public string Name { get; set; }
        public int Id { get; internal set; }
        public MsoShapeType Type { get; }
        public object Parent => Slide;
        public float Rotation { get; set; }
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoFalse;
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public string AlternativeText { get; set; } = "";
        public string Title { get; set; } = "";
        public Tags Tags => _tags;
        public Adjustments Adjustments => _adjustments;
        public FillFormat Fill { get; internal set; }
        public LineFormat Line { get; internal set; }
        public ShadowFormat Shadow { get; private set; } = new ShadowFormat();
        public TextFrame TextFrame
        {
            get => _textFrame ?? throw new COMException("This shape does not have a text frame.");
            internal set => _textFrame = value;
        }
        private TextFrame _textFrame;
        public TextFrame2 TextFrame2 => new TextFrame2(TextFrame);
        public MsoTriState HasTextFrame => _textFrame != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        /// <summary>The stand-in makes no tables, so no shape has one.</summary>
        public Table Table => throw new COMException("This shape does not have a table.");
        public MsoTriState HasTable => MsoTriState.msoFalse;

        public GroupShapes GroupItems => Children != null
            ? new GroupShapes(Children)
            : throw new COMException("This member can only be accessed for a group.");

        public Shape ParentGroup => Group ?? throw new COMException("This member can only be accessed for a grouped shape.");

        /// <summary>1-based position among its siblings, back to front.</summary>
        public int ZOrderPosition => Siblings.IndexOf(this) + 1;

        // A group's box is the box enclosing its items; moving or sizing a group moves or scales them.
        public float Left
        {
            get => Children != null ? Children.Min(c => c.Left) : _left;
            set => Move(value - Left, 0);
        }

        public float Top
        {
            get => Children != null ? Children.Min(c => c.Top) : _top;
            set => Move(0, value - Top);
        }

        public float Width
        {
            get => Children != null ? Children.Max(c => c.Left + c.Width) - Left : _width;
            set
            {
                float old = Width;
                float factor = old > 0 ? value / old : 1f;
                Scale(Left, Top, factor, LockAspectRatio == MsoTriState.msoTrue ? factor : 1f, value, null);
            }
        }

        public float Height
        {
            get => Children != null ? Children.Max(c => c.Top + c.Height) - Top : _height;
            set
            {
                float old = Height;
                float factor = old > 0 ? value / old : 1f;
                Scale(Left, Top, LockAspectRatio == MsoTriState.msoTrue ? factor : 1f, factor, null, value);
            }
        }

        private void Move(float dx, float dy)
        {
            Live();
            if (Children != null)
            {
                foreach (Shape child in Children) child.Move(dx, dy);
                return;
            }
            _left += dx;
            _top += dy;
        }

        /// <summary>Scales about (originX, originY); a given width or height is set exactly on a plain shape.</summary>
        private void Scale(float originX, float originY, float factorX, float factorY, float? width, float? height)
        {
            Live();
            if (Children != null)
            {
                foreach (Shape child in Children) child.Scale(originX, originY, factorX, factorY, null, null);
                return;
            }
            _left = originX + (_left - originX) * factorX;
            _top = originY + (_top - originY) * factorY;
            _width = width ?? _width * factorX;
            _height = height ?? _height * factorY;
        }

        /// <summary>A deleted shape can no longer be changed, as in PowerPoint.</summary>
        private void Live()
        {
            if (_deleted)
                throw new COMException("The object does not exist.");
        }

        private List<Shape> Siblings => Group != null ? Group.Children : Slide.Shapes.Items;

        public void ZOrder(MsoZOrderCmd ZOrderCmd)
        {
            List<Shape> siblings = Siblings;
            int index = siblings.IndexOf(this);
            int target;
            switch (ZOrderCmd)
            {
                case MsoZOrderCmd.msoBringToFront: target = siblings.Count - 1; break;
                case MsoZOrderCmd.msoSendToBack: target = 0; break;
                case MsoZOrderCmd.msoBringForward: target = Math.Min(siblings.Count - 1, index + 1); break;
                case MsoZOrderCmd.msoSendBackward: target = Math.Max(0, index - 1); break;
                default: throw new ArgumentException("The z-order command does not apply to slides: " + ZOrderCmd);
            }
            siblings.RemoveAt(index);
            siblings.Insert(target, this);
        }

        public void Delete()
        {
            Live();
            _deleted = true;
            Siblings.Remove(this);
            Slide.Presentation.Window?.Forget(this);
        }

        /// <summary>A copy with its tags, added on top of the slide, offset down and to the right.</summary>
        public ShapeRange Duplicate()
        {
            Shape copy = CloneInto(Slide, null, false);
            copy.Move(10f, 10f);
            Slide.Shapes.Items.Add(copy);
            return new ShapeRange(new List<Shape> { copy });
        }

        /// <summary>Replaces (msoTrue) or extends (msoFalse) the selection of the window showing this slide.</summary>
        public void Select(MsoTriState Replace)
        {
            this.Window().SelectShape(this, Replace != MsoTriState.msoFalse);
        }

        /// <summary>Makes this shape the selection.</summary>
        public void Select()
        {
            Select(MsoTriState.msoTrue);
        }

        internal DocumentWindow Window()
        {
            DocumentWindow window = Slide.Presentation.Window;
            if (window == null || window.View.CurrentSlide != Slide)
                throw new COMException("Shape.Select : Invalid request. To select a shape, its view must be active.");
            return window;
        }

        internal Shape TopLevel => Group != null ? Group.TopLevel : this;

        internal bool Contains(Shape shape)
        {
            return shape == this || (Children != null && Children.Any(c => c.Contains(shape)));
        }

        /// <summary>A deep copy on the given slide; keepIdentity keeps name and id (a slide copy), otherwise both are new.</summary>
        internal Shape CloneInto(Slide slide, Shape group, bool keepIdentity)
        {
            var copy = new Shape(slide, Type, KindName, _left, _top, _width, _height)
            {
                Group = group,
                Rotation = Rotation,
                LockAspectRatio = LockAspectRatio,
                Visible = Visible,
                AlternativeText = AlternativeText,
                Title = Title,
                Fill = Fill?.Clone(),
                Line = Line?.Clone(),
                Shadow = new ShadowFormat { Visible = Shadow.Visible },
                _tags = _tags.Clone(),
                _adjustments = _adjustments.Clone()
            };
            copy._textFrame = _textFrame?.CloneFor(copy);
            copy.Id = keepIdentity ? Id : slide.Shapes.NextId++;
            copy.Name = keepIdentity ? Name : copy.KindName + " " + (copy.Id - 1);
            if (Children != null)
                copy.Children = Children.Select(c => c.CloneInto(slide, copy, keepIdentity)).ToList();
            return copy;
        }

        internal static Shape NewGroup(Slide slide, List<Shape> items)
        {
            var group = new Shape(slide, MsoShapeType.msoGroup, "Group", 0, 0, 0, 0)
            {
                Children = items,
                Fill = new FillFormat(false, 0xFFFFFF),
                Line = new LineFormat(false, 0, 0.75f)
            };
            foreach (Shape item in items) item.Group = group;
            return group;
        }
    }

    /// <summary>A set of shapes of one slide; indexes are 1-based.</summary>
    public class ShapeRange
    {
        internal readonly List<Shape> Items;

        internal ShapeRange(IEnumerable<Shape> shapes)
        {
            Items = shapes.ToList();
        }

        public int Count => Items.Count;

        public Shape this[object Index]
        {
            get
            {
                // Only positions work in this stub: a name string makes Convert.ToInt32 throw,
                // whereas PowerPoint's ShapeRange also finds an item by its name.
                int position = Convert.ToInt32(Index);
                if (position < 1 || position > Items.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Integer out of range: " + position);
                return Items[position - 1];
            }
        }

        /// <summary>Makes these shapes the selection of the window showing their slide.</summary>
        public void Select()
        {
            for (int index = 0; index < Items.Count; index++)
                Items[index].Select(index == 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse);
        }

        /// <summary>
        /// Groups two or more top-level shapes of one slide: the group takes the place of the topmost
        /// of them and holds them in their z-order.
        /// </summary>
        public Shape Group()
        {
            if (Items.Count < 2)
                throw new COMException("Grouping needs at least two shapes.");
            Slide slide = Items[0].Slide;
            List<Shape> top = slide.Shapes.Items;
            if (Items.Any(s => s.Slide != slide || s.Group != null || !top.Contains(s)))
                throw new COMException("Only top-level shapes of one slide can be grouped.");
            List<Shape> members = top.Where(Items.Contains).ToList();
            int position = top.IndexOf(members[members.Count - 1]) - (members.Count - 1);
            foreach (Shape member in members) top.Remove(member);
            Shape group = Shape.NewGroup(slide, members);
            group.Id = slide.Shapes.NextId++;
            group.Name = "Group " + (group.Id - 1);
            top.Insert(position, group);
            return group;
        }
    }

    /// <summary>The items of a group; indexes are 1-based.</summary>
    public class GroupShapes : IEnumerable
    {
        private readonly List<Shape> _items;

        internal GroupShapes(List<Shape> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public Shape this[object Index]
        {
            get
            {
                // Only positions work in this stub: a name string makes Convert.ToInt32 throw,
                // whereas PowerPoint's GroupShapes also finds an item by its name.
                int position = Convert.ToInt32(Index);
                if (position < 1 || position > _items.Count)
                    throw new ArgumentOutOfRangeException(nameof(Index), "Integer out of range: " + position);
                return _items[position - 1];
            }
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    /// <summary>Collects the nodes of a freeform; the shape's box encloses them.</summary>
    public class FreeformBuilder
    {
        private readonly Shapes _shapes;
        private readonly List<float> _xs = new List<float>();
        private readonly List<float> _ys = new List<float>();

        internal FreeformBuilder(Shapes shapes, float x, float y)
        {
            _shapes = shapes;
            _xs.Add(x);
            _ys.Add(y);
        }

        /// <summary>A line segment ends at (X1, Y1); a corner curve also passes its control points (X1, Y1), (X2, Y2) and ends at (X3, Y3).</summary>
        public void AddNodes(MsoSegmentType SegmentType, MsoEditingType EditingType, float X1, float Y1, float X2 = 0, float Y2 = 0, float X3 = 0, float Y3 = 0)
        {
            _xs.Add(X1);
            _ys.Add(Y1);
            if (SegmentType == MsoSegmentType.msoSegmentCurve && EditingType == MsoEditingType.msoEditingCorner)
            {
                _xs.Add(X2); _ys.Add(Y2);
                _xs.Add(X3); _ys.Add(Y3);
            }
        }

        public Shape ConvertToShape()
        {
            if (_xs.Count < 2)
                throw new COMException("A freeform needs at least two nodes.");
            // The box here encloses every stored point, including a curve's control points,
            // whereas PowerPoint sizes a freeform to its drawn path, which can lie inside those
            // points.
            float left = _xs.Min(), top = _ys.Min();
            var shape = new Shape(_shapes.Slide, MsoShapeType.msoFreeform, "Freeform", left, top, _xs.Max() - left, _ys.Max() - top);
            shape.Fill = new FillFormat(true, 0xC47244);
            shape.Line = new LineFormat(true, 0x7E4A2F, 1f);
            shape.TextFrame = new TextFrame(shape, 0xFFFFFF);
            return _shapes.Add(shape);
        }
    }

    /// <summary>Name/value pairs; PowerPoint keeps tag names in upper case and matches them case-insensitively.</summary>
    public class Tags
    {
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        public int Count => _items.Count;

        /// <summary>An empty string for a name that is not there.</summary>
        public string this[string Name]
        {
            get
            {
                int index = IndexOf(Name);
                return index < 0 ? "" : _items[index].Value;
            }
        }

        public void Add(string Name, string Value)
        {
            var item = new KeyValuePair<string, string>(Name.ToUpperInvariant(), Value);
            int index = IndexOf(Name);
            if (index < 0) _items.Add(item);
            else _items[index] = item;
        }

        public string Name(int Index) => _items[Index - 1].Key;

        public string Value(int Index) => _items[Index - 1].Value;

        private int IndexOf(string name)
        {
            return _items.FindIndex(t => string.Equals(t.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        internal Tags Clone()
        {
            var copy = new Tags();
            copy._items.AddRange(_items);
            return copy;
        }
    }

    /// <summary>An auto shape's adjustment values, 1-based; the add-in only sets them.</summary>
    public class Adjustments
    {
        private readonly Dictionary<int, float> _values = new Dictionary<int, float>();

        public float this[int Index]
        {
            // Any index is stored in this stub, whereas PowerPoint throws for an index beyond the
            // adjustments the shape's type has.
            set => _values[Index] = value;
        }

        internal Adjustments Clone()
        {
            var copy = new Adjustments();
            foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
            return copy;
        }
    }

    /// <summary>What the add-in reads of a table; no shape of the stand-in holds one.</summary>
    public class Table
    {
        public Rows Rows { get; }
        public Columns Columns { get; }

        public Cell Cell(int Row, int Column) => throw new COMException("The table has no cells.");
    }

    public class Rows
    {
        public int Count { get; }
    }

    public class Columns
    {
        public int Count { get; }
    }

    public class Cell
    {
        public Shape Shape { get; }
    }
}
