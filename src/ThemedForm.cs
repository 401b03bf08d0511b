using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cylavel {
    /// <summary>Base window: themed colours, DPI-scaled fonts and title bar.</summary>
    internal class ThemedForm : Form {
        internal Palette Colors;
        internal Typeface Fonts = Typeface.For(1f);
        /// <summary>Rendered with a fixed palette (previews, tests). Offscreen forms do not
        /// subscribe to Theme.Changed.</summary>
        internal readonly bool Offscreen;

        internal ThemedForm(Palette fixedPalette) {
            Offscreen = fixedPalette != null;
            Colors = fixedPalette ?? Theme.Current;
            AutoScaleMode = AutoScaleMode.None;
            // Dialog height must be independent of whatever font happens to be sitting in the class.
            Font = Fonts.Body;
            BackColor = Colors.Background;
            ForeColor = Colors.Text;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            if (!Offscreen) Theme.Changed += OnThemeChanged;
        }

        internal int S(float logical) { return (int)Math.Round(logical * Fonts.Scale); }
        internal float Hairline { get { return Math.Max(1, (float)Math.Floor(Fonts.Scale)); } }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (Offscreen) return;
            Theme.TitleBar(this, Colors);
            // Match the scale to the monitor the window opened on.
            Rescale(DeviceDpi / 96f);
        }

#if MONO
        // Mono's windows are at 96 DPI, and it has no per-monitor DPI.
        internal new int DeviceDpi { get { return 96; } }
#else
        protected override void OnDpiChanged(DpiChangedEventArgs e) {
            base.OnDpiChanged(e);
            // Adopt the new scale now ...
            Rescale(e.DeviceDpiNew / 96f);
            // ... and lay out once more after the move has settled.
            BeginInvoke(new Action(delegate { if (!IsDisposed) Rescale(DeviceDpi / 96f, force: true); }));
        }
#endif

        private void Rescale(float scale, bool force = false) {
            Typeface fitted = Typeface.For(scale);
            if (ReferenceEquals(fitted, Fonts) && !force) { Relayout(); return; }
            Fonts = fitted;
            Font = Fonts.Body;
            Relayout();
        }

        /// <summary>Derived dialogs position their own contents.</summary>
        protected virtual void Relayout() { }
        protected virtual void ApplyColors() { BackColor = Colors.Background; ForeColor = Colors.Text; }

        private void OnThemeChanged(object sender, EventArgs e) {
            if (IsDisposed) return;
            if (InvokeRequired) { try { BeginInvoke(new Action(delegate { OnThemeChanged(sender, e); })); } catch (InvalidOperationException) { } return; }
            Colors = Theme.Current;
            Theme.TitleBar(this, Colors);
            ApplyColors();
            Relayout();
            Invalidate(true);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && !Offscreen) Theme.Changed -= OnThemeChanged;
            base.Dispose(disposing);
        }
    }
}
