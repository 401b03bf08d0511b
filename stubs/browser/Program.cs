/*
 * Stand-in for the browser that xdg-open starts through $BROWSER, and for the account website's
 * sign-in. It records every URL it is given in browser.log in its data folder (CYLAVEL_BROWSER_DATA,
 * else LocalApplicationData/cylavel/browser/data). For the host's link page (".../app/link?state=S")
 * it does what the website and Windows' registration of the cylavel-host scheme do after a sign-in:
 * it starts the Cylavel.exe beside it, through mono where there is no Windows, with
 * cylavel-host://link?code=<a new code>&state=S.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Web;

static class Program
{
    static readonly string Data = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYLAVEL_BROWSER_DATA"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cylavel", "browser", "data")
        : Path.GetFullPath(Environment.GetEnvironmentVariable("CYLAVEL_BROWSER_DATA"));

    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Error: usage: browser URL");
            return 2;
        }
        Directory.CreateDirectory(Data);
        Log("INFO", "open " + args[0]);
        Uri uri;
        string state = Uri.TryCreate(args[0], UriKind.Absolute, out uri) && uri.AbsolutePath.EndsWith("/app/link", StringComparison.Ordinal)
            ? HttpUtility.ParseQueryString(uri.Query)["state"] : null;
        if (string.IsNullOrEmpty(state))
            return 0;
        string link = "cylavel-host://link?code=" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + "&state=" + Uri.EscapeDataString(state);
        string app = Path.Combine(AppContext.BaseDirectory, "Cylavel.exe");
        ProcessStartInfo start = OperatingSystem.IsWindows() ? new ProcessStartInfo(app) : new ProcessStartInfo("mono") { ArgumentList = { app } };
        start.ArgumentList.Add(link);
        start.UseShellExecute = false;
        using (Process.Start(start))
            Log("INFO", "signed in; handed " + link + " to Cylavel");
        return 0;
    }

    static void Log(string level, string message)
    {
        File.AppendAllText(Path.Combine(Data, "browser.log"), DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "Z " + level.PadLeft(5) + " " + message + "\n");
    }
}
