/*
 * Tests how SidebarPaneManager hosts one sidebar per document window, in two modes. In one mode,
 * native task panes come from a CTPFactory handed over through SetFactory. In the other, with no
 * factory or when the factory fails, it uses AttachedSidebarWindow forms. Shown counts the visible
 * sidebars of both kinds, and Expect puts the expected count in the slot for the mode under test,
 * so the other mode is checked to show nothing. The tests cover at most one pane per window,
 * removal, switching to and falling back from native panes, a hidden state that carries to windows
 * made later, refusal while access is denied, and the buttons of the pane content.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Windows.Forms;
using Bririto.Addin.Model;
using Bririto.Addin.Services;
using Bririto.Addin.UI;
using Microsoft.Office.Core;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace Bririto.Addin.Tests
{
    // The attached window and the pane content are WinForms: on Linux these tests need a display (xvfb-run -a).
    public class SidebarTests
    {
        // Visible sidebars: the native panes the factory shows, and the attached windows on screen.
        static (int Native, int Attached) Shown(CTPFactory factory) =>
            (factory?.Panes.Count(pane => pane.Visible) ?? 0,
             System.Windows.Forms.Application.OpenForms.OfType<AttachedSidebarWindow>().Count(window => window.Visible));

        /// <summary>
        /// Returns (count, 0) for native panes and (0, count) for attached windows.
        /// </summary>
        static (int, int) Expect(bool native, int count) => native ? (count, 0) : (0, count);

        // ICTPFactory is an embedded interop type of the add-in, which other assemblies cannot name.
        static readonly Type FactoryType = typeof(Connect).Assembly.GetType("Microsoft.Office.Core.ICTPFactory");

        /// <summary>
        /// SetFactory is called by reflection because its parameter is the embedded ICTPFactory
        /// type, which this assembly cannot name; the factory is passed as an object.
        /// </summary>
        static void Give(SidebarPaneManager panes, object factory) =>
            typeof(SidebarPaneManager).GetMethod("SetFactory").Invoke(panes, new[] { factory });

        // A host whose factory cannot create the control, as when its ProgId is not registered.
        sealed class RefusingFactory : RealProxy
        {
            /// <summary>
            /// Passing the interface type means the transparent proxy implements ICTPFactory.
            /// </summary>
            public RefusingFactory() : base(FactoryType) { }

            /// <summary>
            /// Every call made on the proxy fails with a COMException, so the manager cannot create
            /// a pane through it.
            /// </summary>
            public override IMessage Invoke(IMessage message) =>
                new ReturnMessage(new COMException("The control could not be created."), (IMethodCallMessage)message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void EachWindowGetsOnePaneUntilItsPresentationOrAllAreRemoved(bool native)
        {
            var app = new PowerPoint.Application();
            // Without native panes, no factory is given and Shown counts no native panes.
            var factory = native ? new CTPFactory() : null;
            using (var panes = new SidebarPaneManager(app, null))
            {
                if (native) Give(panes, factory);
                var first = app.Presentations.Add();
                panes.EnsureForActiveWindow();
                // Calling it again for the same window adds no second pane.
                panes.EnsureForActiveWindow();
                app.Presentations.Add();
                panes.EnsureForWindow(app.ActiveWindow);
                // The second window likewise keeps one pane, giving two in all.
                panes.EnsureForWindow(app.ActiveWindow);
                Assert.Equal(Expect(native, 2), Shown(factory));

                first.Close();
                // Only the closed presentation's pane goes; the second window keeps its pane.
                panes.RemoveForPresentation(first);
                Assert.Equal(Expect(native, 1), Shown(factory));
                // A third window gets a pane of its own, not the second window's.
                app.Presentations.Add();
                panes.EnsureForActiveWindow();
                Assert.Equal(Expect(native, 2), Shown(factory));

                // RemoveAll must dispose of the sidebars, not only hide them: no attached form
                // stays open and the factory holds no panes.
                panes.RemoveAll();
                Assert.Equal(Expect(native, 0), Shown(factory));
                Assert.Empty(System.Windows.Forms.Application.OpenForms.OfType<AttachedSidebarWindow>());
                if (native) Assert.Empty(factory.Panes);
            }
        }

        [Fact]
        public void TheNativePaneReplacesTheAttachedWindowAndAFailingFactoryFallsBackToIt()
        {
            var app = new PowerPoint.Application();
            app.Presentations.Add();
            var factory = new CTPFactory();
            using (var panes = new SidebarPaneManager(app, null))
            {
                // No factory has been given yet, so the manager shows an attached window.
                panes.EnsureForActiveWindow();
                Assert.Equal((0, 1), Shown(factory));

                Give(panes, factory);
                // Giving the factory swaps the attached window for a native pane in the same
                // window.
                Assert.Equal((1, 0), Shown(factory));
                var pane = factory.Panes.Single();
                Assert.Same(app.ActiveWindow, pane.Window);
                Assert.IsType<SidebarPaneControl>(pane.ContentControl);
                // The pane is docked at the right and is 360 wide. DockPosition is read by
                // reflection and compared by its name.
                Assert.Equal(("msoCTPDockPositionRight", 360), (typeof(TaskPane).GetProperty("DockPosition").GetValue(pane).ToString(), pane.Width));
            }
            using (var panes = new SidebarPaneManager(app, null))
            {
                // Once creation fails, the manager falls back to an attached window; Shown(null)
                // counts only attached windows.
                Give(panes, new RefusingFactory().GetTransparentProxy());
                Assert.Equal((0, 1), Shown(null));
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void HidingOnePaneHidesPanesMadeLaterUntilShownAgain(bool native, bool byHand)
        {
            var app = new PowerPoint.Application();
            var factory = native ? new CTPFactory() : null;
            // Counts calls of the change callback; the test needs at least one after the pane is
            // hidden.
            int changes = 0;
            using (var panes = new SidebarPaneManager(app, () => changes++))
            {
                if (native) Give(panes, factory);
                app.Presentations.Add();
                panes.EnsureForActiveWindow();
                Assert.True(panes.IsVisibleForActiveWindow());

                // The three ways of hiding are: through the manager, by the pane's Visible flag as
                // PowerPoint sets it, or by closing the attached form.
                if (!byHand) panes.SetVisibleForActiveWindow(false);
                else if (native) factory.Panes.Single().Visible = false; // PowerPoint hides the pane its close box was clicked on
                else System.Windows.Forms.Application.OpenForms.OfType<AttachedSidebarWindow>().Single().Close();
                Assert.False(panes.IsVisibleForActiveWindow());
                Assert.True(changes > 0);

                app.Presentations.Add();
                panes.EnsureForActiveWindow();
                // A window opened after a hide starts hidden too.
                Assert.False(panes.IsVisibleForActiveWindow());
                Assert.Equal(Expect(native, 0), Shown(factory));

                // Showing the second window's sidebar again clears the hidden state, so the third
                // window starts visible. The first window stays hidden, which gives a count of 2.
                panes.SetVisibleForActiveWindow(true);
                app.Presentations.Add();
                panes.EnsureForActiveWindow();
                Assert.True(panes.IsVisibleForActiveWindow());
                Assert.Equal(Expect(native, 2), Shown(factory));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void NoPaneIsMadeWhileAccessIsRefused(bool native)
        {
            var app = new PowerPoint.Application();
            var factory = native ? new CTPFactory() : null;
            bool allowed = false;
            // The third argument is the access check; while it returns false, the manager makes
            // and changes nothing.
            using (var panes = new SidebarPaneManager(app, null, () => allowed))
            {
                if (native) Give(panes, factory);
                app.Presentations.Add();
                panes.EnsureForActiveWindow();
                panes.EnsureForWindow(app.ActiveWindow);
                panes.SetVisibleForActiveWindow(false);
                // Neither the ensure calls nor the hide had any effect.
                Assert.Equal((0, 0), Shown(factory));

                // The refused hide did not change the default either.
                allowed = true;
                panes.EnsureForActiveWindow();
                // The pane is shown, which proves the refused hide did not make later panes start
                // hidden.
                Assert.Equal(Expect(native, 1), Shown(factory));
            }
        }

        [Fact]
        public void TheContentListsEveryCatalogCommandInOrderWithAnIcon()
        {
            // The order is Presentation, Position, Size, Charts, then SmartElements.
            var expected = SidebarCommandCatalog.Presentation.Concat(SidebarCommandCatalog.Position).Concat(SidebarCommandCatalog.Size)
                .Concat(SidebarCommandCatalog.Charts).Concat(SidebarCommandCatalog.SmartElements).ToList();
            using (var content = new SidebarPaneControl())
            {
                var buttons = content.Controls.OfType<Button>().ToList();
                // Buttons are compared in sequence by Tag and Text, so both count and order must
                // match the catalog.
                Assert.Equal(expected.Select(command => (command.Tag, command.Label)), buttons.Select(button => ((string)button.Tag, button.Text)));
                foreach (var button in buttons)
                {
                    var icon = (Bitmap)button.Image;
                    // Any pixel with nonzero alpha counts as drawn.
                    bool drawn = Enumerable.Range(0, icon.Width).Any(x => Enumerable.Range(0, icon.Height).Any(y => icon.GetPixel(x, y).A > 0));
                    Assert.True(drawn, "No icon for " + button.Tag);
                }
            }
        }
    }
}
