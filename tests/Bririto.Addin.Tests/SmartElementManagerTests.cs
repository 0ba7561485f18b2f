/*
 * Tests inserting, redrawing, finding and deleting smart elements through SmartElementManager, on
 * a fresh application with one blank slide per test. The manager is given the suppress callback
 * _suppressed.Add, so every value it passes is recorded. It also gets an access check that reads
 * _access; each test sets _access before it expects a shape. Element names returned by Insert are
 * the keys for GetModel, Redraw and Delete, and the model stored on a shape is read back and
 * compared through its JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;

namespace Bririto.Addin.Tests
{
    // Smart elements through SmartElementManager on the PowerPoint stand-in. The manager is built as
    // Connect builds it, with an access callback; each test starts without access and is refused.
    public class SmartElementManagerTests
    {
        private readonly Application _app = new Application();
        private readonly Slide _slide;
        /// <summary>
        /// Records, in order, each value the manager passes to its suppress callback.
        /// </summary>
        private readonly List<bool> _suppressed = new List<bool>();
        private bool _access;
        private readonly SmartElementManager _manager;

        public SmartElementManagerTests()
        {
            _slide = _app.Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
            _manager = new SmartElementManager(_app, _suppressed.Add, () => _access);
        }

        [Theory]
        [InlineData(SmartElementType.TrafficLight, 40, 100)]
        [InlineData(SmartElementType.Thermometer, 36, 140)]
        [InlineData(SmartElementType.HarveyBall, 60, 60)]
        [InlineData(SmartElementType.PercentBar, 160, 28)]
        [InlineData(SmartElementType.Evaluation, 150, 30)]
        public void Insert_DrawsTheDefaultElementCentredTaggedAndSelected(SmartElementType type, float width, float height)
        {
            // Insert is refused while _access is false, and no shape is drawn.
            var refused = Assert.Throws<InvalidOperationException>(() => _manager.Insert(type));
            Assert.Equal("A valid Bririto trial or licence is required.", refused.Message);
            Assert.Equal(0, _slide.Shapes.Count);

            _access = true;
            string name = _manager.Insert(type);

            Shape element = Assert.Single(_slide.Shapes.Cast<Shape>());
            Assert.Equal(name, element.Name);
            // The model stored on the new shape must equal the type's default model, compared
            // through its JSON.
            Assert.Equal(SmartElementModel.CreateDefault(type).ToJson(), _manager.GetModel(name).ToJson());
            // The element is centred in 960 by 540; a 40 by 100 traffic light lands at left 460
            // and top 220.
            Assert.Equal((960 - width) / 2, element.Left, 2);
            Assert.Equal((540 - height) / 2, element.Top, 2);
            Assert.Equal(width, element.Width, 2);
            Assert.Equal(height, element.Height, 2);
            Assert.Equal(name, _app.ActiveWindow.Selection.ShapeRange[1].Name);
            // Insert turns suppression on and then off, once each.
            Assert.Equal(new[] { true, false }, _suppressed);
            // The last inserted name can be consumed once; the second call returns null.
            Assert.Equal(name, _manager.ConsumeLastInsertedElementName());
            Assert.Null(_manager.ConsumeLastInsertedElementName());
        }

        [Fact]
        public void Redraw_ReplacesTheElementInPlaceKeepingNameStackingTagsAndSelection()
        {
            _access = true;
            // A rectangle below and an oval above the element put it at position 2 of 3 in the
            // z-order.
            _slide.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 0, 0, 10, 10);
            string name = _manager.Insert(SmartElementType.HarveyBall);
            _slide.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval, 0, 0, 10, 10);
            Shape original = _slide.Shapes[name];
            // A custom tag is used to check that tags survive the redraw; it is read back by its
            // upper-case name.
            original.Tags.Add("Owner", "finance");
            original.Left = 120;
            original.Select();
            SmartElementModel model = _manager.GetModel(name);
            model.Percentage = 75;

            _manager.Redraw(name, model, false);

            Shape redrawn = _slide.Shapes[name];
            // Redraw builds a new shape but gives it the old name, z-order position, left, tags
            // and selection; the shape count stays 3.
            Assert.NotSame(original, redrawn);
            Assert.Equal(3, _slide.Shapes.Count);
            Assert.Equal(2, redrawn.ZOrderPosition);
            Assert.Equal(120, redrawn.Left, 2);
            Assert.Equal(75, _manager.GetModel(name).Percentage);
            Assert.Equal("finance", redrawn.Tags["OWNER"]);
            Assert.Same(redrawn, _app.ActiveWindow.Selection.ShapeRange[1]);
        }

        [Fact]
        public void Redraw_OfATrafficLightTurnedHorizontal_TurnsItsBox()
        {
            _access = true;
            string name = _manager.Insert(SmartElementType.TrafficLight);
            SmartElementModel model = _manager.GetModel(name);
            model.Orientation = SmartElementOrientation.Horizontal;

            _manager.Redraw(name, model, false);

            Shape redrawn = _slide.Shapes[name];
            // Turning the element horizontal swaps the 40 by 100 box to 100 by 40.
            Assert.Equal(100, redrawn.Width, 2);
            Assert.Equal(40, redrawn.Height, 2);
            Assert.Equal(SmartElementOrientation.Horizontal, _manager.GetModel(name).Orientation);
        }

        [Fact]
        public void AnElementIsFoundFromAPartSelectedInsideItAndUnderTheCursor()
        {
            _access = true;
            string name = _manager.Insert(SmartElementType.Evaluation);
            Shape element = _slide.Shapes[name];
            // Selects one part inside the grouped element rather than the group itself.
            element.GroupItems[2].Select();
            DocumentWindow window = _app.ActiveWindow;

            Assert.True(_manager.TryGetElementFromSelection(window.Selection, out Shape selected, out SmartElementModel model));
            Assert.Same(element, selected);
            Assert.Equal(SmartElementType.Evaluation, model.Type);

            // A point 5 points inside the element's top-left corner, converted to screen pixels,
            // hits the element; 5 points to its left misses.
            Assert.True(_manager.TryResolveElementAtCursor(
                window.PointsToScreenPixelsX(element.Left + 5), window.PointsToScreenPixelsY(element.Top + 5), out Shape hit, out _));
            Assert.Same(element, hit);
            Assert.False(_manager.TryResolveElementAtCursor(
                window.PointsToScreenPixelsX(element.Left - 5), window.PointsToScreenPixelsY(element.Top), out _, out _));
        }

        [Fact]
        public void Delete_RemovesTheElementAndLaterLookupsFail()
        {
            _access = true;
            string name = _manager.Insert(SmartElementType.PercentBar);
            // An untagged shape of the same name is not an element.
            _slide.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle, 0, 0, 10, 10).Name = name.ToLowerInvariant();

            _manager.Delete(name);

            Assert.Single(_slide.Shapes.Cast<Shape>());
            var missing = Assert.Throws<InvalidOperationException>(() => _manager.GetModel(name));
            Assert.Equal("Smart Element '" + name + "' was not found (was it deleted?).", missing.Message);
            // The one shape left has an empty tag.
            Assert.Equal("", SmartElementManager.GetTag(_slide.Shapes[1]));
        }
    }
}
