/*
 * Stand-in for cylavel-host.exe, the host Cylavel drives. Its state lives in config.json in its data
 * folder (CYLAVEL_HOST_DATA, else LocalApplicationData/cylavel/cylavel-host/data), beside host.log and
 * runtime-status.json; settings.json there names the service address, the account's email and an
 * update feed folder. Every answer is computed from those files; nothing is reached over the network.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

sealed class Config
{
    public string DeviceId { get; set; }
    public string DeviceName { get; set; }
    public bool Paired { get; set; }
    public bool LinkConfirmationPending { get; set; }
    public bool SignalingConfigured { get; set; }
    public bool Autostart { get; set; }
    public string EncoderPreference { get; set; } = "auto";
    public int MaxFps { get; set; } = 120;
    public int MaxBitrateKbps { get; set; } = 100000;
    public string AccountEmail { get; set; }
    public string AccountState { get; set; } = "none";
    public Link Link { get; set; }
    public string Latest { get; set; }
    public string Snoozed { get; set; }
    public long CheckedAtMs { get; set; }
}

sealed class Link
{
    public string State { get; set; }
    public string Url { get; set; }
    public string Reason { get; set; }
    public string Error { get; set; }
    public long StartedAtMs { get; set; }
}

sealed class Settings
{
    public string ApiBase { get; set; } = "https://cylavel.example";
    public string AccountEmail { get; set; } = "alex@example.com";
    public string UpdateFeed { get; set; }
}

// manifest.json in the update feed folder: the newest version and its setup file there.
sealed class Manifest
{
    public string Version { get; set; }
    public string File { get; set; }
}

sealed class Failure : Exception
{
    public readonly string Reason;
    public Failure(string reason, string message) : base(message) { Reason = reason; }
}

static class Program
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    static readonly string Data = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYLAVEL_HOST_DATA"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cylavel", "cylavel-host", "data")
        : Path.GetFullPath(Environment.GetEnvironmentVariable("CYLAVEL_HOST_DATA"));
    static readonly string ConfigPath = Path.Combine(Data, "config.json"), SettingsPath = Path.Combine(Data, "settings.json");
    static readonly string LogPath = Path.Combine(Data, "host.log"), RuntimePath = Path.Combine(Data, "runtime-status.json");
    static readonly string Current = typeof(Program).Assembly.GetName().Version.ToString(3);
    static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

    static int Main(string[] args)
    {
        bool json = args.Contains("--json");
        string[] words = args.Where(a => a != "--json").ToArray();
        try
        {
            Directory.CreateDirectory(Data);
            return Execute(words, Load<Config>(ConfigPath, false), Load<Settings>(SettingsPath, true));
        }
        catch (Exception error)
        {
            string reason = error is Failure failure ? failure.Reason : "disk";
            if (json) Answer(new { ok = false, reason, error = error.Message });
            else Console.Error.WriteLine("Error: " + error.Message);
            return 1;
        }
    }

    static int Execute(string[] words, Config c, Settings s)
    {
        string command = string.Join(" ", words.Take(2));
        if (c.Link != null && c.Link.State == "waiting" && Now - c.Link.StartedAtMs > 10 * 60 * 1000)
        {
            c.Link.State = "expired";
            c.Link.Reason = "expired";
        }
        switch (words.Length == 0 ? "" : words[0])
        {
            case "status":
                return Answer(new
                {
                    version = Current, s.ApiBase, c.DeviceName, c.DeviceId, LogPath, RuntimePath, c.Paired, c.LinkConfirmationPending,
                    c.SignalingConfigured, c.Autostart, c.EncoderPreference, c.MaxFps, c.MaxBitrateKbps, c.AccountEmail, c.AccountState, c.Link,
                    update = new { available = Newer(c.Latest), latest = c.Latest, current = Current, snoozed = c.Latest != null && c.Snoozed == c.Latest, c.CheckedAtMs },
                    viewers = 0
                });
            case "run":
                return Serve(c);
            case "pair":
                if (words.Length != 2 || !Regex.IsMatch(words[1], "^[A-Z0-9]{6}$"))
                    throw new Failure("code", "That code is not valid. Enter the six-character code from Add computer in your dashboard.");
                return Linked(c, s, false);
            case "unlink":
                bool removed = c.Paired && c.AccountState == "linked";
                Unlink(c);
                return Answer(new { ok = true, removedFromAccount = removed });
            case "unpair":
                Unlink(c);
                return 0;
        }
        switch (command)
        {
            case "link begin":
                string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                c.Link = new Link { State = "waiting", Url = s.ApiBase.TrimEnd('/') + "/app/link?state=" + state, StartedAtMs = Now };
                Save(c);
                return Answer(new { ok = true, url = c.Link.Url });
            case "link cancel":
                c.Link = null;
                Save(c);
                return Answer(new { ok = true });
            case "link finish":
                Uri uri;
                if (!Uri.TryCreate((Console.In.ReadLine() ?? "").Trim(), UriKind.Absolute, out uri) || uri.Scheme != "cylavel-host" || uri.Host != "link"
                    || c.Link == null || c.Link.State != "waiting" || string.IsNullOrEmpty(HttpUtility.ParseQueryString(uri.Query)["code"])
                    || HttpUtility.ParseQueryString(uri.Query)["state"] != HttpUtility.ParseQueryString(new Uri(c.Link.Url).Query)["state"])
                {
                    Answer(new { ok = false, ignored = true });
                    Console.Error.WriteLine("ignored a link this computer did not start");
                    return 2;
                }
                return Linked(c, s, true);
            case "link confirm":
                if (!c.Paired || !c.LinkConfirmationPending || (Console.In.ReadLine() ?? "").Trim() != c.DeviceId)
                    throw new Failure("device", "This link could not be confirmed. Please try again.");
                c.LinkConfirmationPending = false;
                Save(c);
                Log("INFO", "link to " + c.AccountEmail + " confirmed on this computer");
                return Answer(new { ok = true });
            case "autostart enable":
            case "autostart disable":
                c.Autostart = words[1] == "enable";
                Save(c);
                Console.WriteLine("Start at sign-in is " + (c.Autostart ? "on." : "off."));
                return 0;
            case "update check":
                Manifest feed = Feed(s);
                c.Latest = feed == null ? null : feed.Version;
                c.CheckedAtMs = Now;
                Save(c);
                return Answer(new { ok = true, current = Current, latest = c.Latest, available = Newer(c.Latest), snoozed = c.Latest != null && c.Snoozed == c.Latest });
            case "update later":
                c.Snoozed = c.Latest;
                Save(c);
                return Answer(new { ok = true });
            case "update download":
                return Download(Feed(s), s.UpdateFeed);
        }
        if (words.Length > 0 && words[0] == "settings") return Configure(c, words);
        throw new Failure("usage", "Unknown command: " + (command.Length == 0 ? "(none)" : command) + ".");
    }

    // Links the computer to the account in the settings; a link finished from the browser waits for
    // the account to be confirmed here, a code typed here does not.
    static int Linked(Config c, Settings s, bool pending)
    {
        c.Paired = c.SignalingConfigured = true;
        c.LinkConfirmationPending = pending;
        c.AccountState = "linked";
        c.AccountEmail = s.AccountEmail;
        c.DeviceId = Guid.NewGuid().ToString();
        c.DeviceName = Environment.MachineName;
        c.Link = null;
        Save(c);
        Log("INFO", "linked \"" + c.DeviceName + "\" to " + c.AccountEmail + " as " + c.DeviceId.Substring(0, 8));
        return Answer(new { ok = true, c.DeviceName, c.AccountEmail });
    }

    static void Unlink(Config c)
    {
        if (c.Paired) Log("INFO", "unlinked \"" + c.DeviceName + "\" from " + c.AccountEmail);
        c.Paired = c.SignalingConfigured = c.LinkConfirmationPending = false;
        c.AccountState = "none";
        c.AccountEmail = c.DeviceId = c.DeviceName = null;
        c.Link = null;
        Save(c);
    }

    static int Configure(Config c, string[] words)
    {
        string encoder = c.EncoderPreference;
        int fps = c.MaxFps, bitrate = c.MaxBitrateKbps;
        for (int i = 1; i < words.Length; i += 2)
        {
            string value = i + 1 < words.Length ? words[i + 1] : null;
            if (value == null) throw new Failure("usage", "Missing value for " + words[i] + ".");
            if (words[i] == "--encoder")
            {
                if (value != "auto" && value != "hardware" && value != "software") throw new Failure("usage", "The video encoder must be auto, hardware or software.");
                encoder = value;
            }
            else if (words[i] == "--fps")
            {
                if (!int.TryParse(value, out fps) || fps < 1 || fps > 120) throw new Failure("usage", "The maximum FPS must be a whole number from 1 to 120.");
            }
            else if (words[i] == "--bitrate")
            {
                if (!int.TryParse(value, out bitrate) || bitrate < 500 || bitrate > 200000) throw new Failure("usage", "The maximum bitrate must be from 500 to 200000 kbps.");
            }
            else throw new Failure("usage", "Unknown setting: " + words[i] + ".");
        }
        c.EncoderPreference = encoder;
        c.MaxFps = fps;
        c.MaxBitrateKbps = bitrate;
        Save(c);
        Log("INFO", "settings: encoder " + encoder + ", at most " + fps + " fps and " + bitrate + " kbps");
        return 0;
    }

    // Runs until Host.Stop sets the stop event or, where named events do not exist, kills it.
    static int Serve(Config c)
    {
        if (!c.Paired || c.AccountState != "linked" || c.LinkConfirmationPending || !c.SignalingConfigured)
        {
            Log("WARN", !c.Paired || c.AccountState != "linked" ? "this computer is not linked; not starting"
                : c.LinkConfirmationPending ? "the link is not confirmed on this computer yet; not starting" : "this link has no connection settings; not starting");
            return 78;
        }
        EventWaitHandle stop;
        try { stop = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\Cylavel-stop-" + Environment.ProcessId); }
        catch (PlatformNotSupportedException) { stop = new EventWaitHandle(false, EventResetMode.ManualReset); }
        Log("INFO", "host \"" + c.DeviceName + "\" online as " + c.DeviceId.Substring(0, 8));
        do
        {
            long now = Now;
            File.WriteAllText(RuntimePath, JsonSerializer.Serialize(new { pid = Environment.ProcessId, c.DeviceId, updatedAtMs = now, lastHeartbeatMs = now, signalingReady = true, lastError = (string)null }, Json));
        }
        while (!stop.WaitOne(2000));
        Log("INFO", "host stopped");
        return 0;
    }

    static Manifest Feed(Settings s)
    {
        if (string.IsNullOrEmpty(s.UpdateFeed)) return null;
        try { return JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(s.UpdateFeed, "manifest.json")), Json); }
        catch (Exception) { throw new Failure("manifest", "Could not check for updates. Check your connection and try again."); }
    }

    static bool Newer(string latest)
    {
        Version version;
        return latest != null && Version.TryParse(latest.Split('-')[0], out version) && version > Version.Parse(Current);
    }

    // Copies the offered setup file from the feed into the data folder, reporting progress per chunk.
    static int Download(Manifest feed, string folder)
    {
        if (feed == null || !Newer(feed.Version)) throw new Failure("none", "Cylavel is up to date.");
        string target = Path.Combine(Data, Path.GetFileName(feed.File ?? ""));
        FileStream from, to;
        try { from = File.OpenRead(Path.Combine(folder, feed.File ?? "")); }
        catch (Exception) { throw new Failure("network", "Could not download the update. Check your connection and try again."); }
        using (from)
        {
            try { to = File.Create(target); }
            catch (Exception error) { throw new Failure("disk", "Could not save the update: " + error.Message); }
            using (to)
            {
                byte[] buffer = new byte[65536];
                int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read);
                    Answer(new { progress = new { received = to.Length, total = from.Length } });
                }
            }
        }
        Log("INFO", "downloaded the update " + feed.Version + " to " + target);
        return Answer(new { ok = true, version = feed.Version, path = target });
    }

    // A missing file gives the defaults; a missing settings file is written so it can be edited.
    static T Load<T>(string path, bool write) where T : new()
    {
        if (File.Exists(path)) return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json);
        T fresh = new T();
        if (write) File.WriteAllText(path, JsonSerializer.Serialize(fresh, new JsonSerializerOptions(Json) { WriteIndented = true }));
        return fresh;
    }

    static void Save(Config c)
    {
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(c, Json));
    }

    static int Answer(object value)
    {
        Console.WriteLine(JsonSerializer.Serialize(value, Json));
        return 0;
    }

    static void Log(string level, string message)
    {
        File.AppendAllText(LogPath, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", System.Globalization.CultureInfo.InvariantCulture) + "Z " + level.PadLeft(5) + " " + message + "\n");
    }
}
