/*
 * Reads the tail of a log file that may still be open for writing, turns timestamped entries into
 * display rows, and renders those rows as plain text or RTF. ReadTail reads backwards from the end
 * into one byte buffer, and Lines turns that buffer into at most maxLines strings. Format cleans
 * each line, recognises entries with the Entry pattern, converts their stamps to the given zone
 * and adds a day header whenever the local date changes. Lines that are not entries attach to the
 * entry before them. PlainText, Normalize and Rtf all consume Format's rows, and the colour
 * numbers in Rtf, ColorTable, LevelColor and TextColor must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylavel
{
    /// <summary>
    /// One row from Format: a day header (Kind Day), a parsed entry (Time set), or an unparsed
    /// line, which is a Continuation when it follows an entry.
    /// </summary>
    internal sealed class LogRow
    {
        internal LogKind Kind;
        /// <summary>
        /// Only parsed entries set Time, and Level is set with it; Text and Rtf use a non-null Time
        /// to recognise entries.
        /// </summary>
        internal string Time;
        internal string Level;
        internal string Message;
        internal bool Continuation;

        internal string Text
        {
            get
            {
                // The entry layout is time, two spaces, the level padded to five, two spaces, then
                // the message.
                if (Time != null) return Time + "  " + Level.PadRight(5) + "  " + Message;
                // Continuations are indented to MessageColumn so they sit under the entry's
                // message; headers and lines before any entry start at the margin.
                return Continuation ? new String(' ', HostLog.MessageColumn) + Message : Message;
            }
        }
    }

    static class HostLog
    {
        /// <summary>
        /// Requires seconds and ignores fractional seconds. Group 7 holds an optional Z or ±hh[:]mm
        /// offset, group 8 one of five levels, and group 9 an optional message.
        /// </summary>
        private static readonly Regex Entry = new Regex(
            @"^(\d{4})-(\d\d)-(\d\d)T(\d\d):(\d\d):(\d\d)(?:[.,]\d+)?(Z|[+-]\d\d:?\d\d)?\s+(TRACE|DEBUG|INFO|WARN|ERROR)(?:\s+(.*))?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches CSI terminal sequences: ESC, '[', parameter bytes, intermediate bytes and one
        /// final byte, for example ESC[31m.
        /// </summary>
        private static readonly Regex Ansi = new Regex(@"\x1B\[[0-9;?]*[ -/]*[@-~]", RegexOptions.CultureInvariant);

        internal const int TailLines = 400;
        internal const int MessageColumn = 17;            // 8 ("HH:mm:ss") + 2 + 5 ("ERROR") + 2
        private const int MaxLineLength = 2000;

        /// <summary>
        /// Retries when ReadEnd comes up short, as happens when the file shrinks during the read;
        /// on the third attempt whatever contiguous tail was read is used.
        /// </summary>
        internal static string[] ReadTail(string path, int maxLines, int maxBytes = 1024 * 1024)
        {
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                byte[] bytes;
                bool fromStart;
                if (ReadEnd(path, maxLines, maxBytes, out bytes, out fromStart) || attempt == 3)
                    return Lines(bytes, fromStart, maxLines);
            }
            return new string[0];
        }

        private static bool ReadEnd(string path, int maxLines, int maxBytes, out byte[] bytes, out bool fromStart)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // The window ends at the length seen on opening, so bytes appended later are not
                // read.
                long end = file.Length;
                long position = end;
                int lines = 0;
                bool complete = true;
                var chunks = new List<byte[]>();
                // One extra line so the oldest shown row is never cut; the retention window is
                // bounded independently by the byte limit.
                while (position > 0 && end - position < maxBytes && lines <= maxLines)
                {
                    // Each chunk is at most 64 KiB and never more than what lies before position
                    // or what remains of maxBytes. For example, a 150000-byte file is read as
                    // 65536 bytes at 84464, then 65536 at 18928, then 18928 at 0.
                    int size = (int)Math.Min(Math.Min(64 * 1024, position), maxBytes - (end - position));
                    var chunk = new byte[size];
                    file.Seek(position - size, SeekOrigin.Begin);
                    int filled = 0, read;
                    while (filled < size && (read = file.Read(chunk, filled, size - filled)) > 0) filled += read;
                    if (filled < size) { complete = false; break; } // Lost bytes: restart the window.
                    position -= size;
                    // Counting raw LF bytes is sound for UTF-8, because byte 10 never occurs
                    // inside a multibyte sequence.
                    foreach (byte b in chunk) if (b == 10) lines++;
                    chunks.Add(chunk);
                }
                // Chunks were collected newest first, so each is copied in front of the one
                // before, filling the buffer from its end back to its start.
                bytes = new byte[end - position];
                int offset = bytes.Length;
                foreach (byte[] chunk in chunks)
                {
                    offset -= chunk.Length;
                    Buffer.BlockCopy(chunk, 0, bytes, offset, chunk.Length);
                }
                fromStart = position == 0;
                return complete;
            }
        }

        private static string[] Lines(byte[] bytes, bool fromStart, int maxLines)
        {
            int start = 0;
            // If the window stopped short of the file start, its first line is partial, and any
            // UTF-8 sequence split at that boundary falls in the discarded piece; a buffer with no
            // newline is kept whole.
            if (!fromStart)
            {
                int first = Array.IndexOf(bytes, (byte)10); // drop the partial first line
                if (first >= 0) start = first + 1;
            }
            string[] lines = new UTF8Encoding(false).GetString(bytes, start, bytes.Length - start).Split('\n');
            int count = lines.Length;
            // A terminating newline leaves an empty last element. For example, "a\nb\nc\n" splits
            // into four elements, count becomes 3, and with maxLines 2 only b and c are returned.
            if (count > 0 && lines[count - 1].Length == 0) count--;
            int from = Math.Max(0, count - maxLines);
            var result = new string[count - from];
            for (int i = 0; i < result.Length; i++) result[i] = lines[from + i].TrimEnd('\r');
            return result;
        }

        internal static List<LogRow> Format(IEnumerable<string> lines, TimeZoneInfo zone, DateTime today)
        {
            var rows = new List<LogRow>();
            // MinValue makes the first parsed entry open a day header.
            DateTime day = DateTime.MinValue;
            LogKind kind = LogKind.Plain; bool open = false;
            foreach (string raw in lines)
            {
                string line = Clean(raw);
                // Lines that are empty after cleaning produce no row.
                if (line.Trim().Length == 0) continue;
                DateTimeOffset stamp; string level, message;
                if (!TryParse(line, out stamp, out level, out message))
                {
                    // An unparsed line takes the kind, and so the colour, of the last entry and is
                    // marked as its continuation; before the first entry it is Plain.
                    rows.Add(new LogRow { Kind = open ? kind : LogKind.Plain, Message = line, Continuation = open });
                    continue;
                }
                DateTimeOffset local = TimeZoneInfo.ConvertTime(stamp, zone);
                // Dates are compared after conversion to zone, so one UTC day can fall under two
                // headers.
                if (local.Date != day)
                {
                    day = local.Date;
                    // Invariant culture gives English weekday and month names whatever the
                    // machine's settings.
                    string date = day.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture);
                    rows.Add(new LogRow { Kind = LogKind.Day, Message = "── " + (day == today.Date ? "Today, " + date : date) + " ──" });
                }
                kind = KindOf(level);
                open = true;
                rows.Add(new LogRow { Kind = kind, Time = local.ToString("HH:mm:ss", CultureInfo.InvariantCulture), Level = level, Message = message });
            }
            return rows;
        }

        internal static string PlainText(IEnumerable<LogRow> rows) { return String.Join("\r\n", rows.Select(r => r.Text)); }

        /// <summary>
        /// Input is split on '\n' only, because Clean later drops the '\r'. Passing MinValue as
        /// today does not matter, since the Day rows are filtered out. Other lines are returned
        /// without their continuation indent.
        /// </summary>
        internal static string Normalize(string output, TimeZoneInfo zone)
        {
            var rows = Format((output ?? "").Split('\n'), zone, DateTime.MinValue);
            return String.Join("\r\n", rows.Where(r => r.Kind != LogKind.Day).Select(r => r.Time != null ? r.Text : r.Message));
        }

        internal static string Rtf(IList<LogRow> rows, string font, float points, int indent, Palette palette)
        {
            var rtf = new StringBuilder(rows.Count * 160 + TailLines);
            rtf.Append(@"{\rtf1\ansi\deff0\uc1{\fonttbl{\f0\fmodern\fprq1\fcharset0 ").Append(font).Append(@";}}");
            // The lone ';' is the automatic colour, entry 0, so the palette colours become \cf1 to
            // \cf6.
            rtf.Append(@"{\colortbl ;");
            foreach (var c in ColorTable(palette))
                rtf.Append(@"\red").Append(c.R).Append(@"\green").Append(c.G).Append(@"\blue").Append(c.B).Append(';');
            rtf.Append('}');
            // \fs takes half-points, so 9 points gives \fs18.
            rtf.Append(@"\viewkind4\f0\fs").Append((int)Math.Round(points * 2)).Append(' ');
            // Scales a pixel size meant for a 12-point font to the chosen size, in twips (20 per
            // point). At 9 points twips(16) = round(9*20*16/12) = 240.
            Func<float, string> twips = px => ((int)Math.Round(points * 20 * px / 12)).ToString(CultureInfo.InvariantCulture);
            string para = @"\sl-" + twips(16) + @"\slmult0"; // Fixed 16px line height regardless of monitor scale.
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // \par separates rows, so no empty paragraph follows the last one.
                if (i > 0) rtf.Append(@"\par").Append("\r\n");
                if (row.Kind == LogKind.Day)
                {
                    // Headers get space before them except as the first row; colour 5 is
                    // palette.Primary.
                    rtf.Append(@"\pard").Append(para).Append(i > 0 ? @"\sb" + twips(8) : "").Append(@"\sa").Append(twips(3));
                    rtf.Append(@"\cf5\b "); Escape(rtf, row.Message); rtf.Append(@"\b0");
                }
                else if (row.Time != null)
                {
                    bool loud = row.Kind == LogKind.Error || row.Kind == LogKind.Warn;
                    // A hanging indent: \fi-indent pulls the first line back to the margin while
                    // wrapped lines start at indent.
                    rtf.Append(@"\pard").Append(para).Append(@"\li").Append(indent).Append(@"\fi-").Append(indent);
                    // The space after \cf2 only ends the control word; likewise the first of the
                    // three spaces below, so two spaces show, matching Text.
                    rtf.Append(@"\cf2 ").Append(row.Time).Append("  ");
                    rtf.Append(@"\cf").Append(LevelColor(row.Kind)).Append(loud ? @"\b " : " ").Append(row.Level.PadRight(5)).Append(loud ? @"\b0" : "");
                    rtf.Append(@"\cf").Append(TextColor(row.Kind)).Append("   ");
                    Escape(rtf, row.Message);
                }
                else
                {
                    // Continuations share the wrapped-text indent; other plain lines start at the
                    // margin.
                    rtf.Append(@"\pard").Append(para).Append(@"\li").Append(row.Continuation ? indent : 0).Append(@"\cf").Append(TextColor(row.Kind)).Append(' ');
                    Escape(rtf, row.Message);
                }
            }
            return rtf.Append('}').ToString();
        }

        // The RTF colour table; \cfN is entry N - 1.
        internal static System.Drawing.Color[] ColorTable(Palette palette)
        {
            // The order fixes the \cf numbers used elsewhere: 1 Text, 2 MutedText, 3 Error, 4
            // Warning, 5 Primary, 6 Success.
            return new[] { palette.Text, palette.MutedText, palette.Error, palette.Warning, palette.Primary, palette.Success };
        }

        internal static int LevelColor(LogKind kind)
        {
            // Info levels take Success; debug, trace and any other kind are muted.
            switch (kind) { case LogKind.Error: return 3; case LogKind.Warn: return 4; case LogKind.Info: return 6; default: return 2; }
        }

        internal static int TextColor(LogKind kind)
        {
            // Errors and warnings are coloured whole; debug and trace text is muted; info and
            // plain lines use the normal text colour.
            switch (kind) { case LogKind.Error: return 3; case LogKind.Warn: return 4; case LogKind.Debug: case LogKind.Trace: return 2; default: return 1; }
        }

        // \uN is the charset-independent form; surrogate pairs become two consecutive units
        // with a fallback each.
        private static void Escape(StringBuilder rtf, string text)
        {
            foreach (char unit in text)
            {
                if (unit == '\\' || unit == '{' || unit == '}') rtf.Append('\\').Append(unit);
                else if (unit < 128) rtf.Append(unit);
                else rtf.Append(@"\u").Append((short)unit).Append('?');
            }
        }

        /// <summary>
        /// Entry admits only five levels, so the default is reached by TRACE.
        /// </summary>
        private static LogKind KindOf(string level)
        {
            switch (level)
            {
                case "ERROR": return LogKind.Error;
                case "WARN": return LogKind.Warn;
                case "INFO": return LogKind.Info;
                case "DEBUG": return LogKind.Debug;
                default: return LogKind.Trace;
            }
        }

        private static bool TryParse(string line, out DateTimeOffset stamp, out string level, out string message)
        {
            stamp = default(DateTimeOffset); level = message = null;
            Match match = Entry.Match(line);
            if (!match.Success) return false;
            Func<int, int> at = group => Int32.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
            try
            {
                var offset = TimeSpan.Zero;
                string text = match.Groups[7].Value;
                // A missing offset or Z leaves zero, so such stamps are read as UTC. Both "+05:30"
                // and "+0530" give digits "0530", an offset of 5h30m, while "-0800" gives minus
                // eight hours.
                if (text.Length > 1)
                {
                    string digits = text.Substring(1).Replace(":", "");
                    offset = new TimeSpan(Int32.Parse(digits.Substring(0, 2), CultureInfo.InvariantCulture), Int32.Parse(digits.Substring(2, 2), CultureInfo.InvariantCulture), 0);
                    if (text[0] == '-') offset = offset.Negate();
                }
                // An out-of-range field, such as month 13 or an offset beyond 14 hours, throws an
                // ArgumentException subclass, and the line is then treated as unparsed.
                stamp = new DateTimeOffset(at(1), at(2), at(3), at(4), at(5), at(6), offset);
            }
            catch (ArgumentException) { return false; }
            level = match.Groups[8].Value;
            // An entry with nothing after its level gets an empty message.
            message = match.Groups[9].Value;
            return true;
        }

        private static string Clean(string line)
        {
            // Escape sequences go first, since the filter below would drop only the ESC and leave
            // their parameters as visible text.
            if (line.IndexOf('\x1B') >= 0) line = Ansi.Replace(line, "");
            var clean = new StringBuilder(line.Length);
            foreach (char c in line)
            {
                if (c == '\t') clean.Append("    ");
                else if (c >= 32 && c != 127) clean.Append(c);
            }
            string text = clean.ToString().TrimEnd();
            if (text.Length > MaxLineLength)
            {
                // A long line keeps 2000 characters plus " …", or 1999 when index 1999 holds a
                // high surrogate.
                int cut = Char.IsHighSurrogate(text[MaxLineLength - 1]) ? MaxLineLength - 1 : MaxLineLength; // Never split a pair
                text = text.Substring(0, cut) + " …";
            }
            return text;
        }
    }
}
