using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Cylavel {
    /// <summary>Diagnostics: the host's status on top, the tail of host.log below, followed live.</summary>
    internal sealed class LogWindow : ThemedForm {
        private readonly Func<HostInfo> info;
        private readonly Func<string> summary;
        private readonly bool still;
        private readonly Surface surface;
        private readonly Card frame;
        private readonly TextLine status, footer;
        private readonly FlatButton copy, close;
        private readonly Timer timer;
        internal readonly RichTextBox view;
        private string[] lastLines;
        private bool reading;
        private float sizedFor;
        private Typeface shownFonts;

        internal List<LogRow> Rows { get; private set; } = new List<LogRow>();

        internal LogWindow(Func<HostInfo> info, Func<string> summary, bool still, Palette fixedPalette) : base(fixedPalette) {
            this.info = info;
            this.summary = summary;
            this.still = still;
            Text = "Cylavel diagnostics";
            StartPosition = FormStartPosition.CenterScreen;
            surface = new Surface();
            frame = new Card();
            status = new TextLine("text", Face.Body, Ink.Text);
            footer = new TextLine("text", Face.Small, Ink.Muted) { MaxLines = 2 };
            copy = new FlatButton("Copy", ButtonStyle.Secondary);
            close = new FlatButton("Close", ButtonStyle.Secondary);
            view = new RichTextBox { ReadOnly = true, WordWrap = true, BorderStyle = BorderStyle.None, DetectUrls = false, ScrollBars = RichTextBoxScrollBars.Vertical };
            view.HandleCreated += delegate { Theme.ScrollBars(view, Colors); };
            footer.Text = "Reading host.log…";
            if (!still) status.Text = summary();
            surface.Dock = DockStyle.Fill;
            Controls.Add(surface);
            surface.Controls.AddRange(new Control[] { status, view, frame, footer, copy, close });
            copy.Click += delegate {
                try { Clipboard.SetText(status.Text + "\r\n\r\n" + HostLog.PlainText(Rows)); } catch (ExternalException) { }
            };
            close.Click += delegate { Close(); };
            CancelButton = close;
            ApplyColors();
            Relayout();
            // Mono lays out a document set before the handle exists at a tiny width.
            GC.KeepAlive(view.Handle);
            Resize += delegate { if (WindowState != FormWindowState.Minimized) Relayout(); };
            if (still) return;
            timer = new Timer { Interval = 3000 };
            timer.Tick += async delegate { await Follow(); };
            Shown += async delegate {
                timer.Start();
                await Task.WhenAll(FillStatus(), Follow());
            };
        }

        internal async Task FillStatus() {
            string head = summary();
            Task<string> checks = Task.Run(() => Checks());
            // An offscreen window's caller waits on this task on the UI thread, so nothing may resume there.
            string found = still ? checks.Result : await checks;
            if (IsDisposed) return;
            status.Text = head + "\r\n" + found;
            Relayout();
        }

        private static string Checks() {
            var lines = new List<string> { Firewall.Diagnostics().TrimEnd() };
            if (PackagedApp.Active) {
                lines.AddRange(PackagedApp.EditionNote(PackagedApp.Family).Split(new[] { "\r\n" }, StringSplitOptions.None).Skip(1));
            } else {
                lines.Add("GPU priority: " + (Setup.PriorityInstalled() ? "installed" : "not installed"));
                lines.Add("Controller driver: " + (Setup.ControllerInstalled() ? "installed" : "not installed"));
            }
            string border = PackagedApp.BorderSentence(PackagedApp.Active, PackagedApp.BorderOptional, PackagedApp.BorderlessSupported, PackagedApp.BorderlessAllowed);
            if (border != null) lines.Add(border);
            return string.Join("\r\n", lines);
        }

        private async Task Follow() {
            if (reading) return;
            reading = true;
            HostInfo host = info();
            string path = PackagedApp.OutsidePath(host == null ? null : host.logPath);
            string name = string.IsNullOrEmpty(path) ? "host.log" : Path.GetFileName(path);
            string time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            try {
                if (string.IsNullOrEmpty(path)) throw new FileNotFoundException();
                string[] lines = await Task.Run(() => HostLog.ReadTail(path, HostLog.TailLines));
                if (IsDisposed) return;
                if (lastLines == null || !lines.SequenceEqual(lastLines)) {
                    lastLines = lines;
                    Display(HostLog.Format(lines, TimeZoneInfo.Local, DateTime.Today), false);
                }
                footer.Text = "Last " + lines.Length + " lines of " + name + " · local time · newest at the bottom · live, checked " + time;
            } catch (Exception error) when (error is FileNotFoundException || error is DirectoryNotFoundException) {
                footer.Text = "No " + name + " yet; the host writes it once it starts · checked " + time;
            } catch (Exception error) {
                footer.Text = "Could not read " + name + ": " + error.Message + " · checked " + time;
            } finally {
                reading = false;
            }
            if (!IsDisposed) Relayout();
        }

        internal void ShowFixture(string text, List<LogRow> rows, string note) {
            status.Text = text;
            footer.Text = note;
            Relayout();
            Display(rows, true);
        }

        internal void Display(List<LogRow> rows, bool toEnd) {
            bool end = toEnd || AtEnd();
            int top = end ? 0 : view.GetCharIndexFromPosition(new Point(1, 1));
            Rows = rows;
            shownFonts = Fonts;
            view.Rtf = HostLog.Rtf(rows, Fonts.Mono.FontFamily.Name, Fonts.Mono.SizeInPoints,
                (int)Math.Round(HostLog.MessageColumn * Cell() / Fonts.Mono.Size * Fonts.Mono.SizeInPoints * 20), Colors);
            // Scrolling to the end first puts an earlier caret at the top of the view.
            view.Select(view.TextLength, 0);
            view.ScrollToCaret();
            if (end) return;
            view.Select(Math.Min(top, view.TextLength), 0);
            view.ScrollToCaret();
        }

        internal bool AtEnd() {
            Point last = view.GetPositionFromCharIndex(Math.Max(0, view.TextLength - 1));
            return last.Y >= 0 && last.Y + S(8) <= view.ClientSize.Height;
        }

        private float Cell() {
            return TextRenderer.MeasureText(new string('0', 40), Fonts.Mono, Size.Empty, TextFormatFlags.NoPadding).Width / 40f;
        }

        internal void SaveImage(string file) {
            using (Bitmap image = TreePainter.Capture(surface.Size, delegate(Graphics g) { TreePainter.Paint(surface, g); DrawRows(g); })) {
                image.Save(file, ImageFormat.Png);
            }
        }

        // The view is no Element: its rows are drawn here in the colours HostLog.Rtf gives them.
        private void DrawRows(Graphics g) {
            Rectangle box = view.Bounds;
            using (var fill = new SolidBrush(view.BackColor)) g.FillRectangle(fill, box);
            float cell = Cell();
            Color[] table = HostLog.ColorTable(Colors);
            int line = S(16), columns = Math.Max(HostLog.MessageColumn + 10, (int)(box.Width / cell));
            int first = view.Text.Substring(0, Math.Min(view.TextLength, view.GetCharIndexFromPosition(new Point(1, 1)))).Count(c => c == '\n');
            using (var bold = new Font(Fonts.Mono, FontStyle.Bold)) {
                int Lay(int top, bool paint) {
                    int y = top;
                    void Put(string text, int column, Color color, Font font) {
                        if (paint && y >= box.Top && y + line <= box.Bottom)
                            Draw.Text(g, text, font, Rectangle.FromLTRB(box.Left + (int)(column * cell), y, box.Right, y + line), color, 0);
                    }
                    for (int i = first; i < Rows.Count; i++) {
                        LogRow row = Rows[i];
                        if (row.Kind == LogKind.Day) {
                            if (i > first) y += S(8);
                            Put(row.Message, 0, Colors.Primary, bold);
                            y += line + S(3);
                            continue;
                        }
                        Color text = table[HostLog.TextColor(row.Kind) - 1];
                        if (row.Time != null) {
                            Put(row.Time, 0, Colors.MutedText, Fonts.Mono);
                            Put(row.Level, 10, table[HostLog.LevelColor(row.Kind) - 1], row.Kind == LogKind.Error || row.Kind == LogKind.Warn ? bold : Fonts.Mono);
                        }
                        int start = row.Time != null || row.Continuation ? HostLog.MessageColumn : 0;
                        string message = row.Message;
                        do {
                            int cut = message.Length <= columns - start ? message.Length : message.LastIndexOf(' ', columns - start);
                            if (cut <= 0) cut = Math.Min(message.Length, columns - start);
                            Put(message.Substring(0, cut), start, text, Fonts.Mono);
                            message = message.Substring(cut).TrimStart(' ');
                            y += line;
                        } while (message.Length > 0);
                    }
                    return y - top;
                }
                // A view at its end shows the newest line at the bottom.
                int height = Lay(0, false);
                Lay(AtEnd() ? Math.Min(box.Top, box.Bottom - height) : box.Top, true);
            }
        }

        protected override void ApplyColors() {
            base.ApplyColors();
            surface.BackColor = Colors.Background;
            view.BackColor = Colors.Card;
            Theme.ScrollBars(view, Colors);
            if (Rows.Count > 0) Display(Rows, false);
        }

        protected override void Relayout() {
            if (sizedFor != Fonts.Scale) {
                sizedFor = Fonts.Scale;
                MinimumSize = SizeFromClientSize(new Size(S(480), S(360)));
                ClientSize = new Size(S(800), S(600));
            }
            int pad = S(20), row = S(32), width = ClientSize.Width - 2 * pad;
            int y = pad;
            int h = status.Measure(width);
            status.SetBounds(pad, y, width, h);
            y += h + S(12);
            int bottom = ClientSize.Height - pad - row;
            int right = pad + width - close.PreferredWidth;
            close.SetBounds(right, bottom, close.PreferredWidth, row);
            right -= S(8) + copy.PreferredWidth;
            copy.SetBounds(right, bottom, copy.PreferredWidth, row);
            h = footer.Measure(right - S(16) - pad);
            footer.SetBounds(pad, bottom + (row - h) / 2, right - S(16) - pad, h);
            frame.SetBounds(pad, y, width, Math.Max(S(64), bottom - S(12) - y));
            view.SetBounds(frame.Left + S(12), frame.Top + S(8), frame.Width - S(16), frame.Height - S(16));
            surface.Size = ClientSize;
            if (Rows.Count > 0 && shownFonts != Fonts) Display(Rows, false);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && timer != null) timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
