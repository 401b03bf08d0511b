/*
 * The themed dialog stacks a heading, a paragraph and up to two right-aligned FlatButtons on a
 * Surface. Relayout then sizes the window to fit them at the width S(420) gives. The action button
 * carries DialogResult.OK and the cancel button DialogResult.Cancel, which callers compare
 * against. Confirm and Tell build, show and dispose a dialog in a single call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Cylavel
{
    // ----------------------------------------------------------------------------------------
    // a themed dialog with two buttons: a heading, a paragraph, and right-aligned actions.
    internal sealed class ThemedDialog : ThemedForm
    {
        private readonly Surface surface = new Surface();
        private readonly TextLine heading = new TextLine("title", Face.CardTitle, Ink.Text);
        private readonly TextLine body = new TextLine("text", Face.Body, Ink.Text);
        private readonly FlatButton action, cancel;

        /// <summary>
        /// Passing null for actionText or cancelText leaves that button out; fixedPalette goes to
        /// the base form.
        /// </summary>
        internal ThemedDialog(string title, string text, string actionText, ButtonStyle actionStyle, string cancelText, bool cancelIsDefault, Palette fixedPalette = null) : base(fixedPalette)
        {
            Text = "Cylavel";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            heading.Text = title;
            body.Text = text;
            surface.Dock = DockStyle.Fill;
            Controls.Add(surface);
            surface.Controls.Add(heading);
            surface.Controls.Add(body);
            if (actionText != null)
            {
                action = new FlatButton(actionText, actionStyle) { DialogResult = DialogResult.OK };
                surface.Controls.Add(action);
            }
            if (cancelText != null)
            {
                cancel = new FlatButton(cancelText, ButtonStyle.Secondary) { DialogResult = DialogResult.Cancel };
                surface.Controls.Add(cancel);
                // As the form's CancelButton, Escape acts on it.
                CancelButton = cancel;
            }
            // Enter's button is the preferred one, falling back to the other if it is absent. With
            // both missing, AcceptButton is null. Tell has only a cancel button, so "OK" serves
            // both Enter and Escape.
            AcceptButton = cancelIsDefault ? (IButtonControl)(cancel ?? action) : (action ?? cancel);
            // Colours and layout run once, after every child has been added.
            ApplyColors();
            Relayout();
        }

        internal Surface Content { get { return surface; } }

        protected override void ApplyColors()
        {
            base.ApplyColors();
            surface.BackColor = Colors.Background;
        }

        protected override void Relayout()
        {
            // Children are laid out top to bottom, with y tracking the next free row.
            int inset = S(20), width = S(420), inner = width - 2 * inset, y = inset;
            int h = heading.Measure(inner);
            heading.SetBounds(inset, y, inner, h); y += h + S(8);
            h = body.Measure(inner);
            body.SetBounds(inset, y, inner, h); y += h + S(20);
            int right = inset + inner;
            // Cancel is placed first from the right edge, so it sits rightmost, with the action
            // button to its left after a gap.
            foreach (FlatButton b in new[] { cancel, action })
            {
                if (b == null) continue;
                int w = b.PreferredWidth;
                right -= w;
                b.SetBounds(right, y, w, S(32));
                right -= S(8);
            }
            // Adding the button row and a bottom inset gives the total height; the surface and the
            // client area get the same size.
            y += S(32) + inset;
            surface.Size = new Size(width, y);
            ClientSize = new Size(width, y);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus goes to the default button once the dialog is visible. A null or non-Control
            // AcceptButton is skipped.
            Control focus = AcceptButton as Control;
            if (focus != null) focus.Focus();
        }

        // ask "are you sure?" themed; returns true on OK
        internal static bool Confirm(IWin32Window owner, string title, string text, string actionText, ButtonStyle actionStyle, bool cancelIsDefault)
        {
            // The cancel label is always "Cancel", and only OK counts as yes.
            using (var dialog = new ThemedDialog(title, text, actionText, actionStyle, "Cancel", cancelIsDefault))
            {
                // CenterParent has nothing to centre on without an owner, so the dialog centres on
                // the screen instead.
                if (owner == null) dialog.StartPosition = FormStartPosition.CenterScreen;
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }

        // themed one-button notice
        internal static void Tell(string title, string text)
        {
            // There is no owner and no action button; the result is ignored, so closing it any way
            // just returns.
            using (var dialog = new ThemedDialog(title, text, null, ButtonStyle.Primary, "OK", true))
            { dialog.StartPosition = FormStartPosition.CenterScreen; dialog.ShowDialog(); }
        }
    }
}
