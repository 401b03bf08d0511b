/*
 * The clickable pieces: FlatButton, a rounded button that can close a dialog with its result;
 * LinkButton, link text; CheckRow, a check box drawn beside its label. Each takes focus, follows
 * hover and the left mouse button, and is clicked by Space; the buttons by Enter too.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Cylavel
{
    // what the clickable pieces share: focus, hover, the pressed state and the keys that click.
    internal abstract class Pressable : Element
    {
        private readonly bool enter;
        protected bool Hover, Pressed;

        protected Pressable(bool enter)
        {
            this.enter = enter;
            SetStyle(ControlStyles.Selectable, true);
            // Clicks come from OnMouseUp, and only for the left button.
            SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, false);
            TabStop = true;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); Hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); Hover = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            Capture = Pressed = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !Pressed) return;
            Capture = Pressed = false;
            Invalidate();
            if (ClientRectangle.Contains(e.Location)) OnClick(e);
        }

        /// <summary>
        /// Claiming Enter keeps the form from giving it to its default button.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return (enter && keyData == Keys.Return) || base.IsInputKey(keyData); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (enter && e.KeyData == Keys.Return) { e.Handled = true; OnClick(EventArgs.Empty); }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (e.KeyData == Keys.Space) { e.Handled = true; OnClick(EventArgs.Empty); }
        }
    }

    internal sealed class FlatButton : Pressable, IButtonControl
    {
        internal ButtonStyle Style { get; set; }
        /// <summary>
        /// The Command a click carries out; null for a button that does not carry one.
        /// </summary>
        internal object Command;

        internal FlatButton(string text, ButtonStyle style) : base(true)
        {
            Text = text;
            Style = style;
            AccessibleRole = AccessibleRole.PushButton;
        }

        /// <summary>
        /// Given to the form on a click, which closes a modal dialog with it.
        /// </summary>
        public DialogResult DialogResult { get; set; }
        void IButtonControl.NotifyDefault(bool value) { }
        void IButtonControl.PerformClick() { if (Enabled) OnClick(EventArgs.Empty); }

        internal int PreferredWidth { get { return Draw.Width(Text, Fonts.Of(Face.Button)) + S(32); } }

        protected override void OnClick(EventArgs e)
        {
            Form form = FindForm();
            if (form != null && DialogResult != DialogResult.None) form.DialogResult = DialogResult;
            base.OnClick(e);
        }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Palette p = Colors;
            bool hover = !offscreen && Hover, pressed = hover && Pressed;
            Color fill, ink;
            if (!Enabled) { fill = p.DisabledFill; ink = p.DisabledText; }
            else if (Style == ButtonStyle.Primary) { fill = pressed ? p.PrimaryPressed : hover ? p.PrimaryHover : p.Primary; ink = p.PrimaryText; }
            else if (Style == ButtonStyle.Destructive) { fill = p.Error; ink = p.DestructiveText; }
            else { fill = pressed ? p.SecondaryPressed : hover ? p.SecondaryHover : p.SecondaryFill; ink = p.Text; }
            Draw.Box(g, new Rectangle(0, 0, Width, Height), S(8), fill, Style == ButtonStyle.Secondary ? p.ControlBorder : fill, Hairline);
            Draw.Text(g, Text, Fonts.Of(Face.Button), new Rectangle(S(8), 0, Math.Max(1, Width - S(16)), Height), ink, TextFormatFlags.HorizontalCenter);
        }
    }

    internal sealed class LinkButton : Pressable
    {
        internal object Command;

        internal LinkButton() : base(true)
        {
            AccessibleRole = AccessibleRole.Link;
            Cursor = Cursors.Hand;
        }

        internal int PreferredWidth { get { return Draw.Width(Text, Fonts.BodyUnderline); } }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Typeface f = Fonts;
            Draw.Text(g, Text, !offscreen && Hover && Enabled ? f.BodyUnderline : f.Body, new Rectangle(0, 0, Width, Height),
                Enabled ? Colors.Primary : Colors.DisabledText, TextFormatFlags.Default);
        }
    }

    internal sealed class CheckRow : Pressable
    {
        private bool on;

        internal CheckRow() : base(false) { AccessibleRole = AccessibleRole.CheckButton; }

        internal event EventHandler CheckedChanged;

        internal bool Checked
        {
            get { return on; }
            set
            {
                if (on == value) return;
                SetQuietly(value);
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows a state read from elsewhere without raising CheckedChanged.
        /// </summary>
        internal void SetQuietly(bool value) { on = value; Invalidate(); }

        internal int PreferredWidth { get { return S(24) + Draw.Width(Text, Fonts.Body); } }

        protected override void OnClick(EventArgs e) { Checked = !on; base.OnClick(e); }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Palette p = Colors;
            int size = S(16);
            var box = new Rectangle(0, (Height - size) / 2, size, size);
            Color fill = !Enabled ? p.DisabledFill : on ? p.Primary : !offscreen && Hover ? p.SecondaryHover : p.Field;
            Draw.Box(g, box, S(4), fill, on && Enabled ? fill : p.ControlBorder, Hairline);
            if (on)
            {
                // The tick's points lie on a 16-unit grid scaled to the box.
                float k = size / 16f;
                GraphicsState state = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Enabled ? p.PrimaryText : p.DisabledText, 2 * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[] { new PointF(box.X + 3.5f * k, box.Y + 8.5f * k), new PointF(box.X + 6.5f * k, box.Y + 11.5f * k), new PointF(box.X + 12.5f * k, box.Y + 4.5f * k) });
                g.Restore(state);
            }
            Draw.Text(g, Text, Fonts.Body, new Rectangle(S(24), 0, Math.Max(1, Width - S(24)), Height), Enabled ? p.Text : p.DisabledText, TextFormatFlags.Default);
        }
    }
}
