/*
 * Holds crosshair settings that XmlSerializer reads and writes, and turns them into a small
 * transparent bitmap. CrosshairOptions keeps the raw values plus the static helpers Limit,
 * ParseColor and Hex, which Normalize uses to clamp every integer field, rewrite both colors in
 * one form and drop an unusable hotkey. CrosshairRenderer.Render clones the options, normalizes
 * the copy, builds a GraphicsPath for the chosen style and paints it with an outline and a fill.
 * Center finds the screen pixel where the bitmap's middle belongs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace InputStitch
{
    [Serializable]
    public sealed class CrosshairOptions
    {
        public bool Enabled = false;
        public bool Visible = true;
        /// <summary>
        /// The XML Style element never holds CornerCutSquare: that style is written as Ring, and
        /// the real style goes in StyleVariant, so a reader that ignores StyleVariant gets Ring.
        /// </summary>
        [XmlElement("Style")]
        public CrosshairStyle SerializedStyle
        {
            get
            {
                return Style == CrosshairStyle.CornerCutSquare
                    ? CrosshairStyle.Ring
                    : Style;
            }
            // While cornerCutVariant is true, any value written here becomes CornerCutSquare. So
            // the result is the same whichever of the Style and StyleVariant elements is read
            // first.
            set
            {
                Style = cornerCutVariant
                    ? CrosshairStyle.CornerCutSquare
                    : value;
            }
        }
        /// <summary>
        /// The style the code uses. It reaches XML only through SerializedStyle and StyleVariant.
        /// </summary>
        [XmlIgnore]
        public CrosshairStyle Style = CrosshairStyle.CrossDot;
        /// <summary>
        /// Private, so XmlSerializer does not write it. It only remembers that a StyleVariant of
        /// CornerCutSquare was read, and MemberwiseClone copies it into clones.
        /// </summary>
        private bool cornerCutVariant;
        public string StyleVariant
        {
            get
            {
                return Style == CrosshairStyle.CornerCutSquare
                    ? "CornerCutSquare"
                    : "";
            }
            set
            {
                // Any other string clears the flag but leaves Style as it is.
                cornerCutVariant = value == "CornerCutSquare";
                if (cornerCutVariant) Style = CrosshairStyle.CornerCutSquare;
            }
        }
        /// <summary>
        /// XmlSerializer calls this ShouldSerialize method and omits the StyleVariant element when
        /// it returns false.
        /// </summary>
        public bool ShouldSerializeStyleVariant()
        {
            return Style == CrosshairStyle.CornerCutSquare;
        }
        public int Size = 24;
        public int LineWidth = 2;
        public int Gap = 4;
        public int DotSize = 4;
        public bool Outline = true;
        public int OutlineWidth = 1;
        public int OffsetX = 0;
        public int OffsetY = 0;
        public string Color = "#00FF65";
        public string OutlineColor = "#000000";
        public int Opacity = 100;
        public string MonitorDevice = "";
        /// <summary>
        /// A null hotkey is written as a nil element and read back as null, not replaced by the
        /// default Ctrl+Alt hotkey.
        /// </summary>
        [XmlElement(IsNullable = true)]
        public TriggerSpec Hotkey = new TriggerSpec { Ctrl = true, Alt = true, VirtualKey = 0x79 };

        /// <summary>
        /// Shallow copy plus its own Hotkey, so normalizing or editing the copy's hotkey leaves
        /// this instance untouched.
        /// </summary>
        public CrosshairOptions Clone()
        {
            var copy = (CrosshairOptions)MemberwiseClone();
            copy.Hotkey = Hotkey == null ? null : Hotkey.Clone();
            return copy;
        }

        /// <summary>
        /// Clamps into min..max, for example Limit(250, 1, 200) gives 200. If min is greater than
        /// max, the result is min.
        /// </summary>
        internal static int Limit(int value, int min, int max)
        { return Math.Max(min, Math.Min(max, value)); }

        /// <summary>
        /// Accepts only the form #RRGGBB. Anything else, null included, uses fallback, which must
        /// itself be valid because int.Parse throws otherwise. Alpha is always 255, so "#00FF65"
        /// gives R 0, G 255, B 101.
        /// </summary>
        internal static Color ParseColor(string value, string fallback)
        {
            int argb;
            if (value == null || value.Length != 7 || value[0] != '#' ||
                !int.TryParse(value.Substring(1), NumberStyles.HexNumber,
                              CultureInfo.InvariantCulture, out argb))
                argb = int.Parse(fallback.Substring(1), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture);
            return System.Drawing.Color.FromArgb(255, (argb >> 16) & 255,
                                  (argb >> 8) & 255, argb & 255);
        }

        /// <summary>
        /// Drops alpha and writes six uppercase hex digits, so "#00ff65" comes back as "#00FF65".
        /// </summary>
        internal static string Hex(Color value)
        { return "#" + (value.ToArgb() & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Mutates this instance in place. Enum.IsDefined catches numeric styles that have no named
        /// value.
        /// </summary>
        internal void Normalize()
        {
            if (!Enum.IsDefined(typeof(CrosshairStyle), Style))
                Style = CrosshairStyle.CrossDot;
            Size = Limit(Size, 1, 200);
            LineWidth = Limit(LineWidth, 1, 30);
            Gap = Limit(Gap, 0, 100);
            DotSize = Limit(DotSize, 1, 50);
            OutlineWidth = Limit(OutlineWidth, 1, 12);
            Opacity = Limit(Opacity, 0, 100);
            OffsetX = Limit(OffsetX, -16384, 16384);
            OffsetY = Limit(OffsetY, -16384, 16384);
            MonitorDevice = MonitorDevice ?? "";
            Color = Hex(ParseColor(Color, "#00FF65"));
            OutlineColor = Hex(ParseColor(OutlineColor, "#000000"));
            if (Hotkey != null)
            {
                // The hotkey is removed unless it is a keyboard key in 1..0xFE that
                // ModifierSafetyPolicy.IsModifierVirtualKey does not report as a modifier.
                if (Hotkey.Kind != InputKind.Keyboard || Hotkey.VirtualKey < 1 ||
                    Hotkey.VirtualKey > 0xFE || ModifierSafetyPolicy.IsModifierVirtualKey(Hotkey.VirtualKey))
                    Hotkey = null;
            }
        }
    }

    internal static class CrosshairRenderer
    {
        /// <summary>
        /// Screen middle plus offset, clamped to the screen's last pixel. For a 1920-wide screen at
        /// 0, OffsetX 2000 gives 960+2000=2960, clamped to 1919.
        /// </summary>
        internal static Point Center(Rectangle screen, CrosshairOptions options)
        {
            return new Point(
                CrosshairOptions.Limit(screen.Left + screen.Width / 2 + options.OffsetX,
                                   screen.Left, screen.Right - 1),
                CrosshairOptions.Limit(screen.Top + screen.Height / 2 + options.OffsetY,
                                   screen.Top, screen.Bottom - 1));
        }

        /// <summary>
        /// The caller owns and must dispose the returned bitmap. The source options are never
        /// modified.
        /// </summary>
        internal static Bitmap Render(CrosshairOptions source)
        {
            var o = source.Clone();
            o.Normalize();
            // Leaves room for the largest part, the outline on both sides and a margin. Defaults
            // give 24+2+8=34, made odd to 35 so one pixel sits exactly at the center.
            var side = Math.Max(o.Size, Math.Max(o.DotSize, o.LineWidth))
                       + o.OutlineWidth * 2 + 8;
            if (side % 2 == 0) side += 1;
            var bmp = new Bitmap(side, side, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            using (var path = new System.Drawing.Drawing2D.GraphicsPath(
                       System.Drawing.Drawing2D.FillMode.Winding))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Integer division, so 35 gives 17, the middle pixel index.
                float center = side / 2;
                var outerRadius = o.Size / 2f;
                // Bars are never wider than the shape. The gap radius stays below outerRadius, so
                // each arm keeps at least one pixel: defaults give a radius of 2 and arms 10 long.
                var width = Math.Min(o.LineWidth, o.Size);
                var innerRadius = Math.Min(o.Gap / 2f, Math.Max(0, outerRadius - 1));
                if (o.Style == CrosshairStyle.Dot)
                    path.AddEllipse(center - outerRadius, center - outerRadius,
                                    o.Size, o.Size);
                else if (o.Style == CrosshairStyle.Square)
                    path.AddRectangle(new RectangleF(center - outerRadius, center - outerRadius,
                                                     o.Size, o.Size));
                else if (o.Style == CrosshairStyle.Ring || o.Style == CrosshairStyle.RingDot)
                {
                    // Alternate fill makes the inner ellipse a hole. With the defaults it is
                    // 24-4=20 wide, and if it would be 0 or less the ring stays a solid disc.
                    path.FillMode = System.Drawing.Drawing2D.FillMode.Alternate;
                    path.AddEllipse(center - outerRadius, center - outerRadius, o.Size, o.Size);
                    var inner = o.Size - width * 2f;
                    if (inner > 0) path.AddEllipse(center - inner / 2f, center - inner / 2f,
                                                   inner, inner);
                }
                else if (o.Style == CrosshairStyle.CornerCutSquare)
                {
                    // Four edge bars, each shortened by cut at both ends so the corners are open.
                    // Defaults give a cut of min(4, 11)=4 and bars 16 long.
                    var cut = Math.Min(o.Gap, Math.Max(0, (o.Size - width) / 2f));
                    var segment = o.Size - cut * 2f;
                    path.AddRectangle(new RectangleF(
                        center - outerRadius + cut, center - outerRadius, segment, width));
                    path.AddRectangle(new RectangleF(
                        center - outerRadius + cut, center + outerRadius - width, segment, width));
                    path.AddRectangle(new RectangleF(
                        center - outerRadius, center - outerRadius + cut, width, segment));
                    path.AddRectangle(new RectangleF(
                        center + outerRadius - width, center - outerRadius + cut, width, segment));
                }
                else
                {
                    // Diagonal rotates the whole drawing 45 degrees about the center, then draws
                    // the same cross.
                    if (o.Style == CrosshairStyle.Diagonal)
                        g.TranslateTransform(center, center);
                    if (o.Style == CrosshairStyle.Diagonal)
                    { g.RotateTransform(45); g.TranslateTransform(-center, -center); }
                    // Left and right arms stop innerRadius from the center, leaving a gap of
                    // 2*innerRadius.
                    path.AddRectangle(new RectangleF(center - outerRadius, center - width / 2f,
                                                     outerRadius - innerRadius, width));
                    path.AddRectangle(new RectangleF(center + innerRadius, center - width / 2f,
                                                     outerRadius - innerRadius, width));
                    // TShape omits only the top arm.
                    if (o.Style != CrosshairStyle.TShape)
                        path.AddRectangle(new RectangleF(center - width / 2f, center - outerRadius,
                                                         width, outerRadius - innerRadius));
                    path.AddRectangle(new RectangleF(center - width / 2f, center + innerRadius,
                                                     width, outerRadius - innerRadius));
                }
                // The dot joins the cross path. Winding fill lets it and the arms fill as one
                // shape where they overlap.
                if (o.Style == CrosshairStyle.CrossDot)
                    path.AddEllipse(center - o.DotSize / 2f, center - o.DotSize / 2f,
                                    o.DotSize, o.DotSize);
                Paint(g, path, o);
                if (o.Style == CrosshairStyle.RingDot)
                {
                    // The center dot is a separate shape and must survive the hollow ring path.
                    using (var centerPath = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        centerPath.AddEllipse(center - o.DotSize / 2f, center - o.DotSize / 2f,
                                              o.DotSize, o.DotSize);
                        Paint(g, centerPath, o);
                    }
                }
            }
            return bmp;
        }
        /// <summary>
        /// The pen is twice OutlineWidth and centered on the edge. The fill then covers its inner
        /// half, so an outline OutlineWidth wide shows outside the shape.
        /// </summary>
        private static void Paint(Graphics g, System.Drawing.Drawing2D.GraphicsPath path,
                                  CrosshairOptions o)
        {
            if (o.Outline)
                using (var pen = new Pen(CrosshairOptions.ParseColor(o.OutlineColor, "#000000"),
                                         o.OutlineWidth * 2f))
                {
                    pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                    g.DrawPath(pen, path);
                }
            using (Brush brush = new SolidBrush(CrosshairOptions.ParseColor(o.Color, "#00FF65")))
                g.FillPath(brush, path);
        }
    }
}
