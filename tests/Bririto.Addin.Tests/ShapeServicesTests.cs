/*
 * Tests how shape commands check the selection, compute target rectangles and write them back,
 * using a PowerPoint Application created in-process with one blank slide.
 * ShapeSelectionContext.TryCreate is checked only for its refusals. ShapeGeometry produces target
 * rectangles from the shapes' current rectangles, and ShapeMutation.ApplyRectangles writes them
 * back; the tests confirm the result by reading each shape's Left, Top, Width and Height again.
 * TextFormattingTargetRules is tested as a pure rule over counts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;

namespace Bririto.Addin.Tests
{
    // The shape commands (position, size, formatting) read the selection through
    // ShapeSelectionContext and write through ShapeMutation; both are exercised here on the
    // PowerPoint stand-in. The commands themselves cannot finish under Mono: their chart check
    // (ChartManager.GetTag) loads ChartManager, whose WPF-typed field cannot load here.
    public class ShapeServicesTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test case, so every test gets its own
        /// application, presentation and empty slide.
        /// </summary>
        private readonly Application _app = new Application();
        private readonly Slide _slide;
        /// <summary>
        /// Read by the access callback given to SmartElementManager; it stays false until a test
        /// sets it, and Insert is refused until then.
        /// </summary>
        private bool _access;

        public ShapeServicesTests()
        {
            // The blank layout adds no placeholders, so the slide holds only the shapes a test
            // adds.
            _slide = _app.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        }

        [Theory]
        [InlineData("no presentation", 1, null, "No active PowerPoint presentation is available.")]
        [InlineData("nothing", 1, null, "Please select one or more ordinary PowerPoint shapes.")]
        [InlineData("2 shapes", 3, null, "Please select at least 3 shapes.")]
        [InlineData("3 shapes", 1, 2, "Please select exactly 2 shapes.")]
        public void SelectionContext_RefusesSelectionsTheCommandCannotUse(string selected, int minimum, int? exact, string message)
        {
            // The "no presentation" case uses an application with no presentation open, so
            // TryCreate fails before it looks at any selection.
            Application app = selected == "no presentation" ? new Application() : _app;
            var names = new List<string>();
            // Three 50 by 50 rectangles at left 10, 110 and 210, which do not overlap.
            for (int index = 0; index < 3; index++)
                names.Add(Add(10 + 100 * index, 10, 50, 50).Name);
            // The leading digit gives the count: '2' - '0' is 2, so "2 shapes" selects the first
            // two names. "nothing" selects none.
            if (selected.EndsWith("shapes"))
                _slide.Shapes.Range(names.GetRange(0, selected[0] - '0').ToArray()).Select();

            // Two shapes fail a minimum of 3, and three shapes fail an exact count of 2.
            Assert.False(ShapeSelectionContext.TryCreate(app, out ShapeSelectionContext context, out string error, minimum, exact));
            Assert.Null(context);
            Assert.Equal(message, error);
        }

        [Theory]
        [InlineData(ShapePositionOperation.AlignLeft)]
        [InlineData(ShapePositionOperation.DistributeHorizontal)]
        [InlineData(ShapePositionOperation.DockRight)]
        public void PositionTargets_AreWrittenAsLeftAndTopOnly(ShapePositionOperation operation)
        {
            var shapes = new List<Shape> { Add(10, 20, 40, 40), Add(200, 100, 60, 30), Add(400, 300, 100, 50) };
            var targets = ShapeGeometry.PositionTargets(Rectangles(shapes), operation, 960, 540);
            // A size in a target is ignored when sizes may not change.
            var resized = new List<ShapeRect>();
            // Keeps each target's left and top but makes its size 1 by 1.
            foreach (ShapeRect target in targets) resized.Add(new ShapeRect(target.Left, target.Top, 1, 1));

            // With false, sizes must not change, so the 1 by 1 sizes are ignored and each shape
            // keeps its own width and height.
            ShapeMutation.ApplyRectangles(shapes, resized, false);

            for (int index = 0; index < shapes.Count; index++)
                Assert.Equal(targets[index], Rectangles(shapes)[index]);
        }

        [Fact]
        public void SizeTargets_ReachAnAspectLockedShapeExactlyAndLeaveItLocked()
        {
            // Access is needed only so Insert can draw the traffic light; the suppress callback
            // does nothing here.
            _access = true;
            var manager = new SmartElementManager(_app, suppress => { }, () => _access);
            Shape light = _slide.Shapes[manager.Insert(SmartElementType.TrafficLight)];
            // The default traffic light is 40 by 100. MatchWidth against this 120-wide shape gives
            // the light a width of 120.
            var shapes = new List<Shape> { light, Add(500, 100, 120, 200) };
            var targets = ShapeGeometry.SizeTargets(Rectangles(shapes), ShapeSizeOperation.MatchWidth, 960, 540);

            ShapeMutation.ApplyRectangles(shapes, targets, true);

            // The height stays 100 even though the light is aspect-locked. A proportional change
            // would have given 120 by 300.
            Assert.Equal(new ShapeRect(light.Left, light.Top, 120, 100), targets[0]);
            Assert.Equal(targets[0], Rectangles(shapes)[0]);
            // Still locked: a new width carries the height along.
            light.Width = 240;
            // After the write, the locked ratio is 120:100, so a width of 240 gives a height of
            // 200.
            Assert.Equal(200, light.Height, 3);
        }

        [Fact]
        public void AFailedWrite_PutsTheShapesAlreadyMovedBack()
        {
            Shape first = Add(10, 20, 40, 40);
            Shape gone = Add(200, 100, 60, 30);
            // The deleted shape makes the second write throw.
            gone.Delete();

            // first has already moved to 300,300 when the write to gone fails.
            Assert.Throws<COMException>(() => ShapeMutation.ApplyRectangles(
                new[] { first, gone }, new[] { new ShapeRect(300, 300, 40, 40), new ShapeRect(0, 0, 60, 30) }, false));

            Assert.Equal(new ShapeRect(10, 20, 40, 40), Rectangles(new[] { first })[0]);
            // Passing one shape with no rectangles is a count mismatch and is refused.
            Assert.Throws<ArgumentException>(() => ShapeMutation.ApplyRectangles(new[] { first }, new ShapeRect[0], false));
        }

        // Text colour goes to child shapes, the selected text or the shapes, in that order of priority.
        [Theory]
        [InlineData(5, 2, 1, TextFormattingTarget.ChildShapes)]
        [InlineData(5, 1, 1, TextFormattingTarget.TextRun)]
        [InlineData(0, 1, 1, TextFormattingTarget.ChildShapes)]
        [InlineData(0, 0, 3, TextFormattingTarget.Shapes)]
        [InlineData(0, 0, 0, TextFormattingTarget.None)]
        public void TextColour_TargetFollowsTheSelection(int characters, int children, int shapes, TextFormattingTarget expected)
        {
            // With one child, characters decide between TextRun and ChildShapes. With two
            // children, child shapes win even when text is selected.
            Assert.Equal(expected, TextFormattingTargetRules.Resolve(new TextSelectionFacts(characters, children, shapes)));
        }

        private Shape Add(float left, float top, float width, float height)
        {
            return _slide.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, left, top, width, height);
        }

        /// <summary>
        /// Copies each shape's geometry in the given order, so the result can be compared index by
        /// index with the targets.
        /// </summary>
        private static List<ShapeRect> Rectangles(IEnumerable<Shape> shapes)
        {
            var rectangles = new List<ShapeRect>();
            foreach (Shape shape in shapes) rectangles.Add(new ShapeRect(shape.Left, shape.Top, shape.Width, shape.Height));
            return rectangles;
        }
    }
}
