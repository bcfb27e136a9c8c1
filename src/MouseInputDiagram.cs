using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace InputStitch {
internal sealed class MouseInputDiagram : Panel {
    // Callout targets in photo coordinates; forward/X2 sits above back/X1.
    private static readonly Dictionary<InputKind, PointF> anchors = new Dictionary<InputKind, PointF> {
        { InputKind.MouseLeft, new PointF(151, 73) }, { InputKind.MouseRight, new PointF(226, 59) },
        { InputKind.MouseMiddle, new PointF(186, 72) }, { InputKind.WheelUp, new PointF(182, 57) },
        { InputKind.WheelDown, new PointF(190, 88) }, { InputKind.MouseX2, new PointF(138, 122) },
        { InputKind.MouseX1, new PointF(151, 159) }
    };
    private readonly Dictionary<Button, RectangleF> positions = new Dictionary<Button, RectangleF>();
    private readonly HashSet<InputKind> selectedKinds = new HashSet<InputKind>();
    /// <summary>
    /// The photo is built once per process on first paint and shared by all instances. Lazy caches
    /// a failed load, so a missing resource throws again on every later paint.
    /// </summary>
    private static readonly Lazy<Bitmap> mousePhoto = new Lazy<Bitmap>(LoadPhoto);
    internal event Action<InputKind> InputSelected;

    /// <summary>
    /// This relies on MouseLeft through WheelDown being declared contiguously in InputKind, with no
    /// other kinds between them.
    /// </summary>
    internal static bool IsMouse(InputKind kind) { return kind >= InputKind.MouseLeft && kind <= InputKind.WheelDown; }
    internal MouseInputDiagram() {
        DoubleBuffered = true; BackColor = Color.White; MinimumSize = new Size(300, 270);
        // Photo is the original 170×255 image. Proportional overlay keeps every
        // button aligned with its real side/top button without bitmap distortion.
        Add(InputKind.MouseLeft, "左键", "Left", 0, 40, 96, 32);
        Add(InputKind.MouseRight, "右键", "Right", 260, 40, 98, 32);
        Add(InputKind.MouseMiddle, "中键", "Middle", 260, 100, 98, 32);
        Add(InputKind.WheelUp, "滚轮向上", "Wheel ↑", 260, 142, 98, 32);
        Add(InputKind.WheelDown, "滚轮向下", "Wheel ↓", 260, 184, 98, 32);
        Add(InputKind.MouseX1, "后退侧键 X1", "Back X1", 0, 186, 112, 32);
        Add(InputKind.MouseX2, "前进侧键 X2", "Forward X2", 0, 142, 112, 32);
        AccessibleName = VirtualKeyboardDialog.TextFor("鼠标按键图", "Mouse button diagram");
    }

    private void Add(InputKind kind, string zh, string en, float x, float y, float w, float h) {
        Button button = new EditorButton { CompactText = true, Text = VirtualKeyboardDialog.TextFor(zh, en), Tag = kind, Margin = Padding.Empty, TabStop = true };
        button.AccessibleName = InputNames.FormatInput(new InputSpec { Kind = kind });
        button.Click += delegate {
            // The handler is copied to a local so an unsubscribe between the check and the call
            // cannot null it.
            Action<InputKind> handler = InputSelected;
            if (handler != null) handler(kind);
        };
        positions.Add(button, new RectangleF(x, y, w, h));
        Controls.Add(button);
    }

    internal void SetSelection(InputKind? kind) {
        SelectedKind = kind;
        selectedKinds.Clear();
        if (kind.HasValue) selectedKinds.Add(kind.Value);
        RefreshSelection();
    }

    internal void SetSelections(IList<InputSpec> inputs) {
        SelectedKind = null;
        selectedKinds.Clear();
        foreach (InputSpec input in inputs) {
            if (!IsMouse(input.Kind)) continue;
            selectedKinds.Add(input.Kind);
            // SelectedKind becomes the first mouse input in list order. Non-mouse inputs are
            // skipped.
            if (!SelectedKind.HasValue) SelectedKind = input.Kind;
        }
        RefreshSelection();
    }

    internal InputKind? SelectedKind;

    private void RefreshSelection() {
        foreach (Button button in positions.Keys) {
            bool selected = selectedKinds.Contains((InputKind)button.Tag);
            button.BackColor = selected ? EditorTheme.Selection : Color.White;
            button.ForeColor = selected ? EditorTheme.Accent : EditorTheme.Ink;
            button.AccessibleDescription = VirtualKeyboardDialog.TextFor(selected ? "已选中" : "点击选择", selected ? "Selected" : "Click to select");
        }
        Invalidate();
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        if (positions == null) return;
        // scaleY never exceeds scaleX, so buttons never stretch taller than wide. For example,
        // 720×300 gives scaleX 2 and scaleY 1.
        float scaleX = ClientSize.Width / 360f, scaleY = Math.Min(ClientSize.Height / 300f, scaleX);
        foreach (KeyValuePair<Button, RectangleF> item in positions) {
            RectangleF p = item.Value;
            // Height never drops below the font height plus 8, so the caption still fits when the
            // panel is short.
            item.Key.Bounds = Rectangle.Round(new RectangleF(p.X * scaleX, p.Y * scaleY, p.Width * scaleX, Math.Max(p.Height * scaleY, item.Key.Font.Height + 8)));
        }
    }

    private static Bitmap LoadPhoto() {
        Assembly assembly = typeof(MouseInputDiagram).Assembly;
        using (Stream colorStream = assembly.GetManifestResourceStream("InputStitch.Assets.mouse-color.jpg"))
        using (Stream maskStream = assembly.GetManifestResourceStream("InputStitch.Assets.mouse-alpha.png")) {
            if (colorStream == null || maskStream == null) throw new InvalidOperationException("Mouse artwork was not embedded.");
            using (Bitmap color = new Bitmap(colorStream), mask = new Bitmap(maskStream)) {
                // 32bpp ARGB gives each pixel an alpha byte. Drawing the JPEG copies its colours
                // in.
                Bitmap transparentMouse = new Bitmap(color.Width, color.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics graphics = Graphics.FromImage(transparentMouse)) graphics.DrawImage(color, new Rectangle(0, 0, color.Width, color.Height), 0, 0, color.Width, color.Height, GraphicsUnit.Pixel);
                var bits = transparentMouse.LockBits(new Rectangle(0, 0, transparentMouse.Width, transparentMouse.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try {
                    // Only Width*4 bytes per row are copied. Stride may include padding, so each
                    // row starts at Scan0 + y*Stride.
                    byte[] row = new byte[transparentMouse.Width * 4];
                    for (int y = 0; y < transparentMouse.Height; y++) {
                        IntPtr rowPointer = IntPtr.Add(bits.Scan0, y * bits.Stride);
                        Marshal.Copy(rowPointer, row, 0, row.Length);
                        // Byte 3 of each pixel is alpha in this format's in-memory BGRA order, and
                        // the mask's red channel becomes the opacity. The mask must be at least as
                        // large as the colour image.
                        for (int x = 0; x < transparentMouse.Width; x++) row[x * 4 + 3] = mask.GetPixel(x, y).R;
                        Marshal.Copy(row, 0, rowPointer, row.Length);
                    }
                } finally {
                    transparentMouse.UnlockBits(bits);
                }
                return transparentMouse;
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        Bitmap photo = mousePhoto.Value;
        g.DrawImage(photo, GetPhotoBounds(), new RectangleF(0, 0, photo.Width, photo.Height), GraphicsUnit.Pixel);
        Callout(g, InputKind.MouseLeft); Callout(g, InputKind.MouseRight);
        // Middle and both wheel directions point at the same spot, so only one callout is drawn.
        // Wheel up wins over wheel down, and middle is shown otherwise.
        if (selectedKinds.Contains(InputKind.WheelUp)) Callout(g, InputKind.WheelUp); else if (selectedKinds.Contains(InputKind.WheelDown)) Callout(g, InputKind.WheelDown); else Callout(g, InputKind.MouseMiddle);
        Callout(g, InputKind.MouseX2); Callout(g, InputKind.MouseX1);
    }
    private RectangleF GetPhotoBounds() {
        // scale equals scaleY because scaleY is capped at scaleX. The (scaleX - scale) * 85 term
        // re-centres the narrower photo, since 85 is half its 170 width. For example, 720×300
        // gives x 285 and width 170, a centre of 370, the same centre as at full scale 2.
        float scaleX = ClientSize.Width / 360f, scaleY = Math.Min(ClientSize.Height / 300f, scaleX), scale = Math.Min(scaleX, scaleY);
        return new RectangleF(100 * scaleX + (scaleX - scale) * 85, 20 * scaleY, 170 * scale, 255 * scale);
    }
    private PointF GetCalloutTarget(InputKind kind) {
        RectangleF photo = GetPhotoBounds();
        PointF a = anchors[kind];
        // Anchors use the design space where the photo spans x 100–270 and y 20–275. For example,
        // MouseLeft (151, 73) lands 30% across and about 21% down.
        return new PointF(photo.X + (a.X - 100) / 170 * photo.Width, photo.Y + (a.Y - 20) / 255 * photo.Height);
    }
    private void Callout(Graphics graphics, InputKind kind) {
        RectangleF photo = GetPhotoBounds(); PointF target = GetCalloutTarget(kind);
        foreach (Button button in positions.Keys) if ((InputKind)button.Tag == kind) {
            // The line starts on the button edge facing the photo: the right edge for buttons left
            // of it, the left edge otherwise.
            PointF source = new PointF(button.Left < photo.Left ? button.Right : button.Left, button.Top + button.Height / 2f);
            bool selected = selectedKinds.Contains(kind);
            using (Pen pen = new Pen(selected ? EditorTheme.Accent : Color.FromArgb(173, 185, 203), selected ? 1.5f : 0.8f)) { graphics.DrawLine(pen, source, target); if (selected) graphics.DrawEllipse(pen, target.X - 5, target.Y - 5, 10, 10); }
            return;
        }
    }
    private InputKind? Hit(Point point) {
        RectangleF photo = GetPhotoBounds();
        // This avoids dividing by zero when the panel has no client area.
        if (photo.Width <= 0 || photo.Height <= 0) return null;
        // This is the inverse of GetCalloutTarget, mapping a client point back into design
        // coordinates.
        PointF p = new PointF(100 + (point.X - photo.Left) / photo.Width * 170, 20 + (point.Y - photo.Top) / photo.Height * 255);
        // The zones overlap, so this order matters: the side keys and middle win over left and
        // right. The wheel kinds have no zone here.
        if (new RectangleF(128, 104, 25, 36).Contains(p)) return InputKind.MouseX2;
        if (new RectangleF(140, 142, 24, 40).Contains(p)) return InputKind.MouseX1;
        if (new RectangleF(172, 49, 26, 53).Contains(p)) return InputKind.MouseMiddle;
        if (new RectangleF(130, 45, 45, 90).Contains(p)) return InputKind.MouseLeft;
        if (new RectangleF(202, 45, 52, 105).Contains(p)) return InputKind.MouseRight;
        return null;
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Cursor = Hit(e.Location).HasValue ? Cursors.Hand : Cursors.Default; }
    protected override void OnMouseClick(MouseEventArgs e) {
        base.OnMouseClick(e);
        InputKind? input = Hit(e.Location);
        Action<InputKind> handler = InputSelected;
        if (e.Button == MouseButtons.Left && input.HasValue && handler != null) handler(input.Value);
    }
}
}
