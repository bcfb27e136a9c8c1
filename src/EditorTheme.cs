using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// The editor's look: a light canvas, white cards with thin borders, one blue accent, and
    /// light-blue selection. The painted controls (EditorKeyPreview, EditorTabs, EditorButton,
    /// EditorSection and the rest) read their colours here; Apply brings the stock controls of a
    /// form into the same look.
    /// </summary>
    internal static class EditorTheme
    {
        internal static readonly Color Accent = Color.FromArgb(37, 99, 235);
        internal static readonly Color Canvas = Color.FromArgb(244, 247, 251);
        internal static readonly Color Ink = Color.FromArgb(30, 41, 59);
        internal static readonly Color Muted = Color.FromArgb(100, 116, 139);
        internal static readonly Color Selection = Color.FromArgb(232, 240, 254);
        /// <summary>Borders of cards, buttons and grids.</summary>
        internal static readonly Color Line = Color.FromArgb(203, 213, 225);
        private static readonly Color Danger = Color.FromArgb(220, 38, 38);

        /// <summary>
        /// A new font each call, because every form owns and disposes its own. Where the Windows
        /// UI font is missing, GDI+ falls back to the system's sans-serif face.
        /// </summary>
        internal static Font BodyFont()
        {
            return new Font("Microsoft YaHei UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Themes the whole control tree under root. It may run again, after a language change
        /// for example: it only sets colours and styles, so a second pass changes nothing.
        /// Colours a caller set itself are kept; only controls still showing the system
        /// defaults are recoloured.
        /// </summary>
        internal static void Apply(Control root)
        {
            // Labels, check boxes and the other text controls inherit the form's colours.
            if (root is Form && root.ForeColor == SystemColors.ControlText)
            {
                root.ForeColor = Ink;
            }
            if (root is Form && root.BackColor == SystemColors.Control)
            {
                root.BackColor = Canvas;
            }
            foreach (Control child in root.Controls)
            {
                Style(child);
                Apply(child);
            }
        }

        private static void Style(Control control)
        {
            Button button = control as Button;
            if (button is EditorButton)
            {
                // These paint themselves; a System style would hand painting back to Windows.
                if (button.FlatStyle == FlatStyle.System) button.FlatStyle = FlatStyle.Flat;
            }
            else if (button != null && button.FlatStyle != FlatStyle.Flat)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Line;
                button.FlatAppearance.MouseOverBackColor = Selection;
                button.BackColor = Color.White;
                button.UseVisualStyleBackColor = false;
            }
            else if (control is TabPage && ((TabPage)control).UseVisualStyleBackColor)
            {
                control.BackColor = Color.White;
                ((TabPage)control).UseVisualStyleBackColor = false;
            }
            else if (control is DataGridView)
            {
                DataGridView grid = (DataGridView)control;
                grid.BackgroundColor = Color.White;
                grid.GridColor = Line;
                grid.EnableHeadersVisualStyles = false;
                grid.ColumnHeadersDefaultCellStyle.BackColor = Canvas;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = Muted;
                grid.DefaultCellStyle.ForeColor = Ink;
                grid.DefaultCellStyle.SelectionBackColor = Selection;
                grid.DefaultCellStyle.SelectionForeColor = Ink;
            }
        }

        /// <summary>
        /// The look of the one button a window is about: filled with the accent, white text.
        /// danger fills it red instead, for a button that now stops what it started (the main
        /// window's run button while its macro runs).
        /// </summary>
        internal static void Primary(Button button, bool danger)
        {
            Color fill = danger ? Danger : Accent;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = fill;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = fill;
            button.FlatAppearance.MouseOverBackColor = Blend(fill, Color.White, 0.15f);
            button.Invalidate();
        }

        /// <summary>
        /// A rounded rectangle path; the radius is cut to half the shorter side so small bounds
        /// still give a closed shape. The caller disposes the path.
        /// </summary>
        internal static GraphicsPath Rounded(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Themes a drop-down menu: the form's font, white items and the selection colour under
        /// the pointer.
        /// </summary>
        internal static void Menu(ToolStrip menu, Font font)
        {
            menu.Font = font;
            menu.BackColor = Color.White;
            menu.ForeColor = Ink;
            menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
        }

        /// <summary>
        /// Mixes amount (0 to 1) of other into color; painted controls use it for hover and
        /// pressed shades of whatever BackColor they carry.
        /// </summary>
        internal static Color Blend(Color color, Color other, float amount)
        {
            return Color.FromArgb(
                (int)(color.R + (other.R - color.R) * amount),
                (int)(color.G + (other.G - color.G) * amount),
                (int)(color.B + (other.B - color.B) * amount));
        }

        /// <summary>
        /// The colour behind a painted control's rounded corners: the first opaque BackColor
        /// from control up through its parents.
        /// </summary>
        internal static Color Surface(Control control)
        {
            for (Control current = control; current != null; current = current.Parent)
            {
                if (current.BackColor.A == 255) return current.BackColor;
            }
            return Canvas;
        }

        private sealed class MenuColors : ProfessionalColorTable
        {
            public override Color MenuItemSelected { get { return Selection; } }
            public override Color MenuItemSelectedGradientBegin { get { return Selection; } }
            public override Color MenuItemSelectedGradientEnd { get { return Selection; } }
            public override Color MenuItemBorder { get { return Selection; } }
            public override Color MenuBorder { get { return Line; } }
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.White; } }
            public override Color ImageMarginGradientMiddle { get { return Color.White; } }
            public override Color ImageMarginGradientEnd { get { return Color.White; } }
            public override Color SeparatorDark { get { return Line; } }
        }
    }
}
