/*
 * Stand-in for ViGEmBus-Setup.exe, the controller driver's installer. Run as Cylavel runs it
 * (/exenoui /qn /norestart), it registers the service key ViGEmBus that Setup.ControllerInstalled
 * checks.
 */
using System;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/qn") < 0)
        {
            Console.Error.WriteLine("Error: only the quiet install (/exenoui /qn /norestart) is supported.");
            return 1639;
        }
        using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\ViGEmBus"))
            key.SetValue("ImagePath", @"\SystemRoot\System32\drivers\ViGEmBus.sys");
        return 0;
    }
}
