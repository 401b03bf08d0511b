/*
 * Answers packaging questions from inside the running process and wraps the packaged-only Windows
 * Runtime features the app uses. Active is the gate for almost everything: the startup-task
 * methods throw when it is false, the borderless checks report false, and path mapping returns
 * paths unchanged. Enabling startup first goes through RequireSingleInstallation, so an installed
 * copy of the downloaded edition blocks it. BorderSentence turns the border properties into a
 * user-facing line or null. The Windows Runtime async calls here are waited on synchronously, so
 * the startup methods block the calling thread until Windows answers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics.Capture;
using Windows.Security.Authorization.AppCapabilityAccess;
using Windows.Storage;

namespace Cylavel {
    // Packaging facts from inside the process, and the packaged equivalents of startup
    // registration and of the capture-border permission.
    internal static class PackagedApp {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder name);

        /// <summary>
        /// Asks for the package name with a zero-length buffer and no buffer at all; only a
        /// packaged process gets the buffer-too-small code, and any other return, such as the
        /// no-package error, counts as unpackaged.
        /// </summary>
        internal static bool Active {
            get {
                uint length = 0;
                return GetCurrentPackageFullName(ref length, null) == 122; // ERROR_INSUFFICIENT_BUFFER
            }
        }

        /// <summary>
        /// Gives an empty string, not null, when the process is unpackaged.
        /// </summary>
        internal static string Family { get { return Active ? Windows.ApplicationModel.Package.Current.Id.FamilyName : ""; } }

        internal static string EditionNote(string family) {
            return "Edition: Microsoft Store (" + family + "), kept up to date by the Microsoft Store.\r\n"
                + "GPU priority while streaming: High.\r\n"
                + "This edition does not show the locked sign-in screen, and controllers work only where a controller driver is already set up.";
        }

        /// <summary>
        /// GetAsync looks the task up by the id declared in the package manifest, and its result is
        /// waited on here, so a UI-thread caller stays blocked until it returns.
        /// </summary>
        internal static Windows.ApplicationModel.StartupTask Startup() {
            if (!Active) throw new InvalidOperationException("This operation requires a packaged installation.");
            return Windows.ApplicationModel.StartupTask.GetAsync("CylavelHost").AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// EnabledByPolicy counts as on; DisabledByUser and DisabledByPolicy count as off.
        /// </summary>
        internal static bool StartupEnabled() {
            var state = Startup().State;
            return state == Windows.ApplicationModel.StartupTaskState.Enabled
                || state == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
        }

        /// <summary>
        /// Disable cannot turn off a task that policy forces on, so the state is re-read
        /// afterwards. Enabling goes through RequestEnableAsync, which cannot override a user who
        /// turned the task off in Settings, so that case gets its own message.
        /// </summary>
        internal static void SetStartup(bool enabled) {
            // Only enabling checks for the downloaded edition; turning startup off stays possible
            // with both installed.
            if (enabled) RequireSingleInstallation();
            var task = Startup();
            if (!enabled) {
                task.Disable();
                if (StartupEnabled()) throw new Exception("Windows policy keeps this startup task enabled.");
                return;
            }
            var state = task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
            if (state == Windows.ApplicationModel.StartupTaskState.Enabled
                || state == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy) return;
            throw new Exception(state == Windows.ApplicationModel.StartupTaskState.DisabledByUser
                ? "Windows has disabled this startup task. Enable Cylavel in Settings > Apps > Startup."
                : "Windows did not enable startup. Check Settings > Apps > Startup or your administrator's policy.");
        }

        // Whether this Windows build has the capability API, and whether this identity has the
        // entitlement.
        internal static bool BorderlessSupported {
            // Tests for the method itself rather than an OS build number, so builds without the
            // borderless request API report false.
            get {
                return Active && Windows.Foundation.Metadata.ApiInformation.IsMethodPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureAccess", "RequestAccessAsync");
            }
        }

        internal static bool BorderlessAllowed {
            get {
                // Any exception from creating or checking the capability is reported as not
                // allowed.
                try {
                    return BorderlessSupported && AppCapability.Create("graphicsCaptureWithoutBorder").CheckAccess() == AppCapabilityAccessStatus.Allowed;
                } catch { return false; }
            }
        }

        /// <summary>
        /// May show a system consent prompt; false covers unsupported builds, any answer other than
        /// Allowed, and any exception.
        /// </summary>
        internal static async Task<bool> RequestBorderless() {
            if (!BorderlessSupported) return false;
            try {
                return await GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless) == AppCapabilityAccessStatus.Allowed;
            } catch { return false; }
        }

        /// <summary>
        /// A writable IsBorderRequired means the border can be turned off at all; this check does
        /// not depend on packaging.
        /// </summary>
        internal static bool BorderOptional {
            get {
                try {
                    return Windows.Foundation.Metadata.ApiInformation.IsWriteablePropertyPresent(
                        "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired");
                } catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Example: an unpackaged process on a build with the writable property passes
        /// packaged=false, optional=true; the first test fails on both sides, the second needs
        /// packaged, so the result is null. Packaged with supported=true and allowed=false gets the
        /// Settings hint.
        /// </summary>
        internal static string BorderSentence(bool packaged, bool optional, bool supported, bool allowed) {
            if (!optional || (packaged && !supported)) {
                return "Recording border: this version of Windows always shows a yellow border while "
                    + "this computer is shared.";
            }
            if (packaged && !allowed) {
                return "Recording border: Windows shows a yellow border while this computer is shared; "
                    + "allow Cylavel in Settings > Privacy & security > Screenshot borders to remove it.";
            }
            return null;
        }

        // Where the downloaded edition installs itself.
        internal static readonly string LegacyDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Cylavel");

        /// <summary>
        /// Always false when unpackaged, even if the file exists.
        /// </summary>
        internal static bool HasLegacyInstallation {
            get { return Active && File.Exists(Path.Combine(LegacyDirectory, "cylavel-host.exe")); }
        }

        internal const string LegacyInstallationNote =
            "The download from cylavel.example is also installed. Remove it in Settings > Apps > Installed apps to use this edition.";

        internal static void RequireSingleInstallation() {
            if (HasLegacyInstallation) throw new Exception(LegacyInstallationNote);
        }

        /// <summary>
        /// Pairs each AppData root with the folder name its redirected copy uses under LocalCache.
        /// </summary>
        private static readonly KeyValuePair<Environment.SpecialFolder, string>[] Redirected = {
            new KeyValuePair<Environment.SpecialFolder, string>(Environment.SpecialFolder.LocalApplicationData, "Local"),
            new KeyValuePair<Environment.SpecialFolder, string>(Environment.SpecialFolder.ApplicationData, "Roaming"),
        };

        // Maps a path under the user's AppData folders to the copy the package's file-system
        // redirection wrote under LocalCache, where that copy exists; any other path comes back
        // unchanged.
        internal static string OutsidePath(string path) {
            // LocalCacheFolder is read only when packaged; any failure reading it returns the path
            // unchanged.
            if (!Active || String.IsNullOrEmpty(path)) return path;
            try { return OutsidePath(path, ApplicationData.Current.LocalCacheFolder.Path); }
            catch (Exception) { return path; }
        }

        /// <summary>
        /// Example: with LocalApplicationData at C:\Users\me\AppData\Local, the path
        /// C:\Users\me\AppData\Local\App\log.txt maps to localCache\Local\App\log.txt when that
        /// exists. The first matching root decides; no later root is tried.
        /// </summary>
        internal static string OutsidePath(string path, string localCache) {
            var full = Path.GetFullPath(path);
            foreach (var root in Redirected) {
                // The trailing separator keeps a sibling such as AppData\LocalLow from matching
                // the Local prefix.
                var folder = Environment.GetFolderPath(root.Key).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) continue;
                var virtualized = Path.Combine(localCache, root.Value, full.Substring(folder.Length));
                // With no redirected copy the original argument comes back, not the normalized
                // full path.
                return File.Exists(virtualized) || Directory.Exists(virtualized) ? virtualized : path;
            }
            return path;
        }
    }
}
