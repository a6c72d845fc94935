using System;
using System.Windows;
using System.Windows.Media;
using IxdeLor.Services;

namespace ECUPinoutManager.Services
{
    /// The Pinout app's theme service — a facade over the shared host
    /// chrome theme (IxdeLor.Services.ThemeService).
    ///
    /// Two jobs:
    ///  1. Follows the host. Whenever the host theme changes, the
    ///     visible Pinout windows repaint — no app restart.
    ///  2. Keeps the Pinout token sheet filled, deriving the
    ///     theme-dependent tokens from the host's colours.
    public class ThemeService
    {
        private static ThemeService _instance;
        private static readonly object _lock = new object();

        public static ThemeService Instance
        {
            get
            {
                lock (_lock) { return _instance ??= new ThemeService(); }
            }
        }

        public event EventHandler<AppTheme> ThemeChanged;

        /// <summary>
        /// Only the four themes in IsDark count as dark. Every other host theme, including
        /// HighContrast, maps to Light.
        /// </summary>
        public AppTheme CurrentTheme => IsDark(HostTheme) ? AppTheme.Dark : AppTheme.Light;

        /// The single source of truth for the theme.
        public IxdeLor.Services.AppTheme HostTheme =>
            IxdeLor.Services.ThemeService.Instance.CurrentTheme;

        public static bool IsDark(IxdeLor.Services.AppTheme theme) =>
            theme == IxdeLor.Services.AppTheme.NightUI
         || theme == IxdeLor.Services.AppTheme.NightShift
         || theme == IxdeLor.Services.AppTheme.Dark
         || theme == IxdeLor.Services.AppTheme.HighContrastDark;

        /// <summary>
        /// Subscribed once for the singleton's lifetime. Windows are repainted before ThemeChanged
        /// fires, so subscribers see the new resources.
        /// </summary>
        private ThemeService()
        {
            // Repaint whenever the HOST theme changes, from any source.
            IxdeLor.Services.ThemeService.Instance.ThemeChanged += (_, hostTheme) =>
            {
                ApplyToOpenWindows();
                ThemeChanged?.Invoke(this, CurrentTheme);
            };
        }

        /// Keeps this app's binary Light/Dark API — setting either maps
        /// to the equivalent host theme IN the current high-contrast
        /// family (Light<->Light, Dark<->Dark), so a user is not
        /// knocked out of the high-contrast theme they chose.
        public void SetTheme(AppTheme theme)
        {
            // For example, host HighContrast with Dark requested gives HighContrastDark, and host
            // NightShift with Dark requested gives Dark. When the mapped theme equals the host's,
            // nothing is called and no event fires.
            var host = HostTheme;
            bool hc = host == IxdeLor.Services.AppTheme.HighContrast
                   || host == IxdeLor.Services.AppTheme.HighContrastDark;
            var mapped = theme == AppTheme.Dark
                ? (hc ? IxdeLor.Services.AppTheme.HighContrastDark : IxdeLor.Services.AppTheme.Dark)
                : (hc ? IxdeLor.Services.AppTheme.HighContrast : IxdeLor.Services.AppTheme.Light);
            if (mapped != host)
                IxdeLor.Services.ThemeService.Instance.SetTheme(mapped);
        }

        /// <summary>
        /// The host decides the resulting theme. Repainting and this ThemeChanged follow through
        /// the constructor's subscription.
        /// </summary>
        public void ToggleTheme() =>
            IxdeLor.Services.ThemeService.Instance.ToggleTheme();

        /// Startup entry point. Repaints the open Pinout windows —
        /// idempotent, raises no event.
        public void LoadSavedTheme()
        {
            ApplyToOpenWindows();
        }

        // ============================================================
        // Repaint
        // ============================================================

        /// Themes a single window's own resources.
        public void ApplyToWindow(Window window)
        {
            // Unlike ApplyToOpenWindows, this applies whatever namespace the window's type lives
            // in.
            if (window == null) return;
            ApplyToResources(window.Resources);
        }

        private static void ApplyToOpenWindows()
        {
            if (Application.Current == null) return;
            foreach (Window window in Application.Current.Windows)
            {
                // Only this app's view windows are repainted. Other windows in the same
                // Application keep their resources.
                if (window.GetType().Namespace == "ECUPinoutManager.Views")
                    ApplyToResources(window.Resources);
            }
        }

