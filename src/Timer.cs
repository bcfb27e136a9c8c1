/*
 * Turns timer text into premultiplied ARGB bitmaps and shows them in a layered topmost window.
 * TimerRenderer draws a string in white, then PaintMask recolors it from its alpha and adds an
 * outline band grown by ExpandAlpha. TimerFrameCache keeps one rendered image per glyph or text
 * run and builds each line from those images. When the options carry Parts, it hands all work to
 * TimerPartsFrameCache, which lays out each visible part in its own style, lines up their
 * baselines and reuses line surfaces within a byte budget. TimerOverlay.Present copies a finished
 * bitmap into a DIB section and pushes it to the window with UpdateLayeredWindow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;

namespace InputStitch {
    /// <summary>
    /// Holds no state; every bitmap that Render returns belongs to the caller, who must dispose it.
    /// </summary>
    internal static class TimerRenderer {
        internal static Bitmap Render(TimerOptions source, string text) {
            // Works on a normalized clone so the caller's options stay as they were.
            TimerOptions options = source.Clone();
            options.Normalize();
            FontStyle style = (options.Bold ? FontStyle.Bold : FontStyle.Regular) |
                              (options.Italic ? FontStyle.Italic : FontStyle.Regular);
            using (Font font = CreateFont(options.FontFamily, options.FontSize, style))
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone()) {
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics measure = Graphics.FromImage(probe)) {
                    format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces |
                                          StringFormatFlags.NoClip;
                    // Only '\n' splits lines, and at most eight lines are measured or drawn; null
                    // text renders like an empty string.
                    string[] lines = (text ?? "").Split('\n');
                    int line_count = Math.Min(8, lines.Length);
                    // This is the line height at 96 DPI; each further line starts advance below
                    // the one before, never less than 1 pixel even when LineSpacing is negative.
                    float line_height = font.GetHeight(96f);
                    float advance = Math.Max(1f, line_height + options.LineSpacing);
                    // Width starts at 1 so that an empty line still gives a positive width.
                    float width = 1f;
                    for (int i = 0; i < line_count; i++)
                        width = Math.Max(width, MeasureLine(measure, lines[i], font, format, options.LetterSpacing));
                    // Padding leaves room for the outline and for glyph overhang: FontSize 20 with
                    // a 2.5 outline gives 3 + 5 + 2 = 10 pixels on every side.
                    int padding = (int)Math.Ceiling(options.Outline ? options.OutlineWidth : 0f) +
                                  (int)Math.Ceiling(options.FontSize * .25f) + 2;
                    // The size is clamped to 4096 by 2048; for example, three lines with height 24
                    // and advance 28 need 24 + 28*2 + 2*10 = 100 rows with that padding.
                    int bitmap_width = Math.Min(4096,
                        Math.Max(1, (int)Math.Ceiling(width) + padding * 2));
                    int bitmap_height = Math.Min(2048,
                        Math.Max(1, (int)Math.Ceiling(line_height + advance * (line_count - 1)) + padding * 2));
                    Bitmap bitmap = new Bitmap(bitmap_width, bitmap_height, PixelFormat.Format32bppPArgb);
                    try {
                        using (Graphics graphics = Graphics.FromImage(bitmap)) {
                            graphics.Clear(Color.Transparent);
                            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            // Text is drawn in opaque white because PaintMask reads only the alpha
                            // channel and supplies the real colors afterwards.
                            using (Brush white = new SolidBrush(Color.White))
                            for (int i = 0; i < line_count; i++)
                                DrawLine(graphics, lines[i], font, format, white,
                                         padding, padding + i * advance, options.LetterSpacing);
                        }
                        // Recoloring runs after the drawing Graphics is disposed, working on the
                        // finished glyph coverage.
                        PaintMask(bitmap, options);
                        return bitmap;
                    } catch {
                        bitmap.Dispose();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sizes are in pixels; when the named family throws ArgumentException, the generic
        /// sans-serif family is used with the same size and style.
        /// </summary>
        internal static Font CreateFont(string family, float size, FontStyle style) {
            try { return new Font(family, size, style, GraphicsUnit.Pixel); }
            catch (ArgumentException) {
                return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Must agree with DrawLine. With zero spacing the whole string is measured at once;
        /// otherwise each text element is measured on its own with spacing between elements, so
        /// combining marks and surrogate pairs stay together.
        /// </summary>
        internal static float MeasureLine(Graphics g, string text, Font font, StringFormat format, float spacing) {
            if (spacing == 0f)
                return g.MeasureString(text, font, int.MaxValue, format).Width;
            float result = 0f;
            int count = 0;
            System.Globalization.TextElementEnumerator e = StringInfo.GetTextElementEnumerator(text);
            while (e.MoveNext()) {
                result += g.MeasureString(e.GetTextElement(), font, int.MaxValue, format).Width + spacing;
                count++;
            }
            // The spacing after the last element is removed: widths 10 and 11 with spacing 2 give
            // 10+2+11+2-2 = 23. In this path the result is never below 1.
            return Math.Max(1f, result - (count > 0 ? spacing : 0f));
        }

        /// <summary>
        /// Draws elements one at a time and advances by the same width plus spacing that
        /// MeasureLine adds up, so a drawn line fills exactly its measured width.
        /// </summary>
        private static void DrawLine(Graphics g, string text, Font font, StringFormat format,
                                     Brush brush, float x, float y, float spacing) {
            if (spacing == 0f) {
                g.DrawString(text, font, brush, new PointF(x, y), format);
                return;
            }
            System.Globalization.TextElementEnumerator e = StringInfo.GetTextElementEnumerator(text);
            while (e.MoveNext()) {
                string element = e.GetTextElement();
                g.DrawString(element, font, brush, new PointF(x, y), format);
                x += g.MeasureString(element, font, int.MaxValue, format).Width + spacing;
            }
        }

        // Apply the crosshair-style premultiplied outline while preserving the
        // renderer's internal alpha as the glyph-only coverage.
        private static void PaintMask(Bitmap bitmap, TimerOptions o) {
            int width = bitmap.Width, height = bitmap.Height;
            BitmapData data = bitmap.LockBits(
                new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadWrite,
                PixelFormat.Format32bppPArgb);
            try {
                // The locked buffer is copied out whole, with rows stride bytes apart. In
                // premultiplied BGRA the fourth byte of each pixel is alpha, which becomes the
                // glyph coverage in fill.
                byte[] bytes = new byte[data.Stride * height];
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                byte[] fill = new byte[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        fill[y * width + x] = bytes[y * data.Stride + x * 4 + 3];

                // The outline radius rounds OutlineWidth up; with no outline, fill stands in for
                // the outline mask and band stays zero.
                int radius = o.Outline ? (int)Math.Ceiling(o.OutlineWidth) : 0;
                byte[] outline = radius == 0 ? fill : ExpandAlpha(fill, width, height, radius);
                Color fill_color = CrosshairOptions.ParseColor(o.Color, "#FFFFFF");
                Color outline_color = CrosshairOptions.ParseColor(o.OutlineColor, "#000000");
                for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) {
                    int index = y * width + x, offset = y * data.Stride + x * 4;
                    int f = fill[index];
                    // The outline shows only where the glyph does not already cover: f = 128 with
                    // outline 255 gives band = 255*127/255 = 127 and alpha 255. Since band is at
                    // most 255 - f, f + band never exceeds 255.
                    int band = radius == 0 ? 0 : outline[index] * (255 - f) / 255;
                    int alpha = f + band;
                    // Each channel is a premultiplied mix of fill and outline color, weighted by
                    // their coverages, and written in B, G, R, A byte order to match the locked
                    // format.
                    bytes[offset] = (byte)((fill_color.B * f + outline_color.B * band) / 255);
                    bytes[offset + 1] = (byte)((fill_color.G * f + outline_color.G * band) / 255);
                    bytes[offset + 2] = (byte)((fill_color.R * f + outline_color.R * band) / 255);
                    bytes[offset + 3] = (byte)alpha;
                }
                // The results are copied back before UnlockBits in the finally block commits them
                // to the bitmap.
                System.Runtime.InteropServices.Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            } finally { bitmap.UnlockBits(data); }
        }

        /// <summary>
        /// Dilates an alpha mask so that each output pixel is the maximum within a (2*radius+1)
        /// square around it. It does this as a horizontal pass into temporary followed by a
        /// vertical pass into output.
        /// </summary>
        private static byte[] ExpandAlpha(byte[] source, int width, int height, int radius) {
            byte[] temporary = new byte[source.Length], output = new byte[source.Length];
            // deque holds the indices of a sliding-window maximum, with values falling from start
            // to end. It is reset for each row or column, so it never needs more slots than the
            // longer side.
            int[] deque = new int[Math.Max(width, height)];
            for (int y = 0; y < height; y++) {
                int start = 0, end = 0, left = 0, right = 0;
                while (left < width) {
                    // Pushes indices up to left + radius, first dropping any values that are
                    // smaller or equal, since they can never again be the maximum.
                    while (right <= left + radius && right < width) {
                        while (end > start && source[y * width + deque[end - 1]] <= source[y * width + right]) end--;
                        deque[end++] = right++;
                    }
                    while (end > start && deque[start] < left - radius) start++;
                    temporary[y * width + left] = source[y * width + deque[start]];
                    left++;
                }
            }
            // Runs the same sliding maximum down each column of the horizontally expanded mask,
            // which completes the square window in time that does not depend on radius.
            for (int x = 0; x < width; x++) {
                int start = 0, end = 0, top = 0, bottom = 0;
                while (top < height) {
                    while (bottom <= top + radius && bottom < height) {
                        while (end > start && temporary[deque[end - 1] * width + x] <= temporary[bottom * width + x]) end--;
                        deque[end++] = bottom++;
                    }
                    while (end > start && deque[start] < top - radius) start++;
                    output[top * width + x] = temporary[deque[start] * width + x];
                    top++;
                }
            }
            return output;
        }
    }

    // Stable strings are rendered once and copied on every repaint. Clock
    // styles rasterize mutable text as individual glyph crops, preventing one
    // cache entry per displayed millisecond. The compound path serializes
    // variable-width glyphs into aligned lines; it is not a time-indexed cache.
    internal sealed class TimerFrameCache : IDisposable {
        private readonly TimerOptions options;
        private readonly System.Collections.Generic.Dictionary<string, Part> parts =
            new System.Collections.Generic.Dictionary<string, Part>(StringComparer.Ordinal);
        /// <summary>
        /// probe is only a 1x1 target for the measuring Graphics and is disposed with the cache.
        /// </summary>
        private readonly Bitmap probe = new Bitmap(1, 1);
        /// <summary>
        /// Set only when the options carry Parts; in that case font, measure and format stay null
        /// and calls are forwarded to it.
        /// </summary>
        private readonly TimerPartsFrameCache compound;
        private readonly Font font;
        private readonly Graphics measure;
        private readonly StringFormat format;
        /// <summary>
        /// When true, every text element becomes its own cached image; otherwise only digits do,
        /// and each run of other characters is cached as one image.
        /// </summary>
        private readonly bool perGlyph;
        private readonly int padding;
        private readonly float lineHeight, lineAdvance;
        /// <summary>
        /// Counts images in the part dictionary, or in the compound cache when one is in use.
        /// </summary>
        internal int CachedParts {
            get { return compound == null ? parts.Count : compound.CachedParts; }
        }
        internal TimerFrameCache(TimerOptions value) : this(value, false) {}
        internal TimerFrameCache(TimerOptions value, bool glyphLayout) {
            perGlyph = glyphLayout;
            options = value.Clone();
            options.Normalize();
            // Returning here skips creating any font or GDI objects, which is why Dispose checks
            // them for null.
            if (options.Parts != null) { compound = new TimerPartsFrameCache(options); return; }
            FontStyle style = (options.Bold ? FontStyle.Bold : FontStyle.Regular) |
                              (options.Italic ? FontStyle.Italic : FontStyle.Regular);
            font = TimerRenderer.CreateFont(options.FontFamily, options.FontSize, style);
            measure = Graphics.FromImage(probe);
            format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoClip;
            lineHeight = font.GetHeight(96f);
            lineAdvance = Math.Max(1f, lineHeight + options.LineSpacing);
            // Uses the same padding formula as TimerRenderer.Render, so frames built here get the
            // same margins as a directly rendered image.
            padding = (int)Math.Ceiling(options.Outline ? options.OutlineWidth : 0f) +
                      (int)Math.Ceiling(options.FontSize * .25f) + 2;
        }
        /// <summary>
        /// Each distinct string is rendered and measured once, and the dictionary keeps owning the
        /// image until Dispose.
        /// </summary>
        private Part Get(string text) {
            Part part;
            if (!parts.TryGetValue(text, out part)) {
                part = new Part {
                    Image = TimerRenderer.Render(options, text),
                    Advance = TimerRenderer.MeasureLine(measure, text, font, format, options.LetterSpacing)
                };
                parts.Add(text, part);
            }
            return part;
        }
        /// <summary>
        /// Splits a line into cached pieces. Without perGlyph, "Lap 12s" yields "Lap ", "1", "2"
        /// and "s", so changing digits reuse ten digit images while fixed labels stay whole.
        /// </summary>
        private System.Collections.Generic.List<Part> Line(string text) {
            var result = new System.Collections.Generic.List<Part>();
            int run_start = 0;
            if (perGlyph) {
                System.Globalization.TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(text);
                while (elements.MoveNext()) result.Add(Get(elements.GetTextElement()));
                return result;
            }
            for (int i = 0; i < text.Length; i++) {
                if (text[i] >= '0' && text[i] <= '9') {
                    if (i > run_start) result.Add(Get(text.Substring(run_start, i - run_start)));
                    result.Add(Get(text.Substring(i, 1)));
                    run_start = i + 1;
                }
            }
            if (run_start < text.Length) result.Add(Get(text.Substring(run_start)));
            return result;
        }
        /// <summary>
        /// Builds a frame from cached piece images; the returned bitmap is new and belongs to the
        /// caller, while the pieces stay in the cache.
        /// </summary>
        internal Bitmap Render(string text) {
            string[] lines = (text ?? "").Split('\n');
            int line_count = Math.Min(8, lines.Length);
            float width = 1f;
            List<Part>[] laid_out = new List<Part>[line_count];
            for (int i = 0; i < line_count; i++) {
                laid_out[i] = Line(lines[i]);
                float line_width = 0f;
                // Line width adds each piece's advance plus LetterSpacing and then drops the
                // trailing spacing, the same sum Measure uses.
                foreach (Part part in laid_out[i]) line_width += part.Advance + options.LetterSpacing;
                if (laid_out[i].Count > 0) line_width -= options.LetterSpacing;
                width = Math.Max(width, line_width);
            }
            // Uses the same clamps and padding as TimerRenderer.Render.
            int surface_width = Math.Min(4096,
                                         Math.Max(1, (int)Math.Ceiling(width) + padding * 2));
            int surface_height = Math.Min(2048,
                                          Math.Max(1, (int)Math.Ceiling(lineHeight + lineAdvance * (line_count - 1)) + padding * 2));
            Bitmap bitmap = new Bitmap(surface_width,
                                       surface_height, PixelFormat.Format32bppPArgb);
            try {
                using (Graphics graphics = Graphics.FromImage(bitmap)) {
                    graphics.Clear(Color.Transparent);
                    for (int i = 0; i < line_count; i++) {
                        // Drawing starts at x 0 and row i*lineAdvance because every piece image
                        // already carries its own padding, which puts the glyph at padding inside
                        // the surface.
                        float cursor = 0f;
                        foreach (Part part in laid_out[i]) {
                            // DrawImageUnscaled takes integer positions, so the fractional cursor
                            // is rounded for each piece.
                            graphics.DrawImageUnscaled(part.Image,
                                (int)Math.Round(cursor), (int)Math.Round(i * lineAdvance));
                            cursor += part.Advance + options.LetterSpacing;
                        }
                    }
                }
                return bitmap;
            } catch { bitmap.Dispose(); throw; }
        }
        /// <summary>
        /// Formats the elapsed time with these options, or lets the compound cache lay out its
        /// parts.
        /// </summary>
        internal Bitmap Render(TimeSpan elapsed) {
            return compound == null ? Render(TimerText.Format(elapsed, options)) : compound.Render(elapsed);
        }
        /// <summary>
        /// Gives the width of text laid out from the same pieces as Render, without padding; empty
        /// text gives 0.
        /// </summary>
        internal float Measure(string text) {
            float result = 0f;
            List<Part> glyphs = Line(text);
            foreach (Part part in glyphs) result += part.Advance + options.LetterSpacing;
            return Math.Max(0f, result - (glyphs.Count > 0 ? options.LetterSpacing : 0f));
        }
        /// <summary>
        /// The GDI objects are null-checked because the compound path never creates them; probe
        /// always exists.
        /// </summary>
        public void Dispose() {
            if (compound != null) compound.Dispose();
            foreach (Part part in parts.Values) part.Image.Dispose();
            parts.Clear();
            if (format != null) format.Dispose();
            if (measure != null) measure.Dispose();
            probe.Dispose();
            if (font != null) font.Dispose();
        }
        private sealed class Part { internal Bitmap Image; internal float Advance; }
    }

    // Measures one independently styled visual part without placing it.
    internal sealed class TimerPartMetrics {
        internal readonly TimerOptions Style;
        internal readonly int Padding;
        internal readonly float Baseline, Height;

        /// <summary>
        /// Style comes from the part's own style and is normalized, and Padding uses the same
        /// formula as the other renderers.
        /// </summary>
        internal TimerPartMetrics(TimerPart part) {
            Style = part.Style.ToOptions();
            Style.Normalize();
            Padding = (int)Math.Ceiling(Style.Outline ? Style.OutlineWidth : 0f) +
                      (int)Math.Ceiling(Style.FontSize * .25f) + 2;
            FontStyle font_style = (Style.Bold ? FontStyle.Bold : FontStyle.Regular) |
                                   (Style.Italic ? FontStyle.Italic : FontStyle.Regular);
            using (Font font = TimerRenderer.CreateFont(Style.FontFamily, Style.FontSize, font_style)) {
                FontStyle native_style = font.Style;
                // Baseline is the distance from the image top to the glyph baseline: padding plus
                // the pixel font size scaled by cell ascent over em height, for example 10 +
                // 20*1600/2000 = 26.
                Baseline = Padding + font.Size * font.FontFamily.GetCellAscent(native_style) /
                           font.FontFamily.GetEmHeight(native_style);
                // Height is the line height of a full piece image, including padding on both
                // sides.
                Height = font.GetHeight(96f) + Padding * 2;
            }
        }
    }

    /// <summary>
    /// Lays out a sequence of separately styled parts on up to eight shared lines and caches each
    /// part's rendered line surfaces.
    /// </summary>
    internal sealed class TimerPartsFrameCache : IDisposable {
        private readonly TimerOptions options;
        private readonly List<Entry> entries = new List<Entry>();
        private readonly int padding;
        private readonly float baseline, lineHeight, lineAdvance;
        /// <summary>
        /// Running total of the bytes held in cached line surfaces, compared against SurfaceLimit.
        /// </summary>
        private long surfaceBytes;
        internal int CachedParts {
            // Counts only the caches an entry owns, because parts with the same style share one
            // cache.
            get { int n = 0; foreach (Entry e in entries) if (e.OwnCache) n += e.Cache.CachedParts; return n; }
        }
        internal long CachedSurfaceBytes { get { return surfaceBytes; } }
        /// <summary>
        /// Budget for cached line surfaces in bytes, counted as width*height*4 per surface.
        /// </summary>
        private const long SurfaceLimit = 4194304L;
        internal TimerPartsFrameCache(TimerOptions source) {
            options = source.Clone(); options.Normalize();
            // If construction fails part-way, the entries already built are disposed before
            // rethrowing.
            try {
                foreach (TimerPart part in options.Parts) {
                    // Hidden parts get no entry and are never rendered.
                    if (!part.Visible) continue;
                    TimerPartMetrics metrics = new TimerPartMetrics(part);
                    Entry entry = new Entry { Part = part, Metrics = metrics };
                    // A part whose style matches an earlier one reuses that entry's glyph cache;
                    // only the first entry owns and disposes it.
                    foreach (Entry existing in entries)
                        if (existing.Part.Style.Same(part.Style)) { entry.Cache = existing.Cache; break; }
                    if (entry.Cache == null) { entry.Cache = new TimerFrameCache(metrics.Style, true); entry.OwnCache = true; }
                    entries.Add(entry);
                    // Below full opacity, a color matrix scales each pixel's alpha by Opacity/100,
                    // so 40 gives 0.4.
                    if (part.Style.Opacity < 100) {
                        entry.Alpha = new ImageAttributes();
                        ColorMatrix matrix = new ColorMatrix();
                        matrix.Matrix33 = part.Style.Opacity / 100f;
                        entry.Alpha.SetColorMatrix(matrix);
                    }
                    // The frame uses the largest padding and baseline of all parts so that every
                    // part can sit on one common baseline.
                    padding = Math.Max(padding, metrics.Padding);
                    baseline = Math.Max(baseline, metrics.Baseline);
                }
                // The line height must cover each part placed on that baseline: baselines 26 and
                // 14 with heights 38 and 22 give max(38, 26-14+22 = 34) = 38.
                foreach (Entry e in entries) lineHeight = Math.Max(lineHeight,
                    baseline - e.Metrics.Baseline + e.Metrics.Height);
                lineAdvance = Math.Max(1f, lineHeight + options.LineSpacing);
            } catch { Dispose(); throw; }
        }
        private sealed class Surface {
            internal string Text; internal Bitmap Image; internal float Advance;
            internal long Bytes { get { return (long)Image.Width * Image.Height * 4; } }
        }
        /// <summary>
        /// Returns the surface for one line of one part. It reuses the surface while the text is
        /// unchanged; otherwise it frees the old one, subtracts its bytes and renders a new one.
        /// </summary>
        private Surface Line(Entry entry, int index, string text, out bool temporary) {
            Surface cached = entry.Lines[index];
            if (cached != null && cached.Text == text) { temporary = false; return cached; }
            if (cached != null) { surfaceBytes -= cached.Bytes; cached.Image.Dispose(); entry.Lines[index] = null; }
            Surface surface = new Surface { Text = text, Image = entry.Cache.Render(text), Advance = entry.Cache.Measure(text) };
            // A surface that would push the total past SurfaceLimit is returned as temporary and
            // not stored; the caller must dispose it after drawing.
            temporary = surfaceBytes + surface.Bytes > SurfaceLimit;
            if (!temporary) { entry.Lines[index] = surface; surfaceBytes += surface.Bytes; }
            return surface;
        }
        internal Bitmap Render(TimeSpan elapsed) {
            var sprites = new List<Sprite>();
            float width = 0f, natural_width = 1f;
            int line_count = 0;
            try {
                foreach (Entry entry in entries) {
                    // Each part's text is placed after the previous part on the current line, and
                    // a '\n' inside a part starts the next line for all the parts that follow.
                    string[] lines = TimerText.FormatPart(elapsed, entry.Part, options.Parts).Split('\n');
                    // Layout stops at eight lines. line never exceeds line_count, so it stays
                    // within each entry's eight Lines slots.
                    for (int line = 0; line < lines.Length && line_count < 8; line++) {
                        if (line > 0) {
                            natural_width = Math.Max(natural_width, width);
                            width = 0f; line_count++;
                            if (line_count == 8) break;
                        }
                        // Empty pieces are skipped, and so is anything that would start beyond the
                        // 4096-wide or 2048-high clamp, so no surface is rendered that cannot
                        // appear.
                        if (lines[line].Length == 0 ||
                            width >= 4096f ||
                            line_count * lineAdvance >= 2048f) continue;
                        bool temporary;
                        Surface image = Line(entry, line, lines[line], out temporary);
                        // X shifts by the difference between the frame padding and this part's
                        // padding, and Y moves this part's baseline onto the shared baseline.
                        sprites.Add(new Sprite { Image = image.Image, Temporary = temporary, Entry = entry,
                            X = width + padding - entry.Metrics.Padding,
                            Y = line_count * lineAdvance + baseline - entry.Metrics.Baseline });
                        // The part's own LetterSpacing separates it from whatever follows on the
                        // line.
                        width += image.Advance + entry.Part.Style.LetterSpacing;
                        natural_width = Math.Max(natural_width, width);
                    }
                }
                // The height adds no padding because lineHeight already includes each part's
                // padding; the width adds padding on both sides.
                Bitmap bitmap = new Bitmap(Math.Min(4096,
                    Math.Max(1, (int)Math.Ceiling(natural_width) + padding * 2)),
                    Math.Min(2048,
                    Math.Max(1, (int)Math.Ceiling(lineHeight + lineAdvance * Math.Min(7, line_count)))),
                    PixelFormat.Format32bppPArgb);
                try {
                    using (Graphics target = Graphics.FromImage(bitmap)) {
                        target.Clear(Color.Transparent);
                        foreach (Sprite sprite in sprites) {
                            int x = (int)Math.Round(sprite.X), y = (int)Math.Round(sprite.Y);
                            // Parts at full opacity are copied directly, and the others are drawn
                            // through their ImageAttributes so their alpha is scaled.
                            if (sprite.Entry.Alpha == null) target.DrawImageUnscaled(sprite.Image, x, y);
                            else target.DrawImage(sprite.Image, new Rectangle(x, y,
                                sprite.Image.Width, sprite.Image.Height), 0, 0,
                                sprite.Image.Width, sprite.Image.Height,
                                GraphicsUnit.Pixel, sprite.Entry.Alpha);
                        }
                    }
                    return bitmap;
                } catch { bitmap.Dispose(); throw; }
            } finally { foreach (Sprite sprite in sprites) if (sprite.Temporary) sprite.Image.Dispose(); }
        }
        /// <summary>
        /// One placed line surface, together with the entry whose opacity applies to it.
        /// </summary>
        private sealed class Sprite { internal Bitmap Image; internal Entry Entry; internal float X, Y; internal bool Temporary; }
        public void Dispose() {
            foreach (Entry entry in entries) entry.Dispose();
            entries.Clear(); surfaceBytes = 0;
        }
        private sealed class Entry : IDisposable {
            internal TimerPart Part;
            internal TimerPartMetrics Metrics;
            internal TimerFrameCache Cache;
            internal ImageAttributes Alpha;
            internal bool OwnCache;
            /// <summary>
            /// Holds one cached surface per output line index; the surfaces are disposed with the
            /// entry.
            /// </summary>
            internal readonly Surface[] Lines = new Surface[8];
            public void Dispose() {
                foreach (Surface surface in Lines) if (surface != null) surface.Image.Dispose();
                if (OwnCache) Cache.Dispose();
                if (Alpha != null) Alpha.Dispose();
            }
        }
    }

    // Dedicated timer window: a layered, click-through, non-activating
    // NativeWindow that does not take keyboard focus or foreground status.
    internal sealed class TimerOverlay : NativeWindow, IDisposable {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(
            IntPtr dc, ref BitmapHeader header, uint usage, out IntPtr pixels,
            IntPtr section, uint offset);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr window, IntPtr destination, ref NativePoint position,
            ref NativeSize size, IntPtr source, ref NativePoint origin,
            int key, ref Blend blend, int flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after,
            int x, int y, int width, int height, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr window, int command);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr window);

        /// <summary>
        /// Creates the window once at 1x1; Present sets the real size and position on every frame.
        /// </summary>
        internal TimerOverlay() {
            CreateHandle(new CreateParams {
                Caption = "InputStitch Timer",
                Style = unchecked((int)0x80000000), // WS_POPUP
                ExStyle = 0x00080020 | 0x00000080 | 0x08000000,
                Width = 1, Height = 1
            });
        }

        /// <summary>
        /// False before the handle exists and after it has been destroyed.
        /// </summary>
        internal bool Visible { get { return Handle != IntPtr.Zero && IsWindowVisible(Handle); } }

        /// <summary>
        /// Hit tests and mouse activation are answered here rather than by default handling, and
        /// WM_DPICHANGED is answered with zero without being passed on.
        /// </summary>
        protected override void WndProc(ref Message message) {
            const int WM_NCHITTEST = 0x0084, WM_MOUSEACTIVATE = 0x0021;
            const int WM_DPICHANGED = 0x02E0;
            if (message.Msg == WM_NCHITTEST) { message.Result = new IntPtr(-1); return; }
            if (message.Msg == WM_MOUSEACTIVATE) { message.Result = new IntPtr(3); return; }
            if (message.Msg == WM_DPICHANGED) { message.Result = IntPtr.Zero; return; }
            base.WndProc(ref message);
        }

        private struct NativePoint { internal int X, Y; internal NativePoint(int x, int y) { X = x; Y = y; } }
        /// <summary>
        /// Lays out the fields of a 40-byte bitmap info header; Present fills in only the size,
        /// dimensions, planes and bit count.
        /// </summary>
        private struct BitmapHeader {
            internal uint Size; internal int Width, Height;
            internal ushort Planes, Bits;
            internal uint Compression, ImageSize;
            internal int XResolution, YResolution;
            internal uint ColorsUsed, ColorsImportant;
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
        private struct Blend {
            internal byte Operation, Flags, Alpha, Format;
        }
        private struct NativeSize { internal int Width, Height; }

        /// <summary>
        /// Staging copy between the GDI+ bitmap and the DIB section, reallocated only when the
        /// frame's byte count changes.
        /// </summary>
        private byte[] pixelBuffer;
        internal void Present(Bitmap bitmap, Point location, int opacity) {
            NativePoint position = new NativePoint(location.X, location.Y);
            NativePoint origin = new NativePoint(0, 0);
            NativeSize size = new NativeSize { Width = bitmap.Width, Height = bitmap.Height };
            Blend blend = new Blend {
                Alpha = (byte)((opacity * 255 + 50) / 100),
                Format = 1 // AC_SRC_ALPHA
            };
            IntPtr screen = GetDC(IntPtr.Zero), memory = IntPtr.Zero,
                   section = IntPtr.Zero, old = IntPtr.Zero;
            try {
                memory = CreateCompatibleDC(screen);
                BitmapHeader header = new BitmapHeader {
                    Size = 40, Width = bitmap.Width, Height = -bitmap.Height,
                    Planes = 1, Bits = 32
                };
                section = CreateDIBSection(memory, ref header, 0, out IntPtr pixels, IntPtr.Zero, 0);
                if (section == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(
                    "Timer alpha surface allocation failed.");
                BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try {
                    // With 32-bit pixels a row is width*4 bytes, so one block copy covers the
                    // whole image.
                    int byte_count = bitmap.Width * bitmap.Height * 4;
                    if (pixelBuffer == null || pixelBuffer.Length != byte_count)
                        pixelBuffer = new byte[byte_count];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixelBuffer, 0, byte_count);
                    System.Runtime.InteropServices.Marshal.Copy(pixelBuffer, 0, pixels, byte_count);
                } finally { bitmap.UnlockBits(data); }
                // The DIB is selected into the memory DC so that the layered-window update can
                // read it; the previous object is kept so it can be restored.
                old = SelectObject(memory, section);
                if (!UpdateLayeredWindow(Handle, screen, ref position, ref size,
                                         memory, ref origin, 0, ref blend, 0x00000002))
                    throw new System.ComponentModel.Win32Exception(
                        System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
                        "Timer overlay rendering failed.");
                // Reapplies topmost z-order and position after each update.
                SetWindowPos(Handle, new IntPtr(-1), location.X, location.Y,
                             bitmap.Width, bitmap.Height, 0x00000010 | 0x00000040);
            } finally {
                // Cleanup runs in order: the DIB is deselected before it is deleted, then the
                // memory DC is deleted and the screen DC released, each only for handles that were
                // actually obtained.
                if (old != IntPtr.Zero) SelectObject(memory, old);
                if (section != IntPtr.Zero) DeleteObject(section);
                if (memory != IntPtr.Zero) DeleteDC(memory);
                if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>
        /// Reasserts topmost z-order without moving, resizing or activating the window, and leaves
        /// a hidden window alone.
        /// </summary>
        internal void KeepOnTop() {
            if (!Visible) return;
            SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0,
                         0x0002 | 0x0001 | 0x0010); // NOMOVE NOSIZE NOACTIVATE
        }

        /// <summary>
        /// Hides the window but keeps its handle.
        /// </summary>
        internal void Hide() {
            if (Handle != IntPtr.Zero) ShowWindow(Handle, 0);
        }

        public void Dispose() {
            // Mono's X11 driver takes every window it destroys for a control's, which a bare
            // NativeWindow is not, and throws; there the window is hidden and its handle released.
            if (Handle != IntPtr.Zero) {
                try { DestroyHandle(); } catch (InvalidCastException) { Hide(); ReleaseHandle(); }
            }
            pixelBuffer = null;
        }
    }
}
