/*
 * A line or paragraph of text in one face and ink. Measure lays it out at a width: words wrap
 * unless Wrap is off, MaxLines caps the lines and the last one shown ends with an ellipsis, and a
 * MiddleEllipsis title keeps to one line by cutting out its middle. A dot or an icon glyph may
 * stand before the text, which then wraps under itself. Render lays out again at its own width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Cylavel
{
    internal sealed class TextLine : Element
    {
        /// <summary>
        /// What the line is for, as the window dumps name it.
        /// </summary>
        internal readonly string Role;
        private readonly Face face;
        internal Ink Ink;
        internal bool Wrap = true;
        /// <summary>
        /// 0 shows every line.
        /// </summary>
        internal int MaxLines;
        internal bool MiddleEllipsis;
        internal bool Dot;
        internal string Glyph;

        internal TextLine(string role, Face face, Ink ink)
        {
            Role = role;
            this.face = face;
            Ink = ink;
        }

        /// <summary>
        /// The width the text takes on one line, with its dot or glyph; set by Measure.
        /// </summary>
        internal int NaturalWidth { get; private set; }

        internal int Measure(int width)
        {
            NaturalWidth = Indent + Draw.Width(Text, Fonts.Of(face));
            return Lines(width).Count * Fonts.Line(face);
        }

        private int Indent { get { return Dot ? S(16) : Glyph != null ? S(20) : 0; } }

        private List<string> Lines(int width)
        {
            Font font = Fonts.Of(face);
            int room = Math.Max(1, width - Indent);
            var lines = new List<string>();
            if (MiddleEllipsis || !Wrap)
            {
                lines.Add(MiddleEllipsis ? Middle(Text, font, room) : Text);
                return lines;
            }
            foreach (string paragraph in Text.Replace("\r\n", "\n").Split('\n'))
            {
                string line = null;
                foreach (string word in paragraph.Split(' '))
                {
                    string longer = line == null ? word : line + " " + word;
                    if (line != null && Draw.Width(longer, font) > room) { lines.Add(line); line = word; }
                    else line = longer;
                }
                lines.Add(line);
            }
            if (MaxLines > 0 && lines.Count > MaxLines)
            {
                // The last line shown runs on into the rest, which Draw.Text cuts with an ellipsis.
                lines[MaxLines - 1] += " " + string.Join(" ", lines.Skip(MaxLines));
                lines.RemoveRange(MaxLines, lines.Count - MaxLines);
            }
            return lines;
        }

        /// <summary>
        /// Drops characters from the middle until the start, an ellipsis and the end fit.
        /// </summary>
        private static string Middle(string text, Font font, int room)
        {
            if (Draw.Width(text, font) <= room) return text;
            for (int keep = text.Length - 1; keep > 0; keep--)
            {
                string cut = text.Substring(0, (keep + 1) / 2) + "…" + text.Substring(text.Length - keep / 2);
                if (Draw.Width(cut, font) <= room) return cut;
            }
            return "…";
        }

        internal override void Render(Graphics g, bool offscreen)
        {
            Ground(g);
            Color ink = Colors.Of(Ink);
            int line = Fonts.Line(face), indent = Indent;
            if (Dot)
            {
                int d = S(8);
                GraphicsState state = g.Save();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(ink)) g.FillEllipse(brush, 0, (line - d) / 2f, d, d);
                g.Restore(state);
            }
            else if (Glyph != null)
            {
                Draw.Text(g, Glyph, Fonts.Icons, new Rectangle(0, 0, S(16), line), ink, TextFormatFlags.HorizontalCenter);
            }
            List<string> lines = Lines(Width);
            for (int i = 0; i < lines.Count; i++)
                Draw.Text(g, lines[i], Fonts.Of(face), new Rectangle(indent, i * line, Math.Max(1, Width - indent), line), ink, TextFormatFlags.Default);
        }
    }
}
