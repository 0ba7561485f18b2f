/*
 * Turns embedded PNG resources into 96×96 ARGB icon bitmaps. A key is mapped to a file name, and
 * that resource is decoded. Its flat border colour is made transparent, the image is cropped to
 * its remaining ink, and the result is cached per file name. Keys in the chart-type set also get a
 * recoloured copy, cached the same way, before resizing. GetImageOrNull draws a fresh 96px bitmap
 * from the cached source on each call, so the result belongs to the caller while the cached
 * sources stay alive. All cache access, and the resize that reads a cached bitmap, happens under
 * one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Bririto.Addin.UI
{
    /// <summary>
    /// Loads the supplied icon originals from embedded resources and prepares one
    /// deliberate 96px bitmap for Office.
    /// </summary>
    public static class SuppliedIconProvider
    {
        /// <summary>
        /// Maps each key to the resource file it loads, ignoring case; both caches below are keyed
        /// by the file name from this map, not by the key.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Files =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ClusteredColumn"] = "clustered-chart.png",
                ["StackedColumn"] = "stacked-chart.png",
                ["StackedColumnPercent"] = "stacked-100%-chart.png",
                ["WaterfallUp"] = "build-up-waterfall.png",
                ["WaterfallDown"] = "build-down-waterfall.png",
                ["Line"] = "line-graph.png",
                ["Pie"] = "pie-chart.png",
                ["Donut"] = "doughnut.png",
                ["Gantt"] = "gantt-chart.png",
                ["Save"] = "save-presentation.png",
                ["SaveSelected"] = "save-selected-slides.png",
                ["Email"] = "email-presentation.png",
                ["EmailSelected"] = "email-selected-slides.png",
                ["AlignLeft"] = "align-left.png",
                ["AlignRight"] = "align-right.png",
                ["AlignTop"] = "align-top.png",
                ["AlignBottom"] = "align-botton.png",
                ["AlignCenter"] = "align-center.png",
                ["AlignMiddle"] = "align-middle.png",
                ["DistributeHorizontal"] = "distribute-v.png",
                ["DistributeVertical"] = "distribute-h.png",
                ["DockLeft"] = "dock-left.png",
                ["DockRight"] = "dock-right.png",
                ["DockUp"] = "dock-up.png",
                ["DockDown"] = "dock-down.png",
                ["Swap"] = "swap.png",
                ["Duplicate"] = "duplicate.png",
                ["MatchWidth"] = "align-width.png",
                ["MatchHeight"] = "align-height.png",
                ["MatchBoth"] = "align-height-width.png",
                ["StretchLeft"] = "stretch-left.png",
                ["StretchRight"] = "stretch-right.png",
                ["StretchUp"] = "stretch-up.png",
                ["StretchDown"] = "stretch-down.png",
                ["FillLeft"] = "fill-left.png",
                ["FillRight"] = "fill-right.png",
                ["FillUp"] = "fill-up.png",
                ["FillDown"] = "fill-down.png",
                ["Resize"] = "resizer.png"
            };

        /// <summary>
        /// Chart-type icons are recoloured to the palette blue, keeping each pixel's lightness
        /// and (floored) saturation.
        /// </summary>
        private static readonly HashSet<string> ChartTypeIconKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ClusteredColumn",
                "StackedColumn",
                "StackedColumnPercent",
                "WaterfallUp",
                "WaterfallDown",
                "Line",
                "Pie",
                "Donut",
                "Gantt"
            };

        /// <summary>
        /// Normalized sources (background removed, cropped), added but never removed or disposed. A
        /// failed load stores nothing, so a missing resource is searched for again on every
        /// request.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> Cache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recoloured copies of cached sources, filled only for chart-type keys and kept for the
        /// life of the process like the plain cache.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> BlueTintedCache =
            new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards both caches; GetImageOrNull holds it across lookup, load, tint and resize.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// Saturation floor for the blue-tinted chart-type icons, so that originals with very
        /// low saturation still read as blue on the ribbon.
        /// </summary>
        private const float MinTintSaturation = 0.45f;

        /// <summary>
        /// True only for keys listed in the file map, ignoring case; it does not check that the
        /// resource exists, so GetImageOrNull can still return null for such a key. The null check
        /// matters because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public static bool HasExactAsset(string key)
        {
            return key != null && Files.ContainsKey(key);
        }

        public static Image GetImageOrNull(string key)
        {
            // Null, empty and unmapped keys return null without taking the lock.
            if (string.IsNullOrEmpty(key) || !Files.TryGetValue(key, out string fileName)) return null;

            lock (Sync)
            {
                // The first request for a file decodes and normalizes it; later requests reuse the
                // cached bitmap.
                if (!Cache.TryGetValue(fileName, out Bitmap source))
                {
                    source = Load(fileName);
                    // Returning inside the lock statement still releases the lock; nothing is
                    // cached for the failed file.
                    if (source == null) return null;
                    Cache[fileName] = source;
                }

                Bitmap sourceForResize = source;
                // The tint decision uses the key, but the tinted copy is stored and found by file
                // name.
                if (ChartTypeIconKeys.Contains(key))
                {
                    if (!BlueTintedCache.TryGetValue(fileName, out Bitmap blueTinted))
                    {
                        // Tints the normalized source, so background pixels made transparent there
                        // are skipped by the tint.
                        blueTinted = ApplyBlueTint(source);
                        BlueTintedCache[fileName] = blueTinted;
                    }
                    sourceForResize = blueTinted;
                }

                // The resize always allocates a new bitmap, so neither cached bitmap is ever
                // handed to the caller.
                return ResizeForOffice(sourceForResize);
            }
        }

        /// <summary>
        /// Recolour every visible pixel to the hue of <see cref="IconPalette.Blue"/> while keeping
        /// its lightness, with a saturation floor. Alpha is left untouched.
        /// </summary>
        private static Bitmap ApplyBlueTint(Bitmap source)
        {
            int width = source.Width;
            int height = source.Height;
            // An empty image gets a clone, so a separate bitmap is still returned for the tinted
            // cache.
            if (width <= 0 || height <= 0) return (Bitmap)source.Clone();

            // Only the hue comes from the palette colour; saturation and lightness come from each
            // pixel.
            float hue = IconPalette.Blue.GetHue();

            // Cloning into 32bppArgb gives a separate bitmap to edit and guarantees the 4-byte
            // layout that LockBits below requests.
            Bitmap work = source.Clone(
                new Rectangle(0, 0, width, height),
                PixelFormat.Format32bppArgb);
            BitmapData bits = work.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);
            try
            {
                int stride = bits.Stride;
                // Stride can exceed width*4 because of row padding, so the buffer covers whole
                // strides and each row starts at y*stride.
                byte[] buffer = new byte[stride * height];
                System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, buffer, 0, buffer.Length);

                for (int y = 0; y < height; y++)
                {
                    int rowStart = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        // Format32bppArgb stores each pixel in memory as B, G, R, A bytes, so
                        // offset 3 is alpha.
                        int pixel = rowStart + x * 4;
                        if (buffer[pixel + 3] == 0) continue;

                        byte b = buffer[pixel];
                        byte g = buffer[pixel + 1];
                        byte r = buffer[pixel + 2];
                        Color sampled = Color.FromArgb(r, g, b);
                        // GetBrightness and GetSaturation give HSL lightness and saturation.
                        // Example: mid-gray 128 has saturation 0, raised to 0.45, and lightness
                        // about 0.50, so it becomes a mid blue. White (lightness 1) and black
                        // (lightness 0) yield zero chroma in FromHsl and stay white and black.
                        float lightness = sampled.GetBrightness();
                        float saturation = Math.Max(sampled.GetSaturation(), MinTintSaturation);

                        Color tinted = FromHsl(hue, saturation, lightness);
                        buffer[pixel] = tinted.B;
                        buffer[pixel + 1] = tinted.G;
                        buffer[pixel + 2] = tinted.R;
                    }
                }

                // Writes the edited bytes back while the bits are still locked, so UnlockBits
                // commits them to the bitmap.
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, bits.Scan0, buffer.Length);
            }
            finally
            {
                work.UnlockBits(bits);
            }

            return work;
        }

        /// <summary>
        /// HSL (hue 0..360°, saturation 0..1, lightness 0..1) to RGB; GDI lacks an HSL
        /// <see cref="Color"/> constructor.
        /// </summary>
        private static Color FromHsl(float hueDegrees, float saturation, float lightness)
        {
            // Zero saturation gives a gray from the clamped lightness alone; ApplyBlueTint never
            // reaches this branch because it floors saturation at 0.45.
            if (saturation <= 0f)
            {
                byte gray = (byte)Math.Round(Math.Min(Math.Max(lightness, 0f), 1f) * 255f);
                return Color.FromArgb(gray, gray, gray);
            }

            // Chroma peaks at lightness 0.5 and falls to 0 at both ends, and hueSector picks the
            // sixth of the wheel. Example: hue 210, S 1, L 0.5 gives chroma 1 and sector 3.5.
            // Secondary is then 1*(1-|1.5-1|)=0.5, so the fourth branch yields (0, 0.5, 1), and
            // match 0 makes RGB (0, 128, 255).
            float chroma = (1f - Math.Abs(2f * lightness - 1f)) * saturation;
            float hueSector = (hueDegrees % 360f) / 60f;
            float secondary = chroma * (1f - Math.Abs(hueSector % 2f - 1f));

            float red;
            float green;
            float blue;
            if (hueSector < 1f) { red = chroma; green = secondary; blue = 0f; }
            else if (hueSector < 2f) { red = secondary; green = chroma; blue = 0f; }
            else if (hueSector < 3f) { red = 0f; green = chroma; blue = secondary; }
            else if (hueSector < 4f) { red = 0f; green = secondary; blue = chroma; }
            else if (hueSector < 5f) { red = secondary; green = 0f; blue = chroma; }
            else { red = chroma; green = 0f; blue = secondary; }

            // Adding match to every channel makes (max+min)/2 equal chroma/2+match, which is
            // exactly the requested lightness.
            float match = lightness - chroma / 2f;
            byte r = ToByte(red + match);
            byte g = ToByte(green + match);
            byte b = ToByte(blue + match);
            return Color.FromArgb(r, g, b);
        }

        private static byte ToByte(float channel)
        {
            // Clamps float drift outside 0..1 before scaling; Math.Round's default sends midpoints
            // to the even value, so 127.5 becomes 128.
            return (byte)Math.Round(Math.Min(Math.Max(channel, 0f), 1f) * 255f);
        }

        /// <summary>
        /// Aspect-fit the whole glyph into a 90px box centred on a transparent 96px bitmap,
        /// using high-quality bicubic resampling to keep the antialiased edges.
        /// </summary>
        private static Bitmap ResizeForOffice(Image source)
        {
            // The 90px glyph box leaves at least a 3px transparent margin inside the 96px canvas.
            const int outputSize = 96;
            const int glyphSize = 90;

            // Uniform scale set by the tighter side; small sources are enlarged too. Example:
            // 300×200 gives min(0.3, 0.45)=0.3, so the glyph is drawn 90×60 at left 3, top 18.
            double scale = Math.Min(
                glyphSize / (double)source.Width,
                glyphSize / (double)source.Height);

            // The floor of 1 keeps very thin images visible; 1000×1 would otherwise round its
            // height to 0.
            int scaledWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int scaledHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            int left = (outputSize - scaledWidth) / 2;
            int top = (outputSize - scaledHeight) / 2;

            Bitmap output = new Bitmap(outputSize, outputSize, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(output))
            {
                graphics.Clear(Color.Transparent);
                // SourceOver blends partial alpha onto the cleared canvas, so antialiased edges
                // fade to transparency instead of to an opaque colour.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.DrawImage(
                    source,
                    new Rectangle(left, top, scaledWidth, scaledHeight),
                    0,
                    0,
                    source.Width,
                    source.Height,
                    GraphicsUnit.Pixel);
            }

            return output;
        }

        private static Bitmap Load(string fileName)
        {
            Assembly assembly = typeof(SuppliedIconProvider).Assembly;
            // Manifest resource names carry a dotted namespace prefix, so matching on "." plus the
            // file name finds the file in any folder. Matching ignores case, and the first match
            // in the returned order wins.
            string resourceName = assembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null) return null;

            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                // An image from Image.FromStream needs its stream for its whole lifetime, so it is
                // copied into a standalone Bitmap. Both temporaries are disposed; only the
                // normalized result escapes.
                using (Image image = Image.FromStream(stream))
                using (Bitmap original = new Bitmap(image))
                {
                    return NormalizeBackground(original);
                }
            }
        }

        /// <summary>
        /// Detect the dominant flat opaque border colour (if any), make pixels close to it
        /// transparent with a small fade band, and crop to the bounds of the remaining ink.
        /// </summary>
        private static Bitmap NormalizeBackground(Bitmap source)
        {
            int width = source.Width;
            int height = source.Height;
            // Empty images are cloned rather than scanned, so the caller still gets a separate
            // bitmap.
            if (width <= 0 || height <= 0) return (Bitmap)source.Clone();

            // Null means no dominant border colour; then only fully transparent padding is cropped
            // away.
            Color? backgroundColor = DetectFlatBackgroundColor(source, width, height);

            // Always yields a separate 32bppArgb bitmap to edit, leaving the original intact for
            // its using block to dispose.
            Bitmap work = source.PixelFormat == PixelFormat.Format32bppArgb
                ? (Bitmap)source.Clone()
                : ToArgb32(source);

            // Bounds start inverted (min at size, max at -1), so an image with no kept pixel is
            // detectable after the scan.
            int minX = width;
            int minY = height;
            int maxX = -1;
            int maxY = -1;

            BitmapData bits = work.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);
            try
            {
                int stride = bits.Stride;
                byte[] buffer = new byte[stride * height];
                System.Runtime.InteropServices.Marshal.Copy(bits.Scan0, buffer, 0, buffer.Length);

                // Pixels within a total RGB distance of 15 from the background are removed;
                // below 45 their alpha fades proportionally, so colour detail inside the icon is kept.
                const int hardRemove = 15;
                const int fadeEnd = 45;
                for (int y = 0; y < height; y++)
                {
                    int rowStart = y * stride;
                    for (int x = 0; x < width; x++)
                    {
                        int pixel = rowStart + x * 4;
                        byte alpha = buffer[pixel + 3];
                        // Already transparent pixels neither change nor widen the crop bounds.
                        if (alpha == 0) continue;

                        if (backgroundColor.HasValue)
                        {
                            byte b = buffer[pixel];
                            byte g = buffer[pixel + 1];
                            byte r = buffer[pixel + 2];
                            // Sum of absolute per-channel differences, ranging 0..765.
                            int distance = Math.Abs(r - backgroundColor.Value.R)
                                         + Math.Abs(g - backgroundColor.Value.G)
                                         + Math.Abs(b - backgroundColor.Value.B);
                            if (distance <= hardRemove)
                            {
                                buffer[pixel + 3] = 0;
                                continue;
                            }
                            if (distance < fadeEnd)
                            {
                                // Alpha scales linearly from 0 at distance 15 to full at 45.
                                // Example: on a white background, pixel (240,240,250) has distance
                                // 35 and keep (35-15)/30≈0.667, so alpha 255 becomes 170.
                                double keep = (distance - hardRemove) / (double)(fadeEnd - hardRemove);
                                buffer[pixel + 3] = (byte)Math.Round(alpha * keep);
                            }
                        }

                        // Every pixel that survives, faded ones included, widens the ink bounds.
                        if (x < minX) minX = x;
                        if (x > maxX) maxX = x;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }

                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, bits.Scan0, buffer.Length);
            }
            finally
            {
                work.UnlockBits(bits);
            }

            // No ink left: the full-size, fully transparent bitmap is returned uncropped.
            if (maxX < minX || maxY < minY) return work;

            // FromLTRB takes exclusive right and bottom edges, hence the +1 on the inclusive
            // maxima.
            Rectangle inkBounds = Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
            Bitmap cropped = work.Clone(inkBounds, PixelFormat.Format32bppArgb);
            // The working copy is disposed once the cropped region has been cloned out of it.
            work.Dispose();
            return cropped;
        }

        /// <summary>
        /// Counts exact colours around the four edges and returns the most frequent one when it
        /// covers at least 15% of the border samples, otherwise null.
        /// </summary>
        private static Color? DetectFlatBackgroundColor(Bitmap source, int width, int height)
        {
            var counts = new Dictionary<int, int>();
            int total = 0;

            void Sample(int x, int y)
            {
                Color color = source.GetPixel(x, y);
                // Only nearly opaque samples count, so an image with a transparent border yields
                // no background colour.
                if (color.A <= 200) return;
                // Packs RGB into a non-negative 24-bit key; alpha is dropped, so opacities above
                // 200 of one colour count together.
                int key = (color.R << 16) | (color.G << 8) | color.B;
                total++;
                counts.TryGetValue(key, out int existing);
                counts[key] = existing + 1;
            }

            // Each corner is visited by both loops and counted twice; a w×h image yields 2w+2h
            // samples.
            for (int x = 0; x < width; x++)
            {
                Sample(x, 0);
                Sample(x, height - 1);
            }
            for (int y = 0; y < height; y++)
            {
                Sample(0, y);
                Sample(width - 1, y);
            }

            if (total == 0) return null;

            // Keys are never negative, so -1 marks no winner; on a tie the entry enumerated first
            // keeps the lead.
            int dominantKey = -1;
            int dominantCount = 0;
            foreach (KeyValuePair<int, int> entry in counts)
            {
                if (entry.Value > dominantCount)
                {
                    dominantCount = entry.Value;
                    dominantKey = entry.Key;
                }
            }

            // The threshold counts every border sample, transparent ones included. Example: 32×32
            // gives 128 samples, so at least 20 must share the colour (20 ≥ 19.2).
            int borderSamples = (2 * width) + (2 * height);
            if (dominantKey < 0 || dominantCount < borderSamples * 0.15) return null;

            return Color.FromArgb(
                (dominantKey >> 16) & 0xFF,
                (dominantKey >> 8) & 0xFF,
                dominantKey & 0xFF);
        }

        /// <summary>
        /// Draws the image onto a new 32bppArgb canvas so it can be locked in that format.
        /// </summary>
        private static Bitmap ToArgb32(Bitmap source)
        {
            Bitmap converted = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(converted))
            {
                graphics.DrawImageUnscaled(source, 0, 0);
            }
            return converted;
        }
    }
}
