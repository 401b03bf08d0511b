/*
 * Types that the dashboard fills from the host's JSON and reads from. JavaScriptSerializer fills
 * HostInfo from the output of status --json in Host.Info, and fills RuntimeInfo from the file at
 * runtimePath in Host.Runtime. HostResult is built by Host.Exec and Host.Download for each host
 * run, and its helpers answer lookups on the decoded JSON with a null fallback. ReachabilityInfo
 * turns the runtime's reachability into one line of status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace Cylavel
{
    // The fields of the host's status --json output.
    internal sealed class HostInfo
    {
        /// <summary>
        /// Host.Info rejects the whole result when version or apiBase is null, so both must be
        /// present.
        /// </summary>
        public string version { get; set; }
        public string apiBase { get; set; }
        public string deviceName { get; set; }
        public string deviceId { get; set; }
        public string logPath { get; set; }
        /// <summary>
        /// Host.Runtime reads and deserializes this file, and returns null if reading or parsing
        /// fails.
        /// </summary>
        public string runtimePath { get; set; }
        public bool paired { get; set; }
        public bool linkConfirmationPending { get; set; }
        public bool signalingConfigured { get; set; }
        public bool autostart { get; set; }
        public string encoderPreference { get; set; }
        public int maxFps { get; set; }
        public int maxBitrateKbps { get; set; }
        public string accountEmail { get; set; }
        public string accountState { get; set; }
        public LinkInfo link { get; set; }
        public UpdateInfo update { get; set; }
        public int viewers { get; set; }
    }

    internal sealed class UpdateInfo
    {
        public bool available { get; set; }
        public string latest { get; set; }
        public string current { get; set; }
        public bool snoozed { get; set; }
        public long checkedAtMs { get; set; }
    }

    internal sealed class LinkInfo
    {
        public string state { get; set; }
        public string url { get; set; }
        public string reason { get; set; }
        public string error { get; set; }
        public long startedAtMs { get; set; }
    }

    internal sealed class RuntimeInfo
    {
        public int pid { get; set; }
        public string deviceId { get; set; }
        public long updatedAtMs { get; set; }
        public long lastHeartbeatMs { get; set; }
        public bool signalingReady { get; set; }
        public string lastError { get; set; }
        public ReachabilityInfo reachability { get; set; }
    }

    internal sealed class ReachabilityInfo
    {
        public string state { get; set; }
        public string method { get; set; }
        public int port { get; set; }
        /// <summary>
        /// Stays null when the value is not reported; Line treats only an explicit true as double
        /// NAT.
        /// </summary>
        public bool? doubleNat { get; set; }

        // One line for the window; warning is set when reach is limited.
        internal string Line(out bool warning)
        {
            // A port of zero or less falls back to 47821 for display only. For example, port 0 in
            // the limited state reads "forward UDP 47821".
            int shown = port > 0 ? port : 47821;
            warning = state == "limited";
            if (state == "anywhere")
            {
                if (method == "open") return string.Format("Reachable from other networks (UDP port {0} is open)", shown);
                // Each of these automatic mapping methods gives the same text, and an unknown
                // method gives the plain line.
                if (method == "pcp" || method == "nat-pmp" || method == "upnp") return "Reachable from other networks (router port forwarding)";
                return "Reachable from other networks";
            }
            // Any state other than "anywhere" or "limited" gives no line, and warning is false.
            if (state != "limited") return null;
            if (doubleNat == true) return "Limited reach — your provider shares its internet address; turn on IPv6 in your router";
            return string.Format("Limited reach — enable UPnP on your router or forward UDP {0} to this computer", shown);
        }
    }

    // One host invocation's exit status, its captured output and the JSON decoded from stdout.
    internal sealed class HostResult
    {
        internal const string NoAnswer = "The host did not answer. Please try again.";

        internal int ExitCode;
        /// <summary>
        /// Both start empty rather than null. Download leaves Output empty when no final JSON line
        /// arrives.
        /// </summary>
        internal string Output = "";
        internal string Error = "";
        internal Dictionary<string, object> Json;

        internal bool Ok
        {
            get
            {
                object ok;
                // Only a JSON boolean true counts; a string "true" or the number 1 does not.
                return Json != null && Json.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
            }
        }

        internal string Text(string key)
        {
            object value;
            if (Json == null || !Json.TryGetValue(key, out value)) return null;
            // A key whose value is not a string also gives null.
            return value as string;
        }

        internal bool? Flag(string key)
        {
            object value;
            if (Json == null || !Json.TryGetValue(key, out value) || !(value is bool)) return null;
            return (bool)value;
        }

        // A result's own answer; only a failure with none recorded falls back to diagnosing.
        internal string Message
        {
            get
            {
                var answer = Text("error");
                if (!string.IsNullOrWhiteSpace(answer)) return answer.Trim();
                // Order of precedence: first the trimmed JSON "error", then the last "Error: "
                // line of stderr, then NoAnswer.
                return ErrorLine(Error) ?? NoAnswer;
            }
        }

        // The "Error: ..." line at the end of captured logs, for a result that recorded none.
        internal static string ErrorLine(string stderr)
        {
            // Splitting on '\n' after turning CRLF into LF stops a stray '\r' from staying on each
            // line.
            var lines = (stderr ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                if (!lines[i].StartsWith("Error: ", StringComparison.Ordinal)) continue;
                // Wrapped or pretty-printed JSON continues past this line; keeping only its
                // opening word would surface mangled output as the user's error.
                var rest = string.Join("\n", lines.Skip(i).ToArray()).Substring(7).Trim();
                // For stderr "log\nError: bad\n  detail", rest is "bad\n  detail". A bare "Error:
                // " gives an empty rest, which returns null, so Message falls back to NoAnswer.
                return rest.Length > 0 ? rest : null;
            }
            return null;
        }
    }
}
