/*
 * Supplies the WinForms controls and static helpers that the editor dialogs are built from. A key
 * preview draws its Text on a rounded card, a combo box sizes itself to its labels and to its
 * table cell, a panel wraps its children into rows and writes its height into the parent table
 * row, and owner-drawn tabs and a checked list get taller rows. EditorDialogs rescales a dialog
 * from 96-DPI sizes when it is shown, rebuilds a form into a three-row shell of intro, body and
 * actions, and sizes group boxes to their first child. Most scale factors are the font's pixel
 * height divided by its height at 96 DPI, and UpdateFiles wraps the file copy, replace and move
 * steps in virtual methods.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace InputStitch
{
    /// <summary>
    /// Draws the control's Text in a large bold font on a rounded, accent-outlined card, with a
    /// localized caption under the card.
    /// </summary>
    internal sealed class EditorKeyPreview : Control
    {
        internal EditorKeyPreview()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }
        internal Rectangle KeyBounds
        {
            get
            {
                // The ratio of the font's height at the current DPI to its height at 96 DPI; at
                // 144 DPI this is 1.5.
                float scale = Font.GetHeight() / Font.GetHeight(96);
                // The card is 80 scaled px tall, but no taller than the control leaves after three
                // font lines, and at least 20 px; e.g. scale 1.5, control height 200 and font
                // height 15 give min(120, 155) = 120.
                int height = Math.Max(20, Math.Min((int)(80 * scale), Height - (Font.Height * 3)));
                int width;
                Rectangle bounds;
                using (var font = new Font(Font.FontFamily, Font.Size + 8, FontStyle.Bold))
                {
                    // The width fits the text in a font 8 points larger plus 28 scaled px of
                    // padding, and is never below the height, so short labels give a square card.
                    // It is capped at the control width minus 32 scaled px, and that cap is never
                    // under 20.
                    width = Math.Min(Math.Max(height, TextRenderer.MeasureText(Text, font).Width + (int)(28 * scale)), Math.Max(20, Width - (int)(32 * scale)));
                    // The card is centred horizontally. Vertically, the block of card, two caption
                    // lines and 16 scaled px is centred, with its top clamped at zero.
                    bounds = new Rectangle((Width - width) / 2, Math.Max(0, (Height - height - Font.Height * 2 - (int)(16 * scale)) / 2), width, height);
                }
                return bounds;
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Uses the same KeyBounds rectangle as any layout code that reads it, so the card that
            // is painted matches the one that is measured.
            Rectangle card = KeyBounds;
            using (GraphicsPath path = EditorTheme.Rounded(card, 12))
            using (Brush brush = new SolidBrush(EditorTheme.Selection))
            using (Pen pen = new Pen(EditorTheme.Accent, 2))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
            using (var font = new Font(Font.FontFamily, Font.Size + 8, FontStyle.Bold))
            {
                // The text is inset 8 px left and right and 4 px top and bottom and is ellipsized
                // if it still overflows; NoPrefix keeps ampersands literal.
                TextRenderer.DrawText(e.Graphics, Text, font, Rectangle.Inflate(card, -8, -4), EditorTheme.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            // The caption is chosen by Localizer.IsEnglish and placed one font line below the
            // card, in a box two lines tall that wraps.
            TextRenderer.DrawText(e.Graphics, Localizer.IsEnglish ? "Selected input" : "\u5f53\u524d\u6267\u884c\u6309\u952e", Font, new Rectangle(4, card.Bottom + Font.Height, Width - 8, Font.Height * 2), EditorTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }
    }
    /// <summary>
    /// In DropDownList style with CompactWidth set, narrows itself to its widest label within
    /// scaled limits and its table cell width, and widens the drop-down so full labels show. It
    /// adds a tooltip when the selected text is cut off and redraws the selected text on print
    /// messages.
    /// </summary>
    internal sealed class EditorChoice : ComboBox
    {
        /// <summary>
        /// Reentrancy guard: the Width, Dock and AutoSize writes inside FitWidth raise size and
        /// layout events that call FitWidth again.
        /// </summary>
        private bool busy;
        internal bool CompactWidth = true;
        private ToolTip uiToolTip;
        private Control hookedParent;
        /// <summary>
        /// Per-index label cache, with the font and selected text it was measured with;
        /// MeasureLabels remeasures only the labels that changed unless the font or the item count
        /// changed.
        /// </summary>
        private string[] measuredItems;
        private int[] measuredWidths;
        private Font measuredFont;
        private string measuredText;
        private int selectedTextWidth;
        /// <summary>
        /// Cache for LayoutScale, keyed on the Font object and its pixel height.
        /// </summary>
        private Font scaleFont;
        private float scaleHeight;
        private float measuredScale;
        private string tooltipText;
        private float LayoutScale()
        {
            // Recomputed only for a new Font object or a DPI change, seen as a new pixel height
            // of the font (Mono's controls have no DeviceDpi).
            if (!ReferenceEquals(scaleFont, Font) || scaleHeight != Font.GetHeight())
            {
                scaleFont = Font;
                scaleHeight = Font.GetHeight();
                // Takes the larger of the DPI ratio and the font size over 10.5 pt, so a larger
                // font also widens the limits; a 12-pt font at 96 DPI gives max(1, 1.14) ≈ 1.14.
                measuredScale = Math.Max(Font.GetHeight() / Font.GetHeight(96), Font.Size / 10.5f);
            }
            return measuredScale;
        }
        /// <summary>
        /// Returns the larger of the widest item label and the current Text width, in pixels. Fonts
        /// are compared with Equals, so an equal new Font object reuses the cached widths. A change
        /// in item count reallocates both arrays and remeasures every entry.
        /// </summary>
        private int MeasureLabels()
        {
            bool rebuild = measuredFont == null || !measuredFont.Equals(Font);
            if (measuredItems == null || measuredItems.Length != Items.Count)
            {
                measuredItems = new string[Items.Count];
                measuredWidths = new int[Items.Count];
                rebuild = true;
            }
            int rawWidth = 0;
            for (int index = 0; index < Items.Count; index++)
            {
                string label = GetItemText(Items[index]);
                if (rebuild || label != measuredItems[index])
                {
                    measuredItems[index] = label;
                    measuredWidths[index] = TextRenderer.MeasureText(label, Font).Width;
                }
                rawWidth = Math.Max(rawWidth, measuredWidths[index]);
            }
            if (rebuild || measuredText != Text)
            {
                measuredText = Text;
                selectedTextWidth = TextRenderer.MeasureText(Text, Font).Width;
            }
            measuredFont = Font;
            return Math.Max(rawWidth, selectedTextWidth);
        }
        /// <summary>
        /// Does nothing unless CompactWidth is set, the style is DropDownList and no fit is already
        /// running.
        /// </summary>
        internal void FitWidth()
        {
            if (!CompactWidth || busy || DropDownStyle != ComboBoxStyle.DropDownList)
            {
                return;
            }
            busy = true;
            try
            {
                float scale = LayoutScale();
                int rawWidth = MeasureLabels();
                // The width is the widest label plus the system scroll bar width plus 14 scaled
                // px, clamped to 112–320 scaled px; at scale 1, a 150-px label with a 17-px scroll
                // bar gives 181.
                int compact = Math.Max((int)(112 * scale), Math.Min((int)(320 * scale), rawWidth + SystemInformation.VerticalScrollBarWidth + (int)(14 * scale)));
                TableLayoutPanel table = Parent as TableLayoutPanel;
                if (table != null)
                {
                    // Sums the widths of the columns the box spans; a negative column makes the
                    // loop end at once, leaving the sum at zero.
                    int column = table.GetColumn(this), span = table.GetColumnSpan(this), available = 0;
                    int[] widths = table.GetColumnWidths();
                    for (int i = column; i >= 0 && i < Math.Min(widths.Length, column + span); i++)
                    {
                        available += widths[i];
                    }
                    // The cell caps the width only when it is wider than the margins plus 40
                    // scaled px, so a table whose columns are still unsized cannot collapse the
                    // box.
                    if (available > Margin.Horizontal + 40 * scale)
                    {
                        compact = Math.Min(compact, available - Margin.Horizontal);
                    }
                }
                // Fill docking would override the width set below, so docking is cleared and the
                // box is anchored to the left of its cell.
                Dock = DockStyle.None;
                Anchor = AnchorStyles.Left;
                AutoSize = true;
                if (Width != compact) Width = compact;
                // The drop-down is never narrower than the box and gets 24 unscaled px beyond the
                // label plus the scroll bar width.
                int dropDown = Math.Max(compact, rawWidth + SystemInformation.VerticalScrollBarWidth + 24);
                if (DropDownWidth != dropDown) DropDownWidth = dropDown;
                // AccessibleDescription mirrors the full selected text, so it is still exposed
                // when the visible text is shortened.
                if (AccessibleDescription != Text) AccessibleDescription = Text;
                // The text counts as shortened when its width plus the scroll bar width plus 6
                // exceeds the box. The ToolTip is created only then and is kept afterwards; its
                // text is set to empty when the text fits again, and tooltipText stops repeated
                // SetToolTip calls.
                bool shortened = selectedTextWidth + SystemInformation.VerticalScrollBarWidth + 6 > compact;
                if (shortened && uiToolTip == null) uiToolTip = new ToolTip();
                string tooltip = shortened ? Text : string.Empty;
                if (uiToolTip != null && tooltipText != tooltip)
                {
                    uiToolTip.SetToolTip(this, tooltip);
                    tooltipText = tooltip;
                }
            }
            finally
            {
                busy = false;
            }
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            FitWidth();
        }
        public override Size GetPreferredSize(Size proposedSize)
        {
            // The height never drops below the current Height. The width uses FitWidth's formula
            // without the table cap and is never below MinimumSize.Width.
            Size size = base.GetPreferredSize(proposedSize);
            size.Height = Math.Max(size.Height, Height);
            if (CompactWidth && DropDownStyle == ComboBoxStyle.DropDownList)
            {
                float scale = LayoutScale();
                int rawWidth = MeasureLabels();
                size.Width = Math.Max(MinimumSize.Width, Math.Max((int)(112 * scale), Math.Min((int)(320 * scale), rawWidth + SystemInformation.VerticalScrollBarWidth + (int)(14 * scale))));
            }
            return size;
        }
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            // Owner-drawn fixed rows follow the font height plus 6, with a floor of 22 px.
            if (DrawMode == DrawMode.OwnerDrawFixed) ItemHeight = Math.Max(22, Font.Height + 6);
            FitWidth();
        }
        protected override void OnDropDown(EventArgs e)
        {
            // Recomputed each time the list opens, even when CompactWidth is off. It is limited to
            // the screen's working-area width minus 32, which replaces FitWidth's uncapped value.
            int requested = Math.Max(Width, MeasureLabels() + SystemInformation.VerticalScrollBarWidth + 24);
            DropDownWidth = Math.Min(Screen.FromControl(this).WorkingArea.Width - 32, requested);
            base.OnDropDown(e);
        }
        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            FitWidth();
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitWidth();
        }
        /// <summary>
        /// Layout of the parent can change the cell width, so the box refits.
        /// </summary>
        private void Parent_Layout(object sender, LayoutEventArgs e)
        {
            FitWidth();
        }
        protected override void OnParentChanged(EventArgs e)
        {
            // Moves the Layout subscription from the old parent to the new one; Dispose also
            // removes it, so the parent's event no longer references this control.
            if (hookedParent != null) hookedParent.Layout -= Parent_Layout;
            base.OnParentChanged(e);
            hookedParent = Parent;
            if (hookedParent != null) hookedParent.Layout += Parent_Layout;
            FitWidth();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (hookedParent != null)
                {
                    hookedParent.Layout -= Parent_Layout;
                    hookedParent = null;
                }
                if (uiToolTip != null)
                {
                    uiToolTip.Dispose();
                    uiToolTip = null;
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// For the two print messages, the default handler paints into the device context passed in
        /// WParam first. The selected item's text is then drawn over the text area, in theme ink,
        /// or in GrayText when disabled. Nothing is drawn if the control is hidden, has no DC or no
        /// selection, or is not a drop-down list.
        /// </summary>
        protected override void WndProc(ref Message message)
        {
            base.WndProc(ref message);
            const int wmPrint = 791, wmPrintClient = 792;
            if ((message.Msg != wmPrint && message.Msg != wmPrintClient) || message.WParam == IntPtr.Zero || !Visible || DropDownStyle != ComboBoxStyle.DropDownList || SelectedIndex < 0)
            {
                return;
            }
            using (Graphics graphics = Graphics.FromHdc(message.WParam))
            {
                // Starts 4 px from the left and 3 px from the top and bottom, and ends 4 px before
                // the right-hand strip that is as wide as a scroll bar.
                Rectangle textBounds = new Rectangle(4, 3, Math.Max(0, Width - SystemInformation.VerticalScrollBarWidth - 8), Height - 6);
                Rectangle visibleBounds = ClientRectangle;
                // Intersects the client area with every ancestor's client area, mapped into this
                // control's coordinates, so the redraw stays inside the part of the box that is
                // actually visible.
                for (Control current = Parent; current != null; current = current.Parent)
                {
                    visibleBounds.Intersect(RectangleToClient(current.RectangleToScreen(current.ClientRectangle)));
                }
                if (visibleBounds.IsEmpty)
                {
                    return;
                }
                graphics.SetClip(visibleBounds);
                using (Brush brush = new SolidBrush(Enabled ? SystemColors.Window : SystemColors.Control))
                {
                    graphics.FillRectangle(brush, textBounds);
                }
                TextRenderer.DrawText(graphics, GetItemText(SelectedItem), Font, textBounds, Enabled ? EditorTheme.Ink : SystemColors.GrayText, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
            }
        }
    }
    /// <summary>
    /// Wraps its children left to right into rows and writes the resulting height into its own
    /// RowStyle in the parent TableLayoutPanel.
    /// </summary>
    internal sealed class EditorFieldFlow : Panel
    {
        /// <summary>
        /// Set while a deferred ancestor relayout is posted, so several height changes in one pass
        /// post only one.
        /// </summary>
        private bool layoutQueued;
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            QueueParentLayout();
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Wrapping depends on the width, so any size change lays the children out again.
            PerformLayout();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            TableLayoutPanel table = Parent as TableLayoutPanel;
            // Without a sized table parent and a RowStyle for its row, the method returns before
            // placing any children.
            if (table == null || table.ClientSize.Width <= 0)
            {
                return;
            }
            int row = table.GetRow(this);
            if (row < 0 || row >= table.RowStyles.Count)
            {
                return;
            }
            int left = Padding.Left, top = Padding.Top, rowHeight = 0;
            foreach (Control child in Controls)
            {
                // AutoSize children use their unconstrained preferred size; other children keep
                // their current size.
                Size preferred = child.AutoSize ? child.GetPreferredSize(Size.Empty) : child.Size;
                // Wraps only a child that is not first in its row, so an oversized child still
                // gets a row to itself. With width 300, no padding and 120-px children with 4-px
                // margins, the lefts go 0, then 128, and the third child wraps because 256 + 128 >
                // 300.
                if (left > Padding.Left && left + preferred.Width + child.Margin.Horizontal > ClientSize.Width - Padding.Right)
                {
                    left = Padding.Left;
                    top += rowHeight;
                    rowHeight = 0;
                }
                child.Bounds = new Rectangle(left + child.Margin.Left, top + child.Margin.Top, preferred.Width, preferred.Height);
                left += preferred.Width + child.Margin.Horizontal;
                rowHeight = Math.Max(rowHeight, preferred.Height + child.Margin.Vertical);
            }
            // The height includes the panel's padding and its own vertical margin. It is written
            // only when it changes, and then the ancestors are asked to relayout.
            int rowHeightWithPadding = top + rowHeight + Padding.Bottom + Margin.Vertical;
            if (table.RowStyles[row].Height != rowHeightWithPadding)
            {
                table.RowStyles[row].Height = rowHeightWithPadding;
                QueueParentLayout();
            }
        }
        /// <summary>
        /// Uses BeginInvoke, so the ancestors' layouts run after the current pass instead of
        /// re-entering it. Nothing is queued before a handle exists; OnHandleCreated queues the
        /// first pass. Every ancestor up to the top is laid out in turn.
        /// </summary>
        private void QueueParentLayout()
        {
            if (!IsHandleCreated || layoutQueued)
            {
                return;
            }
            layoutQueued = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                layoutQueued = false;
                for (Control current = Parent; current != null; current = current.Parent)
                {
                    current.PerformLayout();
                }
            }));
        }
    }
    internal static class EditorDialogs
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr parameter, string text);
        internal static void Hint(TextBox input, string text)
        {
            // Also exposed as the accessible description, so the hint text reaches accessibility
            // clients.
            input.AccessibleDescription = text;
            // Window state set through a message is lost when the native handle is recreated, so
            // the message is sent again on every HandleCreated, and sent at once when a handle
            // already exists.
            input.HandleCreated += delegate
            {
                SendMessage(input.Handle, 5377, new IntPtr(1), text);
            };
            if (input.IsHandleCreated)
            {
                SendMessage(input.Handle, 5377, new IntPtr(1), text);
            }
        }
        internal static string T(string zh, string en)
        {
            // Returns en when Localizer.IsEnglish is true, and zh otherwise.
            return Localizer.IsEnglish ? en : zh;
        }
        internal static void PrepareWindow(Form form)
        {
            // The client and minimum sizes are captured when the method is called and scaled
            // later, in Shown.
            Size client = form.ClientSize;
            Size minimum = form.MinimumSize;
            form.Shown += delegate
            {
                if (form.Owner != null)
                {
                    // A dialog with an owner takes the owner's icon.
                    form.Icon = form.Owner.Icon;
                }
                // The font-height DPI ratio; at 144 DPI it is 1.5, so a captured 400×300 client
                // becomes 600×450.
                float ratio = form.Font.GetHeight() / form.Font.GetHeight(96);
                Size scaled = new Size((int)Math.Ceiling(client.Width * ratio), (int)Math.Ceiling(client.Height * ratio));
                // A dialog is constructed from 96-DPI designer coordinates.
                // Only real runtime scaling should resize the visual tree.
                if (form.ClientSize != client && form.ClientSize != scaled) return;
                Rectangle work = Screen.FromControl(form).WorkingArea;
                // The minimum size is scaled the same way but kept 24 px smaller than the screen's
                // working area in each dimension.
                form.MinimumSize = new Size(Math.Min((int)Math.Ceiling(minimum.Width * ratio), work.Width - 24), Math.Min((int)Math.Ceiling(minimum.Height * ratio), work.Height - 24));
                form.ClientSize = scaled;
                // Unless the position is manual, the form is shrunk to fit the working area and
                // centred on its owner, or on the working area when it has none, then clamped to
                // stay 12 px inside it.
                if (form.StartPosition != FormStartPosition.Manual)
                {
                    form.Size = new Size(Math.Min(form.Width, work.Width - 24), Math.Min(form.Height, work.Height - 24));
                    Rectangle host = form.Owner == null ? work : form.Owner.Bounds;
                    form.Location = new Point(
                        Math.Max(work.Left + 12, Math.Min(work.Right - form.Width - 12, host.Left + (host.Width - form.Width) / 2)),
                        Math.Max(work.Top + 12, Math.Min(work.Bottom - form.Height - 12, host.Top + (host.Height - form.Height) / 2)));
                }
            };
        }
        internal static void Frame(Form form, Control body, Control actions, string description, Control oldIntro)
        {
            // Layout is suspended for the whole rebuild and resumed with an immediate layout, even
            // if FrameCore throws.
            form.SuspendLayout();
            try { FrameCore(form, body, actions, description, oldIntro); }
            finally { form.ResumeLayout(true); }
        }
        private static void FrameCore(Form form, Control body, Control actions, string description, Control oldIntro)
        {
            // The old intro is removed from its parent, which must not be null, and disposed.
            if (oldIntro != null)
            {
                oldIntro.Parent.Controls.Remove(oldIntro);
                oldIntro.Dispose();
            }
            TableLayoutPanel outerActions = actions.Parent as TableLayoutPanel;
            if (outerActions != null)
            {
                // The row the actions leave in their old table is set to zero height, so the empty
                // row takes no space.
                int actionRow = outerActions.GetRow(actions);
                if (actionRow >= 0 && actionRow < outerActions.RowStyles.Count)
                {
                    outerActions.RowStyles[actionRow] = new RowStyle(SizeType.Absolute, 0);
                }
            }
            if (actions.Parent != null) actions.Parent.Controls.Remove(actions);
            if (body.Parent != null) body.Parent.Controls.Remove(body);
            // The shell's rows are an auto-sized intro, a body that takes all the remaining
            // height, and auto-sized actions.
            TableLayoutPanel shell = new TableLayoutPanel {
                Name = "dialogShell",
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14, 10, 14, 10)
            };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.Controls.Add(new EditorIntro { AutoSize = true, Dock = DockStyle.Top, Text = form.Text, Description = description, Margin = new Padding(0) }, 0, 0);
            body.Dock = DockStyle.Fill;
            body.Margin = new Padding(0);
            shell.Controls.Add(body, 0, 1);
            actions.Dock = DockStyle.Fill;
            actions.Margin = new Padding(0);
            actions.Padding = new Padding(0, 8, 0, 0);
            // The actions row is at least 40 px tall, with 8 px of space above the buttons.
            actions.MinimumSize = new Size(0, 40);
            shell.Controls.Add(actions, 0, 2);
            // The form stops scrolling; the fill-docked shell gives the body whatever height is
            // left.
            form.AutoScroll = false;
            form.Controls.Add(shell);
            EditorTheme.Apply(form);
            // Only an AcceptButton that is a Button gets the primary style.
            Button accept = form.AcceptButton as Button;
            if (accept != null)
            {
                EditorTheme.Primary(accept, false);
            }
        }
        /// <summary>
        /// Depth first, each descendant is resumed after its own children, with an immediate
        /// layout; root itself is not resumed.
        /// </summary>
        internal static void ResumeChildLayouts(Control root)
        {
            foreach (Control child in root.Controls)
            {
                ResumeChildLayouts(child);
                child.ResumeLayout(true);
            }
        }
        internal static EditorSection Section(string title)
        {
            // The section is docked to the top; its height is set by FitSection, not by AutoSize.
            EditorSection section = new EditorSection
            {
                Text = title,
                Dock = DockStyle.Top,
                Padding = new Padding(12, 18, 12, 10),
                Margin = new Padding(0, 0, 0, 8)
            };
            FitSection(section);
            return section;
        }
        /// <summary>
        /// On each Layout, sets the height to that of the first child only, plus the vertical
        /// padding and one font line. An AutoSize child is measured at the inner width; other
        /// children give their current height. A 120-px child with 18 + 10 padding and a 15-px font
        /// gives 163.
        /// </summary>
        internal static void FitSection(GroupBox section)
        {
            section.AutoSize = false;
            section.Layout += delegate
            {
                if (section.Controls.Count == 0) return;
                Control content = section.Controls[0];
                int height = (content.AutoSize
                        ? content.GetPreferredSize(new Size(Math.Max(1, section.ClientSize.Width - section.Padding.Horizontal), 0)).Height
                        : content.Height)
                    + section.Padding.Vertical
                    + section.Font.Height;
                // Setting MinimumSize as well keeps docking from shrinking the section. Both
                // values are written only when they differ, so the layout each write causes ends
                // without another change.
                if (section.MinimumSize.Height != height) section.MinimumSize = new Size(0, height);
                if (section.Height != height) section.Height = height;
            };
        }
        internal static FlowLayoutPanel Actions(params Control[] controls)
        {
            // The flow runs right to left, so the first control given is the rightmost, and it
            // wraps when space is narrow.
            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                FlowDirection = FlowDirection.RightToLeft
            };
            actions.Controls.AddRange(controls);
            return actions;
        }
        internal static Button Button(string text, DialogResult result)
        {
            // The button has a 100×32 minimum size, and on a modal form a click closes the form
            // with the given DialogResult.
            return new EditorButton
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(100, 32),
                DialogResult = result
            };
        }
        /// <summary>
        /// Shows or hides every control placed in the row. RowStyles are padded with AutoSize
        /// entries up to the row. A hidden row becomes Absolute with height 0, and a visible row
        /// becomes AutoSize, where the height is ignored.
        /// </summary>
        internal static void RowVisible(TableLayoutPanel table, int row, bool visible)
        {
            foreach (Control control in table.Controls)
            {
                if (table.GetRow(control) == row) control.Visible = visible;
            }
            while (table.RowStyles.Count <= row) table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles[row].SizeType = visible ? SizeType.AutoSize : SizeType.Absolute;
            table.RowStyles[row].Height = 0;
        }
    }
    /// <summary>
    /// Owner-drawn, multiline tabs that share one fixed size. The 150×34 set in the constructor is
    /// replaced on the first font change or added page.
    /// </summary>
    internal sealed class EditorTabs : TabControl
    {
        internal EditorTabs()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
            ItemSize = new Size(150, 34);
            Padding = new Point(12, 5);
            Multiline = true;
        }
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitLabels();
        }
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            FitLabels();
        }
        private void FitLabels()
        {
            int width = 90;
            // Every tab is as wide as the widest label plus 24 px, at least 90 px, and as tall as
            // the font plus 12 px, at least 30 px.
            foreach (TabPage page in TabPages) width = Math.Max(width, TextRenderer.MeasureText(page.Text, Font).Width + 24);
            ItemSize = new Size(width, Math.Max(30, Font.Height + 12));
        }
        /// <summary>
        /// The selected tab gets the selection background, accent text and a 3-px accent line inset
        /// 12 px from each side, 2 px above the bottom.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = e.Index == SelectedIndex;
            using (Brush background = new SolidBrush(selected ? EditorTheme.Selection : EditorTheme.Canvas))
            {
                e.Graphics.FillRectangle(background, e.Bounds);
            }
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, selected ? EditorTheme.Accent : EditorTheme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (selected)
            {
                using (Pen pen = new Pen(EditorTheme.Accent, 3))
                {
                    e.Graphics.DrawLine(pen, e.Bounds.Left + 12, e.Bounds.Bottom - 2, e.Bounds.Right - 12, e.Bounds.Bottom - 2);
                }
            }
        }
    }
    internal sealed class EditorCheckedListBox : CheckedListBox
    {
        public override int ItemHeight
        {
            // Reports at least the font height plus 8, whatever the base height is.
            get { return Math.Max(base.ItemHeight, Font.Height + 8); }
            set { base.ItemHeight = value; }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            FitRows();
        }
        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitRows();
        }
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, IntPtr value);
        /// <summary>
        /// Passes the ItemHeight value to the native list with message 0x1A0. It runs again
        /// whenever the handle is recreated or the font changes, since the native setting belongs
        /// to the handle.
        /// </summary>
        private void FitRows()
        {
            if (IsHandleCreated) SendMessage(Handle, 0x1A0, IntPtr.Zero, (IntPtr)ItemHeight);
        }
    }
    /// <summary>
    /// Every step is virtual, so a subclass can replace any one of them.
    /// </summary>
    internal class UpdateFiles
    {
        public virtual void Copy(string source, string destination)
        {
            // CreateNew makes the copy fail if the destination already exists; the destination is
            // not shared while it is written.
            using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                // Flush(true) pushes the data through to the disk before the streams close.
                output.Flush(true);
            }
        }
        public virtual void Replace(string source, string target, string backup)
        {
            // File.Replace puts source in place of target, keeps the old target at backup and
            // removes source.
            File.Replace(source, target, backup);
        }
        public virtual void Move(string source, string target)
        {
            // On .NET Framework, File.Move throws if target already exists.
            File.Move(source, target);
        }
    }
    /// <summary>
    /// Holds the two backup paths and the installed path; each is null until set.
    /// </summary>
    internal sealed class UpdateInstallReceipt
    {
        public string ExecutableBackup;
        public string ConfigurationBackup;
        public string InstalledPath;
    }
}