        /// Writes the Pinout tokens into the window's Pinout theme
        /// dictionary (or the window's resources when there is none).
        private static void ApplyToResources(ResourceDictionary windowResources)
        {
            // HostColor looks resources up through Application.Current, so nothing is written
            // without it.
            if (Application.Current == null) return;

            // Derive from the host's CURRENT tokens — never a
            // hardcoded theme-family check.
            var hostBg     = HostColor("SurfacePrimary",    "#171A20");
            var hostPanel  = HostColor("SurfaceSecondary",  "#1E222A");
            var hostElev   = HostColor("SurfaceTertiary",   "#262B35");
            var hostBorder = HostColor("ControlBorderBrush","#434B5A");
            var hostDiv    = HostColor("SeparatorBrush",    "#343A46");
            var hostText   = HostColor("TextPrimary",       "#FFFFFF");
            var hostMuted  = HostColor("TextSecondary",     "#B3BAC6");
            var hostDim    = HostColor("TextTertiary",      "#88919F");
            var accent     = HostColor("AccentBrush",       "#1E6BF2");
            // Blend moves each channel toward the target. For example, a channel of 30 going 18%
            // toward white is 30 + 225 × 0.18 = 70.5, which Math.Round gives as 70.
            var accentHover   = Blend(accent, Colors.White, 0.18);
            var accentPressed = Blend(accent, Colors.Black, 0.22);

            // Fields, menus and the icon/accent hover washes, read from
            // the host with fallbacks.
            var menuBg     = HostColor("MenuBgBrush",    "#20242D");
            var inputBg    = HostColor("InputBgBrush",   "#333947");
            // Eight-digit values carry alpha in the first pair, so these fallbacks stay
            // translucent.
            var iconHover    = HostColor("IconHoverBrush",   "#0AFFFFFF");
            var iconPressed  = HostColor("IconPressedBrush", "#14FFFFFF");
            var accentLight  = HostColor("AccentLightBrush", "#1A1E6BF2");

            // Writing into the sheet that already holds the tokens replaces its values in place.
            // Without such a sheet, the tokens land in the window's own resources.
            var sheet = FindPinoutTheme(windowResources) ?? windowResources;
            sheet[$"PrimaryColor"]      = hostBg;
            sheet[$"SecondaryColor"]    = hostPanel;
            sheet[$"TertiaryColor"]     = hostElev;
            sheet[$"BorderColor"]       = hostBorder;
            sheet[$"TextPrimaryColor"]  = hostText;
            sheet[$"TextSecondaryColor"]= hostMuted;
            sheet[$"TextDisabledColor"] = hostDim;
            sheet[$"AccentColor"]       = accent;
            sheet[$"AccentHoverColor"]  = accentHover;
            sheet[$"AccentPressedColor"]= accentPressed;
            sheet[$"PrimaryBrush"]      = new SolidColorBrush(hostBg);
            sheet[$"SecondaryBrush"]    = new SolidColorBrush(hostPanel);
            sheet[$"TertiaryBrush"]     = new SolidColorBrush(hostElev);
            sheet[$"BorderBrush"]       = new SolidColorBrush(hostBorder);
            sheet[$"TextPrimaryBrush"]  = new SolidColorBrush(hostText);
            sheet[$"TextSecondaryBrush"]= new SolidColorBrush(hostMuted);
            sheet[$"TextDisabledBrush"] = new SolidColorBrush(hostDim);
            sheet[$"AccentBrush"]       = new SolidColorBrush(accent);
            sheet[$"AccentHoverBrush"]  = new SolidColorBrush(accentHover);
            sheet[$"AccentPressedBrush"]= new SolidColorBrush(accentPressed);
            // These alias keys reuse the brush instances just stored, so they must come after the
            // lines that set those brushes.
            sheet[$"TextPrimary"]       = sheet[$"TextPrimaryBrush"];
            sheet[$"TextSecondary"]     = sheet[$"TextSecondaryBrush"];
            sheet[$"TextTertiary"]      = sheet[$"TextDisabledBrush"];
            sheet[$"SurfacePrimary"]    = sheet[$"PrimaryBrush"];
            sheet[$"SurfaceSecondary"]  = sheet[$"SecondaryBrush"];
            sheet[$"SurfaceTertiary"]   = sheet[$"TertiaryBrush"];
            sheet[$"InputBgBrush"]      = new SolidColorBrush(inputBg);
            sheet[$"MenuBgBrush"]       = new SolidColorBrush(menuBg);
            sheet[$"SeparatorBrush"]    = new SolidColorBrush(hostDiv);
            sheet[$"ControlBorderBrush"]= sheet["BorderBrush"];
            sheet[$"IconHoverBrush"]    = new SolidColorBrush(iconHover);
            sheet[$"IconPressedBrush"]  = new SolidColorBrush(iconPressed);
            sheet[$"AccentLightBrush"]  = new SolidColorBrush(accentLight);
            sheet[$"SuccessBrush"]      = new SolidColorBrush(HostColor("SuccessBrush", "#3FB950"));

            // ---- The Pinout typography scale ------------------------
            // Larger headings under the high-contrast themes.
            var hcTheme = IxdeLor.Services.ThemeService.Instance.CurrentTheme;
            bool hc = hcTheme == IxdeLor.Services.AppTheme.HighContrast
                   || hcTheme == IxdeLor.Services.AppTheme.HighContrastDark;
            // Stored as doubles, the type FontSize expects.
            sheet[$"PinoutSectionHeadingSize"] = hc ? 14.0 : 11.0;
            sheet[$"PinoutPanelHeadingSize"]   = hc ? 20.0 : 14.0;
            sheet[$"PinoutTabHeadingSize"]     = hc ? 15.0 : 12.0;
        }

        /// Reads a host colour (brush or colour resource) through
        /// TryFindResource, falling back to the given hex value.
        private static Color HostColor(string key, string fallback)
        {
            try
            {
                // A brush is checked first, then a bare Color. A missing key, another brush type
                // or any exception falls back to the hex value.
                if (Application.Current.TryFindResource(key) is SolidColorBrush b)
                    return b.Color;
                if (Application.Current.TryFindResource(key) is Color c)
                    return c;
            }
            catch { }
            return (Color)ColorConverter.ConvertFromString(fallback);
        }

        private static Color Blend(Color from, Color to, double amount)
        {
            // Alpha comes from `from`. An amount of 0 returns `from` and 1 returns `to`.
            byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * amount);
            return Color.FromArgb(from.A, Mix(from.R, to.R), Mix(from.G, to.G), Mix(from.B, to.B));
        }

        /// The merged dictionary holding the Pinout brush sheet, found
        /// directly or nested inside another merged dictionary.
        private static ResourceDictionary FindPinoutTheme(ResourceDictionary res)
        {
            if (res == null) return null;
            // Depth-first search: the first dictionary holding both keys wins, checked before its
            // nested ones.
            foreach (ResourceDictionary md in res.MergedDictionaries)
            {
                if (md.Contains("PrimaryBrush") && md.Contains("AccentColor"))
                    return md;
                var nested = FindPinoutTheme(md);
                if (nested != null) return nested;
            }
            return null;
        }
    }
}
