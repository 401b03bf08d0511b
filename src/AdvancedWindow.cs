/*
 * Shows a modal dialog for choosing the video encoder mode and capping frame rate and bitrate, and
 * turns the choices into a command-line string through Arguments. The constructor builds the
 * controls, applies the defaults, then overwrites them with the values from HostInfo, clamped to
 * the field ranges. Relayout stacks the intro, three label and field rows, the note and the button
 * row from top to bottom, then sizes the window to fit. Before the form closes it calls Commit on
 * both number fields, so a caller reading Arguments afterwards gets the final field values.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Cylavel {
    /// <summary>Local encoder and stream limit options.</summary>
    internal sealed class AdvancedWindow : ThemedForm {
        private readonly Surface surface;
        private readonly TextLine intro, note;
        private readonly TextLine encoderLabel, fpsLabel, bitrateLabel;
        private readonly ChoiceField encoder;
        private readonly NumberField fps, bitrate;
        private readonly FlatButton defaults, cancel, save;

        /// <summary>
        /// Encoder index 0, 1 and 2 map to auto, hardware and software. FPS is truncated to an int,
        /// and bitrate is converted from Mbit/s to kbit/s: the defaults give "settings --encoder
        /// auto --fps 120 --bitrate 100000", and 12.5 Mbit/s becomes 12500.
        /// </summary>
        internal string Arguments {
            get {
                // Invariant culture: the arguments must not depend on the user's decimal separator.
                return string.Format(CultureInfo.InvariantCulture,
                    "settings --encoder {0} --fps {1} --bitrate {2}",
                    new[] { "auto", "hardware", "software" }[encoder.SelectedIndex],
                    (int)fps.Value, (int)(bitrate.Value * 1000));
            }
        }

        /// <summary>
        /// These are the same fallbacks the constructor uses when HostInfo reports no limit. The
        /// Defaults button calls this too.
        /// </summary>
        internal void ResetDefaults() {
            encoder.SelectedIndex = 0;
            fps.Value = 120;
            bitrate.Value = 100;
        }

        internal AdvancedWindow(HostInfo info, bool running, Palette fixedPalette = null) : base(fixedPalette) {
            Text = "Advanced streaming settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            surface = new Surface();
            intro = new TextLine("text", Face.Body, Ink.Muted);
            note = new TextLine("text", Face.Small, Ink.Muted);
            encoderLabel = new TextLine("text", Face.Body, Ink.Text) { Wrap = false };
            fpsLabel = new TextLine("text", Face.Body, Ink.Text) { Wrap = false };
            bitrateLabel = new TextLine("text", Face.Body, Ink.Text) { Wrap = false };
            encoder = new ChoiceField("Video encoder");
            // FPS is limited to 1–120 and bitrate to 0.5–200 Mbit/s with one decimal place, and
            // the constructor clamps host values to these same ranges.
            fps = new NumberField("Maximum FPS") { Minimum = 1, Maximum = 120, Increment = 10 };
            bitrate = new NumberField("Maximum Mbit/s") { Minimum = 0.5m, Maximum = 200, Decimals = 1, Increment = 5 };
            defaults = new FlatButton("Defaults", ButtonStyle.Secondary);
            cancel = new FlatButton("Cancel", ButtonStyle.Secondary) { DialogResult = DialogResult.Cancel };
            // Both buttons carry a DialogResult, so clicking either closes the dialog with that
            // result. No separate handler is needed.
            save = new FlatButton(running ? "Save and restart host" : "Save settings", ButtonStyle.Primary) { DialogResult = DialogResult.OK };
            intro.Text = "Automatic selects a compatible GPU encoder and recovers if its driver fails. Most users can keep these defaults.";
            note.Text = "These are upper limits; your plan, viewer and connection still apply. Hardware only stops with an error if no GPU encoder works. Saving restarts a running host and disconnects its viewer.";
            encoderLabel.Text = "Video encoder";
            fpsLabel.Text = "Maximum FPS";
            bitrateLabel.Text = "Maximum Mbit/s";
            encoder.Items = new[] { "Automatic (recommended)", "Hardware only (diagnostics)", "Software compatibility" };
            surface.Dock = DockStyle.Fill;
            Controls.Add(surface);
            surface.Controls.AddRange(new Control[] { intro, encoderLabel, encoder, fpsLabel, fps, bitrateLabel, bitrate, note, defaults, save, cancel });
            defaults.Click += delegate { ResetDefaults(); };
            FormClosing += delegate { fps.Commit(); bitrate.Commit(); };
            AcceptButton = save;
            CancelButton = cancel;
            // Defaults are applied first, and the host's stored values then replace them where
            // present.
            ResetDefaults();
            // Any preference other than "hardware" or "software", null included, selects
            // Automatic.
            encoder.SelectedIndex = info.encoderPreference == "hardware" ? 1 : info.encoderPreference == "software" ? 2 : 0;
            // A maxFps of zero or less means unset and gives 120. A host value of 240 is clamped
            // down to 120.
            fps.Value = Math.Max(1, Math.Min(120, info.maxFps > 0 ? info.maxFps : 120));
            // The host stores kbit/s and the field shows Mbit/s: 25000 becomes 25, 300 becomes 0.3
            // and is raised to the 0.5 minimum, and 0 becomes 100.
            bitrate.Value = Math.Max(0.5m, Math.Min(200, info.maxBitrateKbps > 0 ? (decimal)info.maxBitrateKbps / 1000 : 100));
            ApplyColors();
            Relayout();
        }

        internal Surface Content { get { return surface; } }

        protected override void ApplyColors() {
            base.ApplyColors();
            surface.BackColor = Colors.Background;
        }

        protected override void Relayout() {
            // Every size passes through S, so the layout scales with the current DPI. The width
            // stays fixed at 560 logical units, and the height is accumulated in y.
            int pad = S(24), dialogW = S(560), cw = dialogW - 2 * pad, labelW = S(150), row = S(32);
            int y = pad;
            int h = Fonts.Line(Face.Body);
            int textH = intro.Measure(cw);
            intro.SetBounds(pad, y, cw, textH);
            y += textH + S(16);
            var rows = new[] {
                Tuple.Create(encoderLabel, (Element)encoder, cw - labelW),
                Tuple.Create(fpsLabel, (Element)fps, S(140)),
                Tuple.Create(bitrateLabel, (Element)bitrate, S(140))
            };
            foreach (var item in rows) {
                item.Item1.Measure(labelW - S(8));
                // Centres the single-line label vertically in the 32-unit row. With a 20-pixel
                // line, it sits (32 − 20) / 2 = 6 pixels below the row top.
                item.Item1.SetBounds(pad, y + (row - h) / 2, labelW - S(8), h);
                item.Item2.SetBounds(pad + labelW, y, item.Item3, row);
                y += row + S(12);
            }
            // The number fields are arranged again after their bounds change, so their inner parts
            // follow the new size.
            fps.Arrange();
            bitrate.Arrange();
            y += S(4);
            textH = note.Measure(cw);
            note.SetBounds(pad, y, cw, textH);
            y += textH + S(24);
            defaults.SetBounds(pad, y, defaults.PreferredWidth, row);
            // Cancel is aligned to the right edge, and Save is placed 8 units to its left. Their
            // widths come from the current button text.
            int right = pad + cw - cancel.PreferredWidth;
            cancel.SetBounds(right, y, cancel.PreferredWidth, row);
            right -= S(8) + save.PreferredWidth;
            save.SetBounds(right, y, save.PreferredWidth, row);
            y += row + pad;
            // The window's client height equals the laid-out content height, so the dialog resizes
            // to fit its wrapped text.
            surface.Size = new Size(dialogW, y);
            ClientSize = new Size(dialogW, y);
        }
    }
}
