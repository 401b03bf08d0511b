/*
 * Stand-in for cylavel-client.exe, the viewer. With --link-stdin it records the link line it is
 * handed in client.log in its data folder (CYLAVEL_CLIENT_DATA, else
 * LocalApplicationData/cylavel/cylavel-client/data); with no arguments it stays open, as a viewer
 * window would, until it is closed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

static class Program
{
    static readonly string Data = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYLAVEL_CLIENT_DATA"))
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cylavel", "cylavel-client", "data")
        : Path.GetFullPath(Environment.GetEnvironmentVariable("CYLAVEL_CLIENT_DATA"));

    static int Main(string[] args)
    {
        Directory.CreateDirectory(Data);
        if (args.Length == 1 && args[0] == "--link-stdin")
        {
            string link = (Console.In.ReadLine() ?? "").Trim();
            Uri uri;
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "cylavel")
            {
                Log("WARN", "not a viewer link: " + link);
                return 2;
            }
            Log("INFO", "link " + link);
            return 0;
        }
        if (args.Length != 0)
        {
            Console.Error.WriteLine("Error: unknown arguments.");
            return 2;
        }
        Log("INFO", "viewer window open, pid " + Environment.ProcessId);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    static void Log(string level, string message)
    {
        File.AppendAllText(Path.Combine(Data, "client.log"), DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff", CultureInfo.InvariantCulture) + "Z " + level.PadLeft(5) + " " + message + "\n");
    }
}
