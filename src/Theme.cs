/*
 * Chooses the look of the app's windows: a colour set and a font set. Theme picks the fixed light
 * or dark palette from the user's app-theme registry value, or builds one from system colours
 * while high contrast is on. It caches the result in Current and, after Follow, refreshes it on
 * system preference changes and raises Changed so windows can repaint. TitleBar and ScrollBars
 * carry the palette's darkness to the parts Windows draws itself and act only once a handle
 * exists. Typeface builds pixel-sized fonts for a display scale and keeps one instance per whole
 * percent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Cylavel {
    // The colors the windows are drawn in: a light and a dark palette, and one taken from the
    // system colors while high contrast is on.
    internal sealed class Palette {
        /// <summary>
        /// Compared by Theme to tell whether a preference change switched palettes.
        /// </summary>
        internal string Name;
        /// <summary>
        /// Drives the dark title bar and dark scroll bars.
        /// </summary>
        internal bool IsDark;
        /// <summary>
        /// Set only by System(); Theme treats it as forcing a refresh on every preference change.
        /// </summary>
        internal bool IsHighContrast;
        internal Color Background;
        internal Color Card;
        internal Color Text;
        internal Color MutedText;
        internal Color Separator;
        internal Color ControlBorder;
        internal Color Primary;
        internal Color PrimaryHover;
        internal Color PrimaryPressed;
        internal Color PrimaryText;
        internal Color SecondaryFill;
        internal Color SecondaryHover;
        internal Color SecondaryPressed;
        internal Color DisabledFill;
        internal Color DisabledText;
        internal Color Field;
        internal Color Highlight;
        internal Color Success;
        internal Color Warning;
        internal Color Error;
        internal Color DestructiveText;

        /// <summary>
        /// Unpacks 0xRRGGBB into an opaque Color; for example, 0x123456 gives red 0x12, green 0x34,
        /// blue 0x56. Anything above the low 24 bits is dropped, and alpha is always 255.
        /// </summary>
        private static Color Rgb(int value) {
            return Color.FromArgb((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }

        /// <summary>
        /// Light and Dark are single shared instances that Theme.FromSystem hands out as they are.
        /// </summary>
        internal static readonly Palette Light = new Palette {
            Name = "light",
            Background = Rgb(0xFAFAF9),
            Card = Rgb(0xFFFFFF),
            Text = Rgb(0x111827),
            MutedText = Rgb(0x737373),
            Separator = Rgb(0xE5E5E5),
            ControlBorder = Rgb(0xD4D4D4),
            Primary = Rgb(0x0F766E),
            PrimaryHover = Rgb(0x0D6861),
            PrimaryPressed = Rgb(0x0C5E58),
            PrimaryText = Rgb(0xFFFFFF),
            SecondaryFill = Rgb(0xFFFFFF),
            SecondaryHover = Rgb(0xF5F5F5),
            SecondaryPressed = Rgb(0xE5E5E5),
            DisabledFill = Rgb(0xF5F5F5),
            DisabledText = Rgb(0xA1A1A1),
            Field = Rgb(0xFAFAF9),
            Highlight = Rgb(0xE2F5F2),
            Success = Rgb(0x007A55),
            Warning = Rgb(0xBB4D00),
            Error = Rgb(0xE7000B),
            DestructiveText = Rgb(0xFFFFFF),
        };

        internal static readonly Palette Dark = new Palette {
            Name = "dark",
            IsDark = true,
            Background = Rgb(0x0A0A0A),
            Card = Rgb(0x171717),
            Text = Rgb(0xFAFAFA),
            MutedText = Rgb(0xA1A1A1),
            Separator = Rgb(0x2E2E2E),
            ControlBorder = Rgb(0x3A3A3A),
            Primary = Rgb(0x14B8A6),
            PrimaryHover = Rgb(0x30C1B1),
            PrimaryPressed = Rgb(0x12A292),
            PrimaryText = Rgb(0x032F2E),
            SecondaryFill = Rgb(0x262626),
            SecondaryHover = Rgb(0x2E2E2E),
            SecondaryPressed = Rgb(0x3A3A3A),
            DisabledFill = Rgb(0x262626),
            DisabledText = Rgb(0x737373),
            Field = Rgb(0x0A0A0A),
            Highlight = Rgb(0x0C2926),
            Success = Rgb(0x00D492),
            Warning = Rgb(0xFFB900),
            Error = Rgb(0xFF6467),
            DestructiveText = Rgb(0x0A0A0A),
        };

        /// <summary>
        /// Builds a new instance on each call from SystemColors as they are at that moment, so
        /// calling again picks up a changed high-contrast scheme. Hover and pressed states reuse
        /// the base colour, and the status colours all fall back to WindowText. IsDark is true when
        /// the window colour's brightness is below 0.5; a black window colour has brightness 0.
        /// </summary>
        internal static Palette System() {
            return new Palette {
                Name = "high-contrast",
                IsHighContrast = true,
                IsDark = SystemColors.Window.GetBrightness() < 0.5f,
                Background = SystemColors.Window,
                Card = SystemColors.Window,
                Text = SystemColors.WindowText,
                MutedText = SystemColors.GrayText,
                Separator = SystemColors.WindowText,
                ControlBorder = SystemColors.WindowText,
                Primary = SystemColors.Highlight,
                PrimaryHover = SystemColors.Highlight,
                PrimaryPressed = SystemColors.Highlight,
                PrimaryText = SystemColors.HighlightText,
                SecondaryFill = SystemColors.ButtonFace,
                SecondaryHover = SystemColors.ButtonFace,
                SecondaryPressed = SystemColors.ButtonFace,
                DisabledFill = SystemColors.ButtonFace,
                DisabledText = SystemColors.GrayText,
                Field = SystemColors.Window,
                Highlight = SystemColors.Highlight,
                Success = SystemColors.WindowText,
                Warning = SystemColors.WindowText,
                Error = SystemColors.WindowText,
                DestructiveText = SystemColors.HighlightText,
            };
        }

        /// <summary>
        /// Any Ink value without its own case falls back to Text.
        /// </summary>
        internal Color Of(Ink ink) {
            switch (ink) {
                case Ink.Muted: return MutedText;
                case Ink.Success: return Success;
                case Ink.Warning: return Warning;
                case Ink.Error: return Error;
                case Ink.Primary: return Primary;
                default: return Text;
            }
        }
    }

    // Follows the system's app theme and applies it to the window chrome Windows draws itself.
    internal static class Theme {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// Null until Current or a preference change first fills it.
        /// </summary>
        private static Palette current;
        /// <summary>
        /// Stops Follow from subscribing twice, which would run OnPreferenceChanged twice per
        /// event.
        /// </summary>
        private static bool following;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string application, string idList);

        /// <summary>
        /// Raised with a null sender, and only when OnPreferenceChanged replaces the palette.
        /// </summary>
        internal static event EventHandler Changed;

        /// <summary>
        /// Reads the system only the first time; after that the value changes only through
        /// OnPreferenceChanged, which runs only while following.
        /// </summary>
        internal static Palette Current {
            get {
                if (current == null) current = FromSystem();
                return current;
            }
        }

        /// <summary>
        /// High contrast takes precedence over the registry value. AppsUseLightTheme of 0 selects
        /// Dark; a missing key, missing value, non-int value or any exception while reading gives
        /// Light.
        /// </summary>
        internal static Palette FromSystem() {
            if (SystemInformation.HighContrast) return Palette.System();
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey)) {
                    object value = key == null ? null : key.GetValue("AppsUseLightTheme");
                    return value is int && (int)value == 0 ? Palette.Dark : Palette.Light;
                }
            } catch (Exception) {
                return Palette.Light;
            }
        }

        /// <summary>
        /// Calling it again is harmless; the handler stays attached to the static SystemEvents
        /// until StopFollowing removes it.
        /// </summary>
        internal static void Follow() {
            if (following) return;
            following = true;
            SystemEvents.UserPreferenceChanged += OnPreferenceChanged;
        }

        internal static void StopFollowing() {
            if (!following) return;
            following = false;
            SystemEvents.UserPreferenceChanged -= OnPreferenceChanged;
        }

        /// <summary>
        /// Every preference change, even an unrelated one, rereads the theme. Light-to-light and
        /// dark-to-dark are ignored, but a high-contrast palette always replaces current and raises
        /// Changed, because its colours can change while its name stays the same.
        /// </summary>
        private static void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e) {
            var palette = FromSystem();
            if (current != null && palette.Name == current.Name && !palette.IsHighContrast) return;
            current = palette;
            var handler = Changed;
            if (handler != null) handler(null, EventArgs.Empty);
        }

        // DWMWA_USE_IMMERSIVE_DARK_MODE is 20 from build 18985 and 19 before it; the frame is
        // redrawn only when the attribute took.
        internal static void TitleBar(Form form, Palette palette) {
            // Does nothing until the window handle exists, so it has to be called again once the
            // handle is created.
            if (form == null || !form.IsHandleCreated) return;
            int dark = palette.IsDark ? 1 : 0;
            int attribute = Environment.OSVersion.Version.Build >= 18985 ? 20 : 19;
            // A missing DLL or entry point leaves the default title bar and is not reported.
            try {
                if (DwmSetWindowAttribute(form.Handle, attribute, ref dark, 4) == 0) {
                    // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED
                    SetWindowPos(form.Handle, IntPtr.Zero, 0, 0, 0, 0, 0x37);
                }
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
        }

        /// <summary>
        /// Gives the control's own scroll bars the dark or standard Explorer visual style; like
        /// TitleBar, it skips controls without a handle and ignores a missing DLL or entry point.
        /// </summary>
        internal static void ScrollBars(Control control, Palette palette) {
            if (control == null || !control.IsHandleCreated) return;
            try {
                SetWindowTheme(control.Handle, palette.IsDark ? "DarkMode_Explorer" : "Explorer", null);
            } catch (DllNotFoundException) {
            } catch (EntryPointNotFoundException) {
            }
        }
    }

    // The fonts the windows are drawn in, sized in pixels for one display scale and kept per
    // scale.
    internal sealed class Typeface {
        /// <summary>
        /// Keyed by whole percent, so scales that round to the same percent share one instance;
        /// entries stay for the life of the process.
        /// </summary>
        private static readonly Dictionary<int, Typeface> cache = new Dictionary<int, Typeface>();
        /// <summary>
        /// Resolved once and reused by every Typeface.
        /// </summary>
        private static string iconFamily;

        internal readonly float Scale;
        internal readonly Font CardTitle;
        internal readonly Font Status;
        internal readonly Font Body;
        internal readonly Font BodyUnderline;
        internal readonly Font Small;
        internal readonly Font Code;
        internal readonly Font Mono;
        internal readonly Font Icons;

        /// <summary>
        /// Only For creates instances, and it passes a scale already rounded to a whole percent.
        /// </summary>
        private Typeface(float scale) {
            Scale = scale;
            CardTitle = Pixels("Segoe UI Semibold", 15f);
            Status = Pixels("Segoe UI Semibold", 13f);
            Body = Pixels("Segoe UI", 13f);
            // Derived from Body, so it shares Body's family and pixel size.
            BodyUnderline = new Font(Body, FontStyle.Underline);
            Small = Pixels("Segoe UI", 12f);
            Code = Pixels("Consolas", 17f);
            Mono = Pixels("Consolas", 12f);
            Icons = Pixels(IconFamily(), 12f);
        }

        /// <summary>
        /// Sizes are design pixels at 100%; for example, Body at scale 1.5 is 13 × 1.5 = 19.5 px,
        /// and GraphicsUnit.Pixel keeps that independent of the drawing surface's DPI.
        /// </summary>
        private Font Pixels(string family, float size) {
            return new Font(family, size * Scale, GraphicsUnit.Pixel);
        }

        internal static Typeface For(float scale) {
            // Example: scale 1.25 gives percent 125 and a Typeface with Scale 1.25; scale 0.3
            // gives 30, which is raised to 50, so no fonts are built below half size.
            int percent = Math.Max(50, (int)Math.Round(scale * 100f));
            // Lookup and insert happen under one lock, so concurrent callers for the same scale
            // get the same instance.
            lock (cache) {
                Typeface typeface;
                if (!cache.TryGetValue(percent, out typeface)) {
                    cache[percent] = typeface = new Typeface(percent / 100f);
                }
                return typeface;
            }
        }

        /// <summary>
        /// Tries the newer icon font first, then the older one; creating a FontFamily throws
        /// ArgumentException for a family that is not installed. If neither is found, Segoe UI is
        /// cached.
        /// </summary>
        private static string IconFamily() {
            if (iconFamily != null) return iconFamily;
            foreach (var name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }) {
                try {
                    // The FontFamily is only a probe and is disposed right away.
                    using (new FontFamily(name)) {
                        iconFamily = name;
                        return name;
                    }
                } catch (ArgumentException) {
                }
            }
            return iconFamily = "Segoe UI";
        }

        /// <summary>
        /// Button uses the Status font; any Face without its own case gets Body.
        /// </summary>
        internal Font Of(Face face) {
            switch (face) {
                case Face.CardTitle: return CardTitle;
                case Face.Status:
                case Face.Button: return Status;
                case Face.Small: return Small;
                case Face.Code: return Code;
                case Face.Mono: return Mono;
                default: return Body;
            }
        }

        /// <summary>
        /// Each face has a fixed line height in design pixels, scaled and rounded; for example,
        /// Body at scale 1.25 gives 18 × 1.25 = 22.5, which rounds to 22 because Math.Round sends
        /// halves to the even number.
        /// </summary>
        internal int Line(Face face) {
            int pixels;
            switch (face) {
                case Face.Small:
                case Face.Mono: pixels = 16; break;
                case Face.CardTitle: pixels = 20; break;
                case Face.Code: pixels = 22; break;
                default: pixels = 18; break;
            }
            return (int)Math.Round(pixels * Scale);
        }
    }
}
