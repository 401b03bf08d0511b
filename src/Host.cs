using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Cylavel
{
    internal static class Host
    {
        internal static readonly string Binary =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cylavel-host.exe");

        internal static Process[] Processes()
        {
            return Process.GetProcessesByName("cylavel-host").Where(delegate(Process p)
            {
                try
                {
                    return !p.HasExited &&
                        String.Equals(p.MainModule.FileName, Binary, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }).ToArray();
        }

        internal static Process Start(bool supervised)
        {
            PackagedApp.RequireSingleInstallation();
            if (!File.Exists(Binary))
            {
                throw new Exception("The host is missing. Please reinstall Cylavel.");
            }
            Process[] list = Processes();
            if (list.Length > 0)
            {
                for (int i = 1; i < list.Length; i++)
                {
                    list[i].Dispose();
                }
                return list[0];
            }
            ProcessStartInfo info = new ProcessStartInfo(Binary, "run --background");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (supervised)
            {
                info.EnvironmentVariables["CYLAVEL_SUPERVISED"] = "1";
            }
            return Process.Start(info);
        }

        internal static void Stop()
        {
            foreach (Process process in Processes())
            {
                using (process)
                {
                    if (!process.HasExited)
                    {
                        try
                        {
                            using (EventWaitHandle signal = EventWaitHandle.OpenExisting(
                                "Local\\Cylavel-stop-" + process.Id))
                            {
                                signal.Set();
                            }
                        }
                        catch (WaitHandleCannotBeOpenedException)
                        {
                        }
                        if (!Exited(process, 5000))
                        {
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            if (!Exited(process, 5000))
                            {
                                throw new Exception("The host is still stopping. Please try again.");
                            }
                        }
                    }
                }
            }
        }

        // Whether the process ends within the time. Mono's WaitForExit(ms) returns false at once for a
        // process that this one did not start; HasExited still turns true when it ends.
        private static bool Exited(Process process, int milliseconds)
        {
#if MONO
            Stopwatch waited = Stopwatch.StartNew();
            while (!process.HasExited)
            {
                if (waited.ElapsedMilliseconds >= milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
#else
            return process.WaitForExit(milliseconds);
#endif
        }

        internal static async Task<HostResult> Exec(string arguments, string input = null, int timeout = 25000)
        {
            if (!File.Exists(Binary))
            {
                throw new Exception("The host is missing. Please reinstall Cylavel.");
            }
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(Binary, arguments);
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardInput = input != null;
                p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                p.Start();
                Task<string> read = p.StandardOutput.ReadToEndAsync();
                Task<string> errors = p.StandardError.ReadToEndAsync();
                if (input != null)
                {
                    byte[] bytes = new UTF8Encoding(false).GetBytes(input + "\n");
                    try
                    {
                        await p.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
                        p.StandardInput.Close();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
                bool done = await Task.Run(delegate { return p.WaitForExit(timeout); });
                if (!done)
                {
                    try { p.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                    throw new TimeoutException(Dashboard.TimedOut);
                }
                HostResult result = new HostResult();
                result.ExitCode = p.ExitCode;
                result.Output = await read;
                result.Error = await errors;
                result.Json = ParseJson(result.Output);
                return result;
            }
        }

        internal static Dictionary<string, object> ParseJson(string output)
        {
            if (String.IsNullOrWhiteSpace(output))
            {
                return null;
            }
            foreach (string line in output.Split('\n').Reverse())
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("{"))
                {
                    try
                    {
                        return new JavaScriptSerializer().DeserializeObject(trimmed) as Dictionary<string, object>;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        internal static async Task<HostResult> Download(CancellationToken cancel, IProgress<int?> progress)
        {
            if (PackagedApp.Active)
            {
                throw new InvalidOperationException();
            }
            cancel.ThrowIfCancellationRequested();
            if (!File.Exists(Binary))
            {
                throw new Exception("The host is missing. Please reinstall Cylavel.");
            }
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(Binary, "update download --json");
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                p.StartInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
                p.Start();
                try
                {
                    using (cancel.Register(delegate
                    {
                        try { p.Kill(); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
                    }))
                    {
                        Task<string> errors = p.StandardError.ReadToEndAsync();
                        HostResult result = new HostResult();
                        string line;
                        while ((line = await p.StandardOutput.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            if (cancel.IsCancellationRequested)
                            {
                                continue;
                            }
                            Dictionary<string, object> json = ParseJson(line);
                            int? percent = null;
                            if (DownloadProgress(json, out percent))
                            {
                                if (progress != null)
                                {
                                    progress.Report(percent);
                                }
                            }
                            else if (json != null)
                            {
                                result.Json = json;
                                result.Output = line;
                            }
                        }
                        await Task.Run(delegate { p.WaitForExit(); }).ConfigureAwait(false);
                        result.Error = await errors.ConfigureAwait(false);
                        cancel.ThrowIfCancellationRequested();
                        result.ExitCode = p.ExitCode;
                        return result;
                    }
                }
                finally
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }
        }

        internal static string DownloadError(HostResult result)
        {
            if (result == null)
            {
                return HostResult.NoAnswer;
            }
            return result.ExitCode == 0 && result.Ok ? null : result.Message;
        }

        internal static bool DownloadProgress(Dictionary<string, object> json, out int? percent)
        {
            percent = null;
            object value;
            if (json == null || !json.TryGetValue("progress", out value))
            {
                return false;
            }
            Dictionary<string, object> progress = value as Dictionary<string, object>;
            if (progress == null)
            {
                return false;
            }
            object received;
            object total;
            if (!progress.TryGetValue("received", out received) ||
                !progress.TryGetValue("total", out total) || total == null)
            {
                return true;
            }
            try
            {
                decimal totalBytes = Convert.ToDecimal(total, CultureInfo.InvariantCulture);
                decimal receivedBytes = Convert.ToDecimal(received, CultureInfo.InvariantCulture);
                if (totalBytes > 0)
                {
                    percent = (int)Math.Max(0, Math.Min(100, decimal.Floor(
                        receivedBytes / totalBytes * 100)));
                }
            }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            catch (OverflowException) { }
            return true;
        }

        internal static async Task<string> Run(string arguments, int timeout = 25000)
        {
            HostResult result = await Exec(arguments, null, timeout);
            if (result.ExitCode != 0)
            {
                throw new Exception(result.Message);
            }
            return result.Output.Trim();
        }

        internal static async Task<HostInfo> Info()
        {
            HostInfo info = null;
            string output = await Run("status --json");
            try
            {
                info = new JavaScriptSerializer().Deserialize<HostInfo>(output);
            }
            catch (Exception)
            {
            }
            if (info == null || info.version == null || info.apiBase == null)
            {
                throw new Exception(HostResult.NoAnswer);
            }
            return info;
        }

        internal static RuntimeInfo Runtime(HostInfo info)
        {
            try
            {
                return new JavaScriptSerializer().Deserialize<RuntimeInfo>(File.ReadAllText(info.runtimePath));
            }
            catch
            {
                return null;
            }
        }
    }
}
