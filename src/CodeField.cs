/*
 * The pairing-code field paints its own rounded frame and, depending on focus and content, either
 * shows its embedded borderless TextBox for typing or paints the code or placeholder itself. Focus
 * and clicks both go through Edit, which reveals the box and moves focus into it. When focus
 * leaves an empty box, the box hides again. Enter inside the box raises Submitted. Arrange copies
 * font, colours and centred bounds from the current size and palette onto the box, which keeps
 * them until Arrange runs again.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylavel
{
    // the pairing code field. one control that draws its rounded box itself, with a borderless
    // TextBox inside it that is shown while editing or while it holds text; otherwise the
    // placeholder (or the code) is drawn here.
    internal sealed class CodeField : Element
    {
        internal readonly TextBox Box = new TextBox();
        internal string Placeholder = "ABC123";

        internal CodeField()
        {
            // The outer control is the tab stop and hands focus on to Box in OnGotFocus; Box has
            // TabStop off, so Tab stops here only once.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.Text;
            AccessibleName = "Pairing code";

            // the inner box: upper-case, at most six characters, no border of its own, and
            // visible only while there is a character in it, so the placeholder drawn here
            // is what people see otherwise.
            Box.BorderStyle = BorderStyle.None;
            Box.CharacterCasing = CharacterCasing.Upper;
            Box.MaxLength = 6;
            Box.TextAlign = HorizontalAlignment.Center;
            Box.AccessibleName = "Pairing code";
            Box.TabStop = false;
            Box.Visible = false;
            Controls.Add(Box);

            // Every edit repaints because the outer control draws the border and, while the box is
            // hidden, the text as well.
            Box.TextChanged += (s, e) => Invalidate();
            Box.GotFocus += (s, e) => InvalidateRing();
            // The box hides only when empty, so a typed code stays in the live box after focus
            // moves away.
            Box.LostFocus += (s, e) => { if (Box.TextLength == 0) Box.Visible = false; InvalidateRing(); };
            Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                // SuppressKeyPress keeps Enter from reaching the TextBox as a character, and
                // Submitted receives the outer field as sender.
                e.Handled = e.SuppressKeyPress = true;
                if (Submitted != null) Submitted(this, EventArgs.Empty);
            };
        }

        internal event EventHandler Submitted;

        internal string Value
        {
            get { return Box.Text; }
            // Null is stored as empty, and visibility follows the text while enabled, so assigning ""
            // hides the box and brings back the drawn placeholder.
            set { Box.Text = value ?? ""; Box.Visible = Enabled && Box.TextLength > 0; Invalidate(); }
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Edit(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Edit(); }

        private void Edit()
        {
            // A disabled field never reveals or focuses the box.
            if (!Enabled) return;
            Box.Visible = true;
            Box.Focus();
        }

        /// <summary>
        /// ContainsFocus is also true while the inner Box holds focus, so the ring follows editing.
        /// </summary>
        internal override bool Ringed { get { return ContainsFocus; } }
        /// <summary>
        /// Disabling hides the box; re-enabling shows it again only if it still holds text.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Box.Enabled = Enabled; Box.Visible = Enabled && Box.TextLength > 0; }

        internal void Arrange()
        {
            Box.Font = Fonts.Code;
            Box.BackColor = Enabled ? Colors.Field : Colors.DisabledFill;
            Box.ForeColor = Colors.Text;
            int h = Box.PreferredHeight;
            // The box is centred vertically: a Height of 36 with a preferred height of 20 places
            // it at y 8. Math.Max keeps its width at least 1 on very narrow fields.
            Box.SetBounds(S(10), (Height - h) / 2, Math.Max(1, Width - S(20)), h);
        }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Palette p = Colors;

            // Border colour: Separator when disabled, ControlBorder when offscreen or unfocused,
            // otherwise Primary.
            Draw.Box(g, new Rectangle(0, 0, Width, Height), S(8),
                Enabled ? p.Field : p.DisabledFill,
                !Enabled ? p.Separator : offscreen || !ContainsFocus ? p.ControlBorder : p.Primary,
                Hairline);

            // off-screen, or while the TextBox is hidden, the code (or the placeholder when
            // it is empty) is drawn here.
            bool empty = Box.TextLength == 0;
            // This method does not paint the child TextBox, so offscreen output draws the string
            // here.
            if (offscreen || !Box.Visible)
            {
                // The placeholder is muted, a disabled code uses DisabledText, and anything else
                // uses the normal text colour.
                Draw.Text(g, empty ? Placeholder : Box.Text, Fonts.Code, new Rectangle(S(10), 0, Math.Max(1, Width - S(20)), Height),
                    empty ? p.MutedText : !Enabled ? p.DisabledText : p.Text, TextFormatFlags.HorizontalCenter);
            }
        }
    }
}
