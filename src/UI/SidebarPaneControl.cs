using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bririto.Addin.Model;
using Bririto.Addin.Services;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// The sidebar's content: the catalog's commands, section by section, each button sending its
    /// tag where the ribbon sends the same tag. PowerPoint's task pane creates it by ProgId, so it is
    /// COM-visible; the attached window hosts it directly.
    /// </summary>
    [ComVisible(true)]
    [Guid(ClsIdString)]
    [ProgId(ProgIdString)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public sealed class SidebarPaneControl : UserControl
    {
        public const string ClsIdString = "44232496-3FBC-4C61-A539-5EC58846BE61";
        public const string ProgIdString = "Bririto.Addin.SidebarPane";
        private const int IconSize = 24;
        private int _top = 8;

        public SidebarPaneControl()
        {
            AutoScroll = true;
            BackColor = Color.White;
            AddSection("Presentation", SidebarCommandCatalog.Presentation, SidebarIconProvider.GetUtility, BriritoCommandRuntime.ExecutePresentation);
            AddSection("Position", SidebarCommandCatalog.Position, SidebarIconProvider.GetUtility, BriritoCommandRuntime.ExecutePosition);
            AddSection("Size", SidebarCommandCatalog.Size, SidebarIconProvider.GetUtility, BriritoCommandRuntime.ExecuteSize);
            AddSection("Charts", SidebarCommandCatalog.Charts, SidebarIconProvider.GetChart, BriritoCommandRuntime.InsertChart);
            // The ribbon draws smart elements with the chart icon set, so the sidebar does too.
            AddSection("Smart Elements", SidebarCommandCatalog.SmartElements, SidebarIconProvider.GetChart, BriritoCommandRuntime.InsertSmartElement);
        }

        private void AddSection(string title, IReadOnlyList<SidebarCommand> commands, Func<string, Image> icon, Action<string> execute)
        {
            Controls.Add(new Label { Text = title, Left = 12, Top = _top, Width = 300, Font = new Font(Font, FontStyle.Bold) });
            _top += 28;
            foreach (SidebarCommand command in commands)
            {
                var button = new Button
                {
                    Text = command.Label, Tag = command.Tag, Left = 12, Top = _top, Width = 300, Height = 32,
                    FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleLeft,
                    ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText
                };
                button.FlatAppearance.BorderSize = 0;
                // The providers hand over a new bitmap each call; it is scaled down and disposed here.
                using (Image image = icon(command.IconKey)) button.Image = new Bitmap(image, IconSize, IconSize);
                button.Click += (sender, arguments) => execute(command.Tag);
                Controls.Add(button);
                _top += 34;
            }
            _top += 8;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) foreach (Button button in Controls.OfType<Button>()) button.Image?.Dispose();
            base.Dispose(disposing);
        }
    }
}
