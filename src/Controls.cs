/*
 * Three themed pieces share the palette and fonts. NumberField keeps a rounded, clamped decimal
 * and mirrors it in an inner TextBox, reparsing the typed text on each commit. ChoiceField holds a
 * string list and an index, and on every open it builds a fresh ContextMenuStrip painted by
 * MenuRenderer with colours from MenuColors. ThemedTips owner-draws tooltips: it sizes them in
 * Popup and paints them in Draw. It reads the palette and fonts through delegates each time, so a
 * theme change applies to the next tip.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Cylavel
{
    // ----------------------------------------------------------------------------------------
    // a number box with stepper buttons drawn beside the text; the keyboard's Up/Down, the
    // mouse wheel and clicks on the steppers change the value.
    internal sealed class NumberField : Element
    {
        internal readonly TextBox Box = new TextBox();
        /// <summary>
        /// The defaults give a range of 0 to 100 in steps of 1, and Decimals 0 means whole numbers.
        /// </summary>
        internal decimal Minimum, Maximum = 100, Increment = 1;
        internal int Decimals;
        /// <summary>
        /// This holds the last accepted number; Box.Text may show unparsed typing until Commit
        /// runs.
        /// </summary>
        private decimal value;

        internal NumberField(string name)
        {
            Box.BorderStyle = BorderStyle.None;
            Box.AccessibleName = name;
            AccessibleName = name;
            Controls.Add(Box);
            Box.GotFocus += (s, e) => InvalidateRing();
            // Leaving the box turns whatever was typed into a checked value.
            Box.LostFocus += (s, e) => { Commit(); InvalidateRing(); };
            Box.KeyDown += (s, e) =>
            {
                // Up and Down are swallowed so the caret does not move. Return commits but is not
                // suppressed.
                if (e.KeyCode == Keys.Up) { Step(1); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Down) { Step(-1); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Return) Commit();
            };
            // Each wheel event moves one step in the wheel's direction, whatever the size of
            // Delta.
            Box.MouseWheel += (s, e) => Step(e.Delta > 0 ? 1 : -1);
        }

        internal decimal Value
        {
            get { return value; }
            // The value is rounded first and clamped second, then the text is rewritten in
            // canonical form. With Decimals 1 and range 0 to 100, 100.06 becomes 100.1 and then
            // 100. Math.Round's default rounds midpoints to even, so 2.25 becomes 2.2.
            set { this.value = Math.Max(Minimum, Math.Min(Maximum, Math.Round(value, Decimals))); Box.Text = Format(this.value); Invalidate(); }
        }
        /// <summary>
        /// Invariant fixed-point with Decimals places: with Decimals 2, the number 3.5 becomes
        /// "3.50".
        /// </summary>
        private string Format(decimal number) { return number.ToString("F" + Decimals, CultureInfo.InvariantCulture); }

        internal void Commit()
        {
            decimal parsed;
            // Commas become points, so "2,5" parses as 2.5. NumberStyles.Float also accepts a
            // sign, surrounding whitespace and exponents such as "1e2", but not thousands
            // separators.
            string text = Box.Text.Trim().Replace(',', '.');
            // When parsing fails, the current value is reassigned, which rewrites the box with its
            // formatted text and discards the typing.
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) Value = parsed;
            else Value = value;
        }
        /// <summary>
        /// Committing first makes typed text count: typing 7 and pressing Up with Increment 1 gives
        /// 8. SelectAll lets the next keystroke replace the number.
        /// </summary>
        private void Step(int direction) { Commit(); Value = value + direction * Increment; Box.SelectAll(); }
        private int StepperWidth { get { return S(24); } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Only the right-hand stepper strip steps, with the upper half going up and the lower
            // half down. Anywhere else the click just focuses the box.
            if (e.X >= Width - StepperWidth) Step(e.Y < Height / 2 ? 1 : -1);
            Box.Focus();
        }

        internal override bool Ringed { get { return ContainsFocus; } }

        internal void Arrange()
        {
            Box.Font = Fonts.Body;
            Box.BackColor = Colors.Field;
            Box.ForeColor = Colors.Text;
            int h = Box.PreferredHeight;
            // The box ends before the stepper column, with a small gap left before it.
            Box.SetBounds(S(10), (Height - h) / 2, Math.Max(1, Width - S(10) - StepperWidth - S(4)), h);
        }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Palette p = Colors;
            Draw.Box(g, new Rectangle(0, 0, Width, Height), S(8), p.Field, !offscreen && ContainsFocus ? p.Primary : p.ControlBorder, Hairline);
            int divider = Width - StepperWidth;
            // A hairline divider is drawn inset from the top and bottom edges.
            using (var split = new SolidBrush(p.Separator)) g.FillRectangle(split, divider, S(6), Hairline, Height - S(12));
            // The upper half gets the chevron drawn with true and the lower half the one drawn
            // with false, matching the directions OnMouseDown steps in those halves.
            Draw.Chevron(g, new Rectangle(divider, S(3), StepperWidth, Height / 2 - S(3)), true, p.MutedText, Fonts.Scale);
            Draw.Chevron(g, new Rectangle(divider, Height / 2, StepperWidth, Height / 2 - S(3)), false, p.MutedText, Fonts.Scale);
            // the text in the middle is the TextBox's own; off-screen we draw the same string
            if (offscreen) Draw.Text(g, Box.Text, Fonts.Body, new Rectangle(S(10), 0, divider - S(14), Height), p.Text, TextFormatFlags.Default);
        }
    }

    // ----------------------------------------------------------------------------------------
    // a drop-down. drawn as a box with a chevron; the menu listing its options is a Windows
    // ContextMenuStrip themed a little, so it keeps its own keyboard and screen reader support.
    internal sealed class ChoiceField : Element
    {
        /// <summary>
        /// Items starts empty, and the SelectedIndex setter rejects any index outside it.
        /// </summary>
        internal string[] Items = new string[0];
        /// <summary>
        /// This starts at 0 even when there are no items; Render guards that case.
        /// </summary>
        private int selected;
        private bool hover;

        internal ChoiceField(string name)
        {
            // StandardClick makes OnClick fire, which opens the menu.
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.ComboBox;
            AccessibleName = name;
        }

        internal int SelectedIndex
        {
            get { return selected; }
            // The item text is exposed as the accessible description, so a screen reader can
            // announce the current choice.
            set { if (value < 0 || value >= Items.Length) throw new ArgumentOutOfRangeException("value"); selected = value; AccessibleDescription = Items[value]; Invalidate(); }
        }

        /// <summary>
        /// The ring shows only when focus cues are on, not after plain mouse focus.
        /// </summary>
        internal override bool Ringed { get { return Focused && FocusCues; } }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnClick(EventArgs e) { base.OnClick(e); Focus(); Open(); }
        /// <summary>
        /// Claiming these keys stops the form from using them for navigation or its default button,
        /// so OnKeyDown receives them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: case Keys.Down: case Keys.Space: case Keys.Return: return true;
                default: return base.IsInputKey(keyData);
            }
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Up and Down change the choice without opening the menu and stop at either end.
            // Alt+Down, F4, Space and Return open it.
            if (e.KeyCode == Keys.Up && selected > 0) { SelectedIndex = selected - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Down && !e.Alt && selected < Items.Length - 1) { SelectedIndex = selected + 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return || e.KeyCode == Keys.F4 || (e.KeyCode == Keys.Down && e.Alt)) { Open(); e.Handled = true; }
        }

        private void Open()
        {
            // A new menu on every open picks up the current items, palette and fonts.
            var menu = new ContextMenuStrip();
            menu.Renderer = new MenuRenderer(Colors);
            menu.ShowImageMargin = false;
            // The check margin holds the tick drawn by MenuRenderer for the current item.
            menu.ShowCheckMargin = true;
            menu.Font = Fonts.Body;
            for (int i = 0; i < Items.Length; i++)
            {
                // A for loop shares one variable across iterations, so each handler captures its
                // own copy of the index.
                int index = i;
                var item = new ToolStripMenuItem(Items[i]) { Checked = i == selected, ForeColor = Colors.Text };
                item.Click += (s, e) => SelectedIndex = index;
                menu.Items.Add(item);
            }
            // The menu is never narrower than the field.
            menu.MinimumSize = new Size(Width, 0);
            // Disposal is posted to run after the Closed handler returns rather than inside it.
            menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
            // The menu opens just below the field's left edge.
            menu.Show(this, new Point(0, Height));
        }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Palette p = Colors;
            Draw.Box(g, new Rectangle(0, 0, Width, Height), S(8), !offscreen && hover ? p.SecondaryHover : p.SecondaryFill, p.ControlBorder, Hairline);
            // With no items, nothing is drawn as the label.
            string text = selected < Items.Length ? Items[selected] : "";
            // The label area stops short of the right edge to leave room for the chevron.
            Draw.Text(g, text, Fonts.Body, new Rectangle(S(12), 0, Math.Max(1, Width - S(40)), Height), p.Text, TextFormatFlags.Default);
            Draw.Chevron(g, new Rectangle(Width - S(32), 0, S(24), Height), false, p.MutedText, Fonts.Scale);
        }
    }

    internal sealed class MenuColors : ProfessionalColorTable
    {
        private readonly Palette p;
        /// <summary>
        /// Turning UseSystemColors off lets the palette colours below take effect in place of
        /// system colours.
        /// </summary>
        internal MenuColors(Palette palette) { p = palette; UseSystemColors = false; }
        public override Color ToolStripDropDownBackground { get { return p.Card; } }
        public override Color ImageMarginGradientBegin { get { return p.Card; } }
        public override Color ImageMarginGradientMiddle { get { return p.Card; } }
        public override Color ImageMarginGradientEnd { get { return p.Card; } }
        public override Color MenuItemSelected { get { return p.Highlight; } }
        public override Color MenuItemSelectedGradientBegin { get { return p.Highlight; } }
        public override Color MenuItemSelectedGradientEnd { get { return p.Highlight; } }
        public override Color MenuItemPressedGradientBegin { get { return p.Highlight; } }
        public override Color MenuItemPressedGradientMiddle { get { return p.Highlight; } }
        public override Color MenuItemPressedGradientEnd { get { return p.Highlight; } }
        public override Color MenuItemBorder { get { return p.Highlight; } }
        public override Color MenuBorder { get { return p.ControlBorder; } }
        public override Color SeparatorDark { get { return p.Separator; } }
        /// <summary>
        /// SeparatorLight matches the card colour, so only the dark line of a separator shows.
        /// </summary>
        public override Color SeparatorLight { get { return p.Card; } }
        public override Color CheckBackground { get { return p.Highlight; } }
        public override Color CheckSelectedBackground { get { return p.Highlight; } }
        public override Color CheckPressedBackground { get { return p.Highlight; } }
    }

    internal sealed class MenuRenderer : ToolStripProfessionalRenderer
    {
        private readonly Palette p;
        internal MenuRenderer(Palette palette) : base(new MenuColors(palette)) { p = palette; RoundedEdges = false; }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Item text always comes from the palette: normal when enabled, muted when disabled.
            e.TextColor = e.Item.Enabled ? p.Text : p.MutedText;
            base.OnRenderItemText(e);
        }
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Disabled items get no background, so hovering over them never highlights.
            if (e.Item.Enabled) base.OnRenderMenuItemBackground(e);
        }
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = p.Text;
            base.OnRenderArrow(e);
        }
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Vertical separators keep the base drawing. Horizontal ones get a card fill and one
            // line across the middle, inset 1 on the left and 2 on the right.
            if (e.Vertical) { base.OnRenderSeparator(e); return; }
            var line = new Rectangle(Point.Empty, e.Item.Size);
            using (var brush = new SolidBrush(p.Card)) e.Graphics.FillRectangle(brush, line);
            using (var pen = new Pen(p.Separator)) e.Graphics.DrawLine(pen, line.Left + 1, line.Height / 2, line.Right - 2, line.Height / 2);
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // a hand-drawn tick beside the selected item instead of the glyph renderer's.
            Graphics g = e.Graphics;
            Rectangle box = e.ImageRectangle;
            // Stroke scales with the check box: a 16-pixel box gives a stroke of 1 and a pen 2
            // wide, and a 32-pixel box doubles both. The tick's points lie on a 16-unit grid
            // scaled the same way.
            float stroke = Math.Max(1f, box.Height / 16f);
            // The smoothing mode is restored afterwards because the same Graphics goes on to paint
            // the rest of the menu.
            SmoothingMode was = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(p.Primary, 2 * stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new PointF(box.X + 3.5f * stroke, box.Y + 8.5f * stroke), new PointF(box.X + 6.5f * stroke, box.Y + 11.5f * stroke), new PointF(box.X + 12.5f * stroke, box.Y + 4.5f * stroke) });
            g.SmoothingMode = was;
        }
    }

    // ----------------------------------------------------------------------------------------
    // tooltips are our own: owner-drawn in the palette's card and border colours.
    internal sealed class ThemedTips : ToolTip
    {
        /// <summary>
        /// These are delegates rather than values, so each popup uses the palette and fonts current
        /// at that moment.
        /// </summary>
        private readonly Func<Palette> palette;
        private readonly Func<Typeface> fonts;
        internal ThemedTips(Func<Palette> palette, Func<Typeface> fonts)
        {
            this.palette = palette;
            this.fonts = fonts;
            // OwnerDraw must be on for the Draw event to fire.
            OwnerDraw = true;
            Popup += (s, e) =>
            {
                Typeface f = fonts();
                // Text wraps at 320 times Scale, so a Scale of 1.5 gives a limit of 480. NoPrefix
                // shows '&' literally.
                Size size = TextRenderer.MeasureText(GetToolTip(e.AssociatedControl), f.Body, new Size((int)(320 * f.Scale), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The padding of 16 across and 10 down, scaled, equals the insets that Draw
                // removes on both sides.
                e.ToolTipSize = new Size(size.Width + (int)(16 * f.Scale), size.Height + (int)(10 * f.Scale));
            };
            this.Draw += (s, e) =>
            {
                Palette p = palette();
                Typeface f = fonts();
                using (var brush = new SolidBrush(p.Card)) e.Graphics.FillRectangle(brush, e.Bounds);
                // Width and height are reduced by one so the border lies inside the bounds.
                using (var pen = new Pen(p.ControlBorder)) e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
                // A negative inflate shrinks the rectangle by 8 on each side and 5 at top and
                // bottom, scaled, which matches the Popup padding.
                Rectangle text = Rectangle.Inflate(e.Bounds, -(int)(8 * f.Scale), -(int)(5 * f.Scale));
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, f.Body, text, p.Text, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            };
        }
    }
}
