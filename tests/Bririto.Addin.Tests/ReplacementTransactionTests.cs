/*
 * Drives ReplacementTransaction's static steps directly: Prepare builds and checks a candidate
 * shape, Commit swaps it for the original through an adapter, and the z-order helpers place it.
 * Each test builds its own slide through NewSlide and renders real Harvey ball elements through
 * SmartElementRenderer. The tests then read back the shapes left on the slide and the log lines
 * Commit emits, to show which shape survives each failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Bririto.Addin.Model;
using Bririto.Addin.Rendering;
using Bririto.Addin.Services;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;

namespace Bririto.Addin.Tests
{
    // Replacing a redrawn smart element: the candidate is prepared beside the original, then swapped
    // in through SmartElementManager's own commit adapter on the PowerPoint stand-in. The successful
    // swap runs through SmartElementManager.Redraw in SmartElementManagerTests; these are its error paths.
    public class ReplacementTransactionTests
    {
        /// <summary>
        /// Both the original's name and the name Commit is asked to restore.
        /// </summary>
        private const string ElementName = "Harvey";

        [Fact]
        public void Commit_WhenTheOriginalIsAlreadyGone_KeepsTheCandidateAndLogs()
        {
            Slide slide = NewSlide();
            Shape original = Element(slide, ElementName);
            Shape candidate = Element(slide, "__candidate");
            // The original is removed before Commit, so removing it inside Commit fails.
            original.Delete();
            var logged = new List<string>();

            ReplacementTransaction.Commit(Adapter(slide, original, candidate), logged.Add);

            Assert.Same(candidate, Assert.Single(slide.Shapes.Cast<Shape>()));
            // Exactly one log line is written, and the candidate stays as the only shape.
            Assert.Equal(new[] { "Replacement commit reported an error after the original chart was removed; candidate retained." }, logged);
        }

        [Fact]
        public void Commit_WhenTheCandidateIsLost_RollsTheOriginalBack()
        {
            Slide slide = NewSlide();
            Shape original = Element(slide, ElementName);
            var logged = new List<string>();

            // The adapter gets no candidate, so Commit throws, restores the original with its
            // name, and logs nothing.
            Assert.ThrowsAny<Exception>(() => ReplacementTransaction.Commit(Adapter(slide, original, null), logged.Add));

            Assert.Same(original, Assert.Single(slide.Shapes.Cast<Shape>()));
            Assert.Equal(ElementName, original.Name);
            Assert.Empty(logged);
            Assert.Throws<ArgumentNullException>(() => ReplacementTransaction.Commit(null));
        }

        /// <summary>
        /// Rows: success keeps the shape with no cleanup; a failing prepare step is cleaned up
        /// once; a failing validate still surfaces "validate" even when cleanup also throws; a null
        /// candidate fails before any cleanup.
        /// </summary>
        [Theory]
        [InlineData(false, null, false, 1, 0, null)]
        [InlineData(false, "prepare", false, 0, 1, "prepare")]
        [InlineData(false, "validate", true, 0, 1, "validate")]
        [InlineData(true, null, false, 0, 0, "Candidate creation returned no object.")]
        public void Prepare_RemovesACandidateThatFailsItsChecks(bool createsNothing, string failingStep, bool cleanupFails,
            int shapesLeft, int cleanups, string message)
        {
            Slide slide = NewSlide();
            int cleaned = 0;
            // Builds a step that throws only when it is the step named by failingStep.
            Action<Shape> Step(string name) => shape => { if (failingStep == name) throw new InvalidOperationException(name); };

            Exception error = Record.Exception(() => ReplacementTransaction.Prepare(
                () => createsNothing ? null : slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, 10, 10),
                Step("validate"),
                Step("prepare"),
                shape =>
                {
                    cleaned++;
                    shape.Delete();
                    if (cleanupFails) throw new InvalidOperationException("cleanup");
                }));

            Assert.Equal(message, error?.Message);
            Assert.Equal(shapesLeft, slide.Shapes.Count);
            Assert.Equal(cleanups, cleaned);
        }

        [Theory]
        [InlineData(3, 4)]
        public void CandidateZOrder_SitsJustAboveTheOriginal(int original, int expected)
        {
            // A candidate above an original at position 3 goes to position 4.
            Assert.Equal(expected, ReplacementTransaction.CandidateZOrderBeforeDelete(original));
        }

        [Fact]
        public void CandidateZOrder_RejectsPositionsOutsideTheStack()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => ReplacementTransaction.CandidateZOrderBeforeDelete(0));
            // Adding one to int.MaxValue overflows and throws instead of wrapping around.
            Assert.Throws<OverflowException>(() => ReplacementTransaction.CandidateZOrderBeforeDelete(int.MaxValue));
            Assert.Throws<ArgumentOutOfRangeException>(() => ReplacementTransaction.ZOrderDirection(0, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => ReplacementTransaction.ZOrderDirection(2, -1));
        }

        /// <summary>
        /// The result is the sign of target minus current.
        /// </summary>
        [Theory]
        [InlineData(2, 5, 1)]
        [InlineData(5, 2, -1)]
        [InlineData(3, 3, 0)]
        public void ZOrderDirection_StepsTowardTheTarget(int current, int target, int expected)
        {
            Assert.Equal(expected, ReplacementTransaction.ZOrderDirection(current, target));
        }

        private static IReplacementCommitAdapter Adapter(Slide slide, Shape original, Shape candidate)
        {
            // The adapter type is a non-public nested type, so it is reached through reflection.
            Type adapter = typeof(SmartElementManager).GetNestedType("PowerPointReplacementCommitAdapter", BindingFlags.NonPublic);
            return (IReplacementCommitAdapter)Activator.CreateInstance(adapter, slide, original, candidate, original.Name);
        }

        private static Slide NewSlide()
        {
            // Each call starts a new Application and presentation, so no test sees another's
            // shapes.
            return new Application().Presentations.Add().Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        }

        private static Shape Element(Slide slide, string name)
        {
            return SmartElementRenderer.Render(slide, SmartElementModel.CreateDefault(SmartElementType.HarveyBall), 100, 100, 60, 60, name);
        }
    }
}
