using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Cylavel.Tests
{
    public class HostLogTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cylavel-log-" + Guid.NewGuid().ToString("N"));
        private static readonly TimeZoneInfo Plus2 = TimeZoneInfo.CreateCustomTimeZone("plus2", TimeSpan.FromHours(2), "plus2", "plus2");

        public HostLogTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        private static string Lines(int first, int last)
        {
            return string.Concat(Enumerable.Range(first, last - first + 1).Select(i => "2026-10-06T17:59:38.000000Z  INFO line " + i + " grüße\n"));
        }

        [Fact]
        public void ReadTailGivesTheNewestLinesOfAGrowingOrTruncatedLog()
        {
            string log = Path.Combine(folder, "host.log");
            using (var stream = new FileStream(log, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                Action<string> write = text => { var bytes = Encoding.UTF8.GetBytes(text); stream.Write(bytes, 0, bytes.Length); stream.Flush(); };
                write(Lines(1, 500));
                var tail = HostLog.ReadTail(log, 100);
                Assert.Equal(100, tail.Length);
                Assert.EndsWith(" line 401 grüße", tail[0]);
                Assert.EndsWith(" line 500 grüße", tail[99]);

                write("2026-10-06T18:00:00.000000Z  WARN still being written");
                tail = HostLog.ReadTail(log, 100);
                Assert.EndsWith(" line 402 grüße", tail[0]);
                Assert.Equal("2026-10-06T18:00:00.000000Z  WARN still being written", tail[99]);

                stream.SetLength(0);
                write(Lines(1, 3));
                Assert.Equal(3, HostLog.ReadTail(log, 100).Length);
            }
            // The byte limit cuts the oldest, partial line away.
            var bounded = HostLog.ReadTail(log, 100, 60);
            Assert.True(bounded.Length == 1 && bounded[0].EndsWith(" line 3 grüße"));
            File.WriteAllText(log, "");
            Assert.Empty(HostLog.ReadTail(log, 100));
            Assert.Throws<FileNotFoundException>(() => HostLog.ReadTail(Path.Combine(folder, "none.log"), 100));
        }

        [Fact]
        public void FormatAddsDayRowsAndKeepsAnErrorsKindOnItsFurtherLines()
        {
            var rows = HostLog.Format(new[]
            {
                "    0: the end of an entry the tail cut off",
                "2026-10-03T16:51:27.123456Z  INFO host online",
                "2026-10-05T22:30:00+01:00 DEBUG\tdetail",
                "2026-10-06T17:59:38.039272Z ERROR Failed to write packet",
                "Caused by:",
                "",
                "\u001b[2m2026-10-06T18:00:15.894523Z\u001b[0m \u001b[33m WARN\u001b[0m audio restarted",
                "2026-10-06T18:00:16Z TRACE poll",
            }, Plus2, new DateTime(2026, 10, 6));
            Assert.Equal(new[]
            {
                "    0: the end of an entry the tail cut off",
                "── Saturday 3 October 2026 ──",
                "18:51:27  INFO   host online",
                "── Monday 5 October 2026 ──",
                "23:30:00  DEBUG  detail",
                "── Today, Tuesday 6 October 2026 ──",
                "19:59:38  ERROR  Failed to write packet",
                "                 Caused by:",
                "20:00:15  WARN   audio restarted",
                "20:00:16  TRACE  poll",
            }, rows.Select(r => r.Text));
            Assert.Equal(new[] { LogKind.Plain, LogKind.Day, LogKind.Info, LogKind.Day, LogKind.Debug, LogKind.Day, LogKind.Error, LogKind.Error, LogKind.Warn, LogKind.Trace },
                rows.Select(r => r.Kind).ToArray());
            Assert.True(rows[7].Continuation && !rows[0].Continuation);
            Assert.DoesNotContain("\n", HostLog.PlainText(rows).Replace("\r\n", ""));
            Assert.Equal(2002, HostLog.Format(new[] { new string('y', 3000) }, Plus2, DateTime.Today)[0].Message.Length);
        }

        [Fact]
        public void RtfCarriesThePalettesColoursAndEscapesText()
        {
            var rows = HostLog.Format(new[] { "2026-10-06T17:59:38Z ERROR nicht verfügbar {braces} \\path", "Caused by: 😀" }, Plus2, DateTime.MinValue);
            string rtf = HostLog.Rtf(rows, "Consolas", 9f, 1530, Palette.Dark);
            var c = new[] { Palette.Dark.Text, Palette.Dark.MutedText, Palette.Dark.Error, Palette.Dark.Warning, Palette.Dark.Primary, Palette.Dark.Success };
            Assert.Contains(@"{\colortbl ;" + string.Concat(c.Select(x => @"\red" + x.R + @"\green" + x.G + @"\blue" + x.B + ";")) + "}", rtf);
            Assert.Contains(@"{\f0\fmodern\fprq1\fcharset0 Consolas;}", rtf);
            Assert.Contains(@"\fs18 ", rtf);
            Assert.Contains(@"\cf5\b ── Tuesday 6 October 2026 ──", rtf.Replace(@"\u9472?", "─"));
            Assert.Contains(@"\li1530\fi-1530\cf2 19:59:38  \cf3\b ERROR\b0\cf3   nicht verf\u252?gbar \{braces\} \\path", rtf);
            Assert.Contains(@"\li1530\cf3 Caused by: \u-10179?\u-8704?", rtf);
            Assert.EndsWith("}", rtf);
        }
    }
}
