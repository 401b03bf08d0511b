/*
 * Stand-in for cylavel-priority.exe, the installer of the GPU priority service. "install" registers
 * what Setup.PriorityInstalled checks: the service key CylavelPriority and, in hosts.txt under
 * Program Files\Cylavel (found the way Setup finds it), the host beside this program.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || args[0] != "install")
        {
            Console.Error.WriteLine("Error: usage: cylavel-priority install");
            return 2;
        }
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\CylavelPriority"))
            key.SetValue("ImagePath", "\"" + Path.Combine(folder, "cylavel-priority.exe") + "\" service");
        string host = Path.Combine(folder, "cylavel-host.exe");
        string hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cylavel", "hosts.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(hosts));
        if (!File.Exists(hosts) || !File.ReadAllLines(hosts).Any(line => string.Equals(line.Trim(), host, StringComparison.OrdinalIgnoreCase)))
            File.AppendAllText(hosts, host + Environment.NewLine);
        return 0;
    }
}
