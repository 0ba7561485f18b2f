/*
 * Supplies ribbon icons by key, preferring the bitmap from SuppliedIconProvider and otherwise
 * drawing a 32×32 glyph with GDI+. Draw picks the glyph by testing exact names and prefixes in a
 * fixed order, with a palette glyph for anything unmatched. Get converts the bitmap through
 * PictureConverter and keeps the converted object per case-insensitive key, while GetImage builds
 * a new bitmap on each call.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Bririto.Addin.UI
{
    internal static class UtilityRibbonIcons
    {
        /// <summary>
        /// Converted picture objects per key, ignoring case; entries are never evicted, so each key
        /// is built and converted once.
        /// </summary>
        private static readonly Dictionary<string, object> Cache =
            new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Aliases for palette colours, read once when the class initializes.
        /// </summary>
        private static readonly Color Blue = IconPalette.Blue;
        private static readonly Color DarkAccent = IconPalette.DarkBlue;
        private static readonly Color FillGray = IconPalette.Gray;
        private static readonly Color OutlineGray = IconPalette.AxisGray;

        public static object Get(string key)
        {
            // A null key becomes empty, so null and "" share one cache entry, which holds the
            // palette glyph because the provider rejects empty keys.
            key = key ?? "";
            if (Cache.TryGetValue(key, out object cached)) return cached;

            // Only the converted object is stored in the cache.
            object picture = PictureConverter.ToPictureDisp(CreateBitmap(key));
            Cache[key] = picture;
            return picture;
        }

        /// <summary>
        /// Not cached: each call returns a new image that belongs to the caller.
        /// </summary>
        public static Image GetImage(string key)
        {
            return CreateBitmap(key ?? "");
        }

        private static Bitmap CreateBitmap(string key)
        {
            // A supplied asset, when the provider yields one, takes precedence over every drawn
            // glyph below.
            Image supplied = SuppliedIconProvider.GetImageOrNull(key);
            if (supplied != null)
            {
                // The provider returns a new bitmap per call, so it is disposed here after being
                // copied into the returned Bitmap, which keeps the supplied 96×96 size.
                using (supplied)
                {
                    return new Bitmap(supplied);
                }
            }

            // Fallback glyphs are drawn on a transparent 32×32 canvas; all coordinates below
            // assume that size.
            var bitmap = new Bitmap(32, 32, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                IconPalette.ApplyHighQuality(graphics);
                Draw(graphics, key);
            }
            return bitmap;
        }

        private static void Draw(Graphics graphics, string key)
        {
            // Order matters: checks run top to bottom and the first match wins. Prefix matching
            // makes every Align*, Distribute* and Dock* key share one glyph, and Save or Email
            // keys containing "Selected" anywhere get the badge. Keys matching nothing, chart keys
            // included, fall through to the palette.
            if (key.Equals("Sidebar", System.StringComparison.OrdinalIgnoreCase)) DrawSidebar(graphics);
            else if (key.StartsWith("Save", System.StringComparison.OrdinalIgnoreCase)) DrawSave(graphics, key.IndexOf("Selected", System.StringComparison.OrdinalIgnoreCase) >= 0);
            else if (key.StartsWith("Email", System.StringComparison.OrdinalIgnoreCase)) DrawEmail(graphics, key.IndexOf("Selected", System.StringComparison.OrdinalIgnoreCase) >= 0);
            else if (key.StartsWith("Align", System.StringComparison.OrdinalIgnoreCase)) DrawAlign(graphics);
            else if (key.StartsWith("Distribute", System.StringComparison.OrdinalIgnoreCase)) DrawDistribute(graphics);
            else if (key.StartsWith("Dock", System.StringComparison.OrdinalIgnoreCase)) DrawDock(graphics);
            else if (key.Equals("Swap", System.StringComparison.OrdinalIgnoreCase)) DrawSwap(graphics);
            else if (key.Equals("Duplicate", System.StringComparison.OrdinalIgnoreCase)) DrawDuplicate(graphics);
            else if (key.StartsWith("Match", System.StringComparison.OrdinalIgnoreCase)
                     || key.StartsWith("Stretch", System.StringComparison.OrdinalIgnoreCase)
                     || key.StartsWith("Fill", System.StringComparison.OrdinalIgnoreCase)) DrawSize(graphics, key);
            else if (key.Equals("Resize", System.StringComparison.OrdinalIgnoreCase)) DrawResize(graphics);
            else DrawPalette(graphics);
        }

        private static void DrawSidebar(Graphics graphics)
        {
            using (var outer = new Pen(Blue, 2f))
                graphics.DrawRectangle(outer, 3, 4, 26, 24);
            using (var layers = new SolidBrush(Color.FromArgb(225, 232, 242)))
                graphics.FillRectangle(layers, 18, 6, 9, 20);
            using (var lines = new Pen(OutlineGray, 1f))
            {
                graphics.DrawLine(lines, 18, 5, 18, 27);
                graphics.DrawLine(lines, 20, 11, 25, 11);
                graphics.DrawLine(lines, 20, 16, 25, 16);
                graphics.DrawLine(lines, 20, 21, 25, 21);
            }
        }

        private static void DrawSave(Graphics graphics, bool selected)
        {
            using (var disk = new SolidBrush(Blue))
                graphics.FillRectangle(disk, 5, 3, 22, 26);
            using (var marks = new SolidBrush(Color.White))
            {
                graphics.FillRectangle(marks, 9, 4, 12, 8);
                graphics.FillRectangle(marks, 9, 18, 14, 8);
            }
            using (var outline = new Pen(DarkAccent, 1.5f))
                graphics.DrawRectangle(outline, 5, 3, 22, 26);
            // The badge is drawn last so it overlaps the lower-right corner of the disk.
            if (selected) DrawSelectionBadge(graphics);
        }

        private static void DrawEmail(Graphics graphics, bool selected)
        {
            using (var pen = new Pen(Blue, 2f))
            {
                graphics.DrawRectangle(pen, 3, 7, 26, 18);
                // The flap runs from both top corners down to the centre point (16,18).
                graphics.DrawLines(pen, new Point[] {
                    new Point(3, 8), new Point(16, 18), new Point(29, 8)
                });
            }
            if (selected) DrawSelectionBadge(graphics);
        }

        /// <summary>
        /// The white disc first covers whatever glyph lies under the lower-right corner; the
        /// outlined plus sign is then drawn on it.
        /// </summary>
        private static void DrawSelectionBadge(Graphics graphics)
        {
            using (var badge = new SolidBrush(Color.White))
                graphics.FillEllipse(badge, 19, 19, 12, 12);
            using (var pen = new Pen(DarkAccent, 1.5f))
            {
                graphics.DrawEllipse(pen, 19, 19, 12, 12);
                graphics.DrawLine(pen, 22, 24, 28, 24);
                graphics.DrawLine(pen, 25, 21, 25, 27);
            }
        }

        private static void DrawAlign(Graphics graphics)
        {
            using (var axis = new Pen(Blue, 2f))
                graphics.DrawLine(axis, 6, 3, 6, 29);
            using (var shape = new SolidBrush(FillGray))
            {
                // Bars of different widths share the left edge at x=9, next to the blue axis at
                // x=6.
                graphics.FillRectangle(shape, 9, 7, 17, 5);
                graphics.FillRectangle(shape, 9, 15, 11, 5);
                graphics.FillRectangle(shape, 9, 23, 20, 5);
            }
        }

        private static void DrawDistribute(Graphics graphics)
        {
            using (var accent = new Pen(Blue, 2f))
            {
                graphics.DrawLine(accent, 4, 4, 4, 28);
                graphics.DrawLine(accent, 28, 4, 28, 28);
                graphics.DrawLine(accent, 5, 16, 27, 16);
            }
            using (var shape = new SolidBrush(FillGray))
            {
                // Three equal 5px blocks start 8px apart (x 6, 14, 22), between rails at x=4 and
                // x=28.
                graphics.FillRectangle(shape, 6, 10, 5, 12);
                graphics.FillRectangle(shape, 14, 10, 5, 12);
                graphics.FillRectangle(shape, 22, 10, 5, 12);
            }
        }

        private static void DrawDock(Graphics graphics)
        {
            using (var pen = new Pen(Blue, 2f))
                graphics.DrawRectangle(pen, 3, 4, 26, 24);
            using (var shape = new SolidBrush(FillGray))
            {
                // The two blocks meet at x=15 inside the frame.
                graphics.FillRectangle(shape, 8, 11, 7, 10);
                graphics.FillRectangle(shape, 15, 11, 9, 10);
            }
        }

        private static void DrawSwap(Graphics graphics)
        {
            using (var pen = new Pen(Blue, 2f))
            {
                // The upper arrow points right with its head at (27,10); the lower one points left
                // with its head at (5,22).
                graphics.DrawLine(pen, 4, 10, 27, 10);
                graphics.DrawLine(pen, 27, 10, 22, 6);
                graphics.DrawLine(pen, 27, 10, 22, 14);
                graphics.DrawLine(pen, 28, 22, 5, 22);
                graphics.DrawLine(pen, 5, 22, 10, 18);
                graphics.DrawLine(pen, 5, 22, 10, 26);
            }
        }

        private static void DrawDuplicate(Graphics graphics)
        {
            // The gray back square and the blue front square are offset 7px on both axes, and the
            // front is drawn last so it sits on top.
            using (var back = new Pen(OutlineGray, 1.5f))
                graphics.DrawRectangle(back, 4, 4, 17, 17);
            using (var front = new Pen(Blue, 2f))
                graphics.DrawRectangle(front, 11, 11, 17, 17);
        }

        private static void DrawSize(Graphics graphics, string key)
        {
            using (var shape = new Pen(OutlineGray, 1.5f))
                graphics.DrawRectangle(shape, 7, 8, 18, 16);
            using (var pen = new Pen(Blue, 2f))
            {
                // Match keys draw bars along the top and bottom edges; Stretch and Fill keys share
                // one double-headed arrow across the middle.
                if (key.StartsWith("Match", System.StringComparison.OrdinalIgnoreCase))
                {
                    graphics.DrawLine(pen, 3, 4, 29, 4);
                    graphics.DrawLine(pen, 3, 28, 29, 28);
                }
                else
                {
                    graphics.DrawLine(pen, 3, 16, 29, 16);
                    graphics.DrawLine(pen, 3, 16, 8, 12);
                    graphics.DrawLine(pen, 3, 16, 8, 20);
                    graphics.DrawLine(pen, 29, 16, 24, 12);
                    graphics.DrawLine(pen, 29, 16, 24, 20);
                }
            }
        }

        private static void DrawResize(Graphics graphics)
        {
            using (var shape = new Pen(OutlineGray, 1.5f))
                graphics.DrawRectangle(shape, 8, 8, 16, 16);
            using (var pen = new Pen(Blue, 2f))
            {
                // Each corner gets a two-stroke arrowhead plus a diagonal shaft pointing toward
                // the square.
                graphics.DrawLine(pen, 5, 5, 13, 5);
                graphics.DrawLine(pen, 5, 5, 5, 13);
                graphics.DrawLine(pen, 5, 5, 11, 11);
                graphics.DrawLine(pen, 27, 27, 19, 27);
                graphics.DrawLine(pen, 27, 27, 27, 19);
                graphics.DrawLine(pen, 27, 27, 21, 21);
            }
        }

        private static void DrawPalette(Graphics graphics)
        {
            var colors = new[] {
                ColorTranslator.FromHtml("#007FAC"), ColorTranslator.FromHtml("#65BB89"),
                ColorTranslator.FromHtml("#F7B20E"), ColorTranslator.FromHtml("#953527"),
                ColorTranslator.FromHtml("#808080"), ColorTranslator.FromHtml("#97E4FF")
            };
            // Dots form three columns and two rows: i%3 picks the column, i/3 the row. Example:
            // i=4 is column 1, row 1, so its dot sits at (12,16).
            for (int i = 0; i < colors.Length; i++)
            {
                using (var brush = new SolidBrush(colors[i]))
                    graphics.FillEllipse(brush, 3 + (i % 3) * 9, 5 + (i / 3) * 11, 7, 7);
            }
            // GDI+ angles run clockwise from the positive x axis, so starting at -45° and sweeping
            // 270° leaves a 90° gap across the top.
            using (var outline = new Pen(DarkAccent, 1.5f))
                graphics.DrawArc(outline, 2, 2, 27, 27, -45, 270);
        }
    }
}
