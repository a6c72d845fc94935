/*
 * Switches the WPF application's shared colour and brush resources between themes, stores the
 * choice in a small JSON file, and turns the native dark title bar on or off. SetTheme validates
 * the value, stores it in CurrentTheme, rewrites Application.Current.Resources through ApplyTheme,
 * saves it, refreshes the title bar of each open window and then raises ThemeChanged.
 * LoadSavedTheme only reads the file and applies it. ApplyTheme works in a fixed order: undo
 * earlier overlay writes, write the light or dark base set, merge the FieldManual or NightShift
 * overlay, then derive formboard and system colours from what the dictionary holds after the
 * overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace IxdeLor.Services
{
    /// <summary>
    /// Manages application theme (Light/Dark/FieldManual/NightShift) and persists preference.
    /// </summary>
    public class ThemeService
    {
        /// <summary>
        /// Lazily created shared instance returned by Instance; the public constructor can still
        /// create separate objects, but ApplyTitleBarTheme always reads the theme from this shared
        /// one.
        /// </summary>
        private static ThemeService? _instance;
        /// <summary>
        /// Guards creation of _instance so that concurrent first calls to Instance get the same
        /// object.
        /// </summary>
        private static readonly object _lock = new();
        /// <summary>
        /// Full path of the JSON preference file that LoadThemePreference reads and
        /// SaveThemePreference writes.
        /// </summary>
        private readonly string _settingsPath;
        /// <summary>
        /// Cache of overlay dictionaries keyed by theme, so each overlay XAML is loaded at most
        /// once per instance and reused on later switches.
        /// </summary>
        private readonly Dictionary<AppTheme, ResourceDictionary> _appearances = new();
        /// <summary>
        /// For each key an overlay has written, holds the value the application resources had just
        /// before the first overlay write, or null when the key was absent.
        /// RestoreClassicAppearance replays these entries on every ApplyTheme. Entries are added
        /// but never removed, so this grows to the union of keys of all overlays applied.
        /// </summary>
        private readonly Dictionary<object, object?> _classicAppearance = [];

        // Dark theme colors
        private static readonly Color DarkSurfacePrimary = (Color)ColorConverter.ConvertFromString("#181818");
        private static readonly Color DarkSurfaceSecondary = (Color)ColorConverter.ConvertFromString("#1E1E1E");
        private static readonly Color DarkSurfaceTertiary = (Color)ColorConverter.ConvertFromString("#262626");
        private static readonly Color DarkSeparator = (Color)ColorConverter.ConvertFromString("#383838");
        private static readonly Color DarkTextPrimary = (Color)ColorConverter.ConvertFromString("#FFFFFF");
        private static readonly Color DarkTextSecondary = (Color)ColorConverter.ConvertFromString("#A6A6A6");
        private static readonly Color DarkTextTertiary = (Color)ColorConverter.ConvertFromString("#8C8C8C");
        /// <summary>
        /// Eight-digit strings are read as #AARRGGBB, so both accent tints carry a low alpha and
        /// blend over the surface beneath; the light set uses the identical strings.
        /// </summary>
        private static readonly Color DarkAccentHover = (Color)ColorConverter.ConvertFromString("#101E6BF2");
        private static readonly Color DarkAccentLight = (Color)ColorConverter.ConvertFromString("#181E6BF2");
        private static readonly Color DarkNavSidebar = (Color)ColorConverter.ConvertFromString("#141414");
        private static readonly Color DarkNavSeparator = (Color)ColorConverter.ConvertFromString("#404040");
        private static readonly Color DarkNavHover = (Color)ColorConverter.ConvertFromString("#2E2E2E");
        private static readonly Color DarkNavText = (Color)ColorConverter.ConvertFromString("#CCCCCC");
        /// <summary>
        /// The icon and tab hover states here are white at low alpha, which brightens whatever lies
        /// under them; the light set uses black at the same two alphas for icons.
        /// </summary>
        private static readonly Color DarkIconHover = (Color)ColorConverter.ConvertFromString("#0AFFFFFF");
        private static readonly Color DarkIconPressed = (Color)ColorConverter.ConvertFromString("#14FFFFFF");
        private static readonly Color DarkTabHover = (Color)ColorConverter.ConvertFromString("#08FFFFFF");
        private static readonly Color DarkSearchFocusBg = (Color)ColorConverter.ConvertFromString("#2A2A2A");
        private static readonly Color DarkMenuBg = (Color)ColorConverter.ConvertFromString("#232323");
        private static readonly Color DarkInputBg = (Color)ColorConverter.ConvertFromString("#333333");
        private static readonly Color DarkControlBorder = (Color)ColorConverter.ConvertFromString("#404040");

        // Light theme colors
        private static readonly Color LightSurfacePrimary = (Color)ColorConverter.ConvertFromString("#FFFFFF");
        private static readonly Color LightSurfaceSecondary = (Color)ColorConverter.ConvertFromString("#F6F7F9");
        private static readonly Color LightSurfaceTertiary = (Color)ColorConverter.ConvertFromString("#ECEFF3");
        private static readonly Color LightSeparator = (Color)ColorConverter.ConvertFromString("#D8DDE5");
        private static readonly Color LightTextPrimary = (Color)ColorConverter.ConvertFromString("#171A1F");
        private static readonly Color LightTextSecondary = (Color)ColorConverter.ConvertFromString("#59616E");
        private static readonly Color LightTextTertiary = (Color)ColorConverter.ConvertFromString("#707987");
        private static readonly Color LightAccentHover = (Color)ColorConverter.ConvertFromString("#101E6BF2");
        private static readonly Color LightAccentLight = (Color)ColorConverter.ConvertFromString("#181E6BF2");
        private static readonly Color LightNavSidebar = (Color)ColorConverter.ConvertFromString("#F0F2F5");
        private static readonly Color LightNavSeparator = (Color)ColorConverter.ConvertFromString("#D5DAE2");
        private static readonly Color LightNavHover = (Color)ColorConverter.ConvertFromString("#E3E7EC");
        private static readonly Color LightNavText = (Color)ColorConverter.ConvertFromString("#323944");
        private static readonly Color LightIconHover = (Color)ColorConverter.ConvertFromString("#0A000000");
        private static readonly Color LightIconPressed = (Color)ColorConverter.ConvertFromString("#14000000");
        private static readonly Color LightTabHover = (Color)ColorConverter.ConvertFromString("#0C1E6BF2");
        /// <summary>
        /// These three light surfaces are plain opaque white rather than parsed strings.
        /// </summary>
        private static readonly Color LightSearchFocusBg = Colors.White;
        private static readonly Color LightMenuBg = Colors.White;
        private static readonly Color LightInputBg = Colors.White;
        private static readonly Color LightControlBorder = (Color)ColorConverter.ConvertFromString("#C6CCD6");

        /// <summary>
        /// Raised only by SetTheme, after the resources, preference file and open title bars are
        /// updated, and carries the new theme; LoadSavedTheme does not raise it.
        /// </summary>
        public event EventHandler<AppTheme>? ThemeChanged;

        /// <summary>
        /// Maps each declared theme to its user-facing label; an undeclared value, such as an int
        /// cast to AppTheme, throws instead of falling back.
        /// </summary>
        public static string GetDisplayName(AppTheme theme) => theme switch
        {
            AppTheme.Light => "Classic Light",
            AppTheme.Dark => "Classic Dark",
            AppTheme.FieldManual => "Field Manual",
            AppTheme.NightShift => "Night Shift",
            AppTheme.DayUI => "Day UI",
            AppTheme.NightUI => "Night UI",
            AppTheme.HighContrast => "High Contrast",
            AppTheme.HighContrastDark => "High Contrast Dark",
            AppTheme.Blueprint => "Blueprint",
            AppTheme.Schematic => "Schematic",
            AppTheme.Void => "Void",
            AppTheme.EngineeringField => "Engineering Field",
            AppTheme.WorkshopIndustrial => "Workshop Industrial",
            _ => throw new ArgumentOutOfRangeException(nameof(theme))
        };

        /// <summary>
        /// Puts back every key that overlays have changed: a recorded null removes the key, and any
        /// other value is written back. For overlay keys that ApplyTheme also writes, the recorded
        /// value is that earlier theme's base value, which the base writes that follow replace
        /// anyway.
        /// </summary>
        private void RestoreClassicAppearance(ResourceDictionary resources)
        {
            foreach (var (key, value) in _classicAppearance)
            {
                if (value == null)
                    resources.Remove(key);
                else
                    resources[key] = value;
            }
        }

        /// <summary>
        /// Only FieldManual and NightShift have overlays; every other theme returns here and keeps
        /// just the base set.
        /// </summary>
        private void ApplyAppearance(AppTheme theme, ResourceDictionary resources)
        {
            if (theme is not (AppTheme.FieldManual or AppTheme.NightShift)) return;
            // The first request for a theme loads Themes/<enum name>.xaml from the IxdeLor
            // assembly, e.g. NightShift loads Themes/NightShift.xaml. A load failure is not caught
            // here and propagates out of ApplyTheme.
            if (!_appearances.TryGetValue(theme, out var appearance))
            {
                appearance = new ResourceDictionary
                {
                    Source = new Uri(
                        $"/IxdeLor;component/Themes/{theme}.xaml",
                        UriKind.Relative)
                };
                _appearances.Add(theme, appearance);
            }

            foreach (var key in appearance.Keys)
            {
                // The first snapshot of a key is kept and never overwritten, so a later overlay
                // cannot record a value that another overlay wrote as the one to restore.
                if (!_classicAppearance.ContainsKey(key))
                    _classicAppearance[key] =
                        resources.Contains(key) ? resources[key] : null;
                // Overlay entries overwrite the base values just written, which is why ApplyTheme
                // reads brushes back from the dictionary afterwards instead of reusing its local
                // colours.
                resources[key] = appearance[key];
            }
        }

        /// <summary>
        /// Created on first access under _lock; every later call returns the same object.
        /// </summary>
        public static ThemeService Instance
        {
            get
            {
                lock (_lock)
                {
                    _instance ??= new ThemeService();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Starts as Dark, but nothing is applied to the resources until LoadSavedTheme or SetTheme
        /// runs.
        /// </summary>
        public AppTheme CurrentTheme { get; private set; } = AppTheme.Dark;

        /// <summary>True when the current theme uses a dark canvas (Dark or NightShift).</summary>
        public bool IsDarkCanvas => CurrentTheme is AppTheme.Dark or AppTheme.NightShift;

        /// <summary>
        /// Keeps the preference in theme.json under AppStorage.Root.
        /// </summary>
        public ThemeService() : this(Path.Combine(AppStorage.Root, "theme.json")) { }
        /// <summary>
        /// Takes the preference file path directly; nothing is read or applied until
        /// LoadSavedTheme.
        /// </summary>
        internal ThemeService(string settingsPath) { _settingsPath = settingsPath; }

        /// <summary>
        /// Enum.IsDefined rejects undeclared values before any state changes, so a bad value leaves
        /// CurrentTheme, the resources and the file untouched.
        /// </summary>
        public void SetTheme(AppTheme theme)
        {
            if (!Enum.IsDefined(theme)) throw new ArgumentOutOfRangeException(nameof(theme));

            // CurrentTheme is set first because SaveThemePreference writes it and
            // ApplyTitleBarTheme reads it, the latter through the shared Instance.
            CurrentTheme = theme;
            ApplyTheme(theme);
            // Save failures are swallowed, so the theme still applies in memory even when it
            // cannot be persisted.
            SaveThemePreference();

            // Update all open windows
            foreach (Window window in Application.Current.Windows)
            {
                // Only windows open now are updated; windows opened later rely on
                // EnableAutoTitleBarTheming or their own call.
                ApplyTitleBarTheme(window);
            }

            // Handlers run after the resources and title bars already reflect the new theme.
            ThemeChanged?.Invoke(this, theme);
        }

        /// <summary>
        /// FieldManual gives NightShift and NightShift gives FieldManual; Dark gives Light; Light
        /// and every other theme, e.g. Blueprint, give Dark.
        /// </summary>
        public void ToggleTheme()
        {
            SetTheme(CurrentTheme switch
            {
                AppTheme.FieldManual => AppTheme.NightShift,
                AppTheme.NightShift => AppTheme.FieldManual,
                AppTheme.Dark => AppTheme.Light,
                _ => AppTheme.Dark
            });
        }

        /// <summary>
        /// Startup path: unlike SetTheme, it does not save, touch title bars or raise ThemeChanged.
        /// A missing or unreadable file yields Dark.
        /// </summary>
        public void LoadSavedTheme()
        {
            AppTheme saved = LoadThemePreference();
            CurrentTheme = saved;
            ApplyTheme(saved);
        }

        /// <summary>
        /// Rebuilds the theme in Application.Current.Resources. Keys it reads but never writes,
        /// such as AccentBrush, BrandLogoLightInk, BrandLogoDarkInk, CanvasPaperBrush and
        /// CanvasAnnotationPaperBrush, must already be present there or come from the overlay.
        /// </summary>
        private void ApplyTheme(AppTheme theme)
        {
            ResourceDictionary resources = Application.Current.Resources;
            // Restoring first removes what an earlier FieldManual or NightShift overlay added, so
            // switching to a theme without an overlay does not keep its values.
            RestoreClassicAppearance(resources);

            Color surfacePrimary, surfaceSecondary, surfaceTertiary, separator;
            Color textPrimary, textSecondary, textTertiary;
            Color accentHover, accentLight;
            Color navSidebar, navSeparator, navHover, navText;
            Color iconHover, iconPressed, tabHover, searchFocusBg, menuBg, inputBg, controlBorder;

            // Only Light and FieldManual take the light set; Dark, NightShift and every other
            // theme, including DayUI or HighContrast, take the dark set.
            if (theme is AppTheme.Light or AppTheme.FieldManual)
            {
                surfacePrimary = LightSurfacePrimary;
                surfaceSecondary = LightSurfaceSecondary;
                surfaceTertiary = LightSurfaceTertiary;
                separator = LightSeparator;
                textPrimary = LightTextPrimary;
                textSecondary = LightTextSecondary;
                textTertiary = LightTextTertiary;
                accentHover = LightAccentHover;
                accentLight = LightAccentLight;
                navSidebar = LightNavSidebar;
                navSeparator = LightNavSeparator;
                navHover = LightNavHover;
                navText = LightNavText;
                iconHover = LightIconHover;
                iconPressed = LightIconPressed;
                tabHover = LightTabHover;
                searchFocusBg = LightSearchFocusBg;
                menuBg = LightMenuBg;
                inputBg = LightInputBg;
                controlBorder = LightControlBorder;
            }
            else
            {
                // Dark and NightShift share the base chrome colours.
                surfacePrimary = DarkSurfacePrimary;
                surfaceSecondary = DarkSurfaceSecondary;
                surfaceTertiary = DarkSurfaceTertiary;
                separator = DarkSeparator;
                textPrimary = DarkTextPrimary;
                textSecondary = DarkTextSecondary;
                textTertiary = DarkTextTertiary;
                accentHover = DarkAccentHover;
                accentLight = DarkAccentLight;
                navSidebar = DarkNavSidebar;
                navSeparator = DarkNavSeparator;
                navHover = DarkNavHover;
                navText = DarkNavText;
                iconHover = DarkIconHover;
                iconPressed = DarkIconPressed;
                tabHover = DarkTabHover;
                searchFocusBg = DarkSearchFocusBg;
                menuBg = DarkMenuBg;
                inputBg = DarkInputBg;
                controlBorder = DarkControlBorder;
            }

            // Replace color resources
            resources["SurfacePrimaryColor"] = surfacePrimary;
            resources["SurfaceSecondaryColor"] = surfaceSecondary;
            resources["SurfaceTertiaryColor"] = surfaceTertiary;
            resources["SeparatorColor"] = separator;
            resources["TextPrimaryColor"] = textPrimary;
            resources["TextSecondaryColor"] = textSecondary;
            resources["TextTertiaryColor"] = textTertiary;
            resources["AccentHoverColor"] = accentHover;
            resources["AccentLightColor"] = accentLight;
            resources["NavSidebarColor"] = navSidebar;
            resources["NavSeparatorColor"] = navSeparator;
            resources["NavHoverColor"] = navHover;
            resources["NavTextColor"] = navText;
            resources["IconHoverColor"] = iconHover;
            resources["IconPressedColor"] = iconPressed;
            resources["TabHoverColor"] = tabHover;
            resources["SearchFocusBgColor"] = searchFocusBg;
            resources["MenuBgColor"] = menuBg;
            resources["InputBgColor"] = inputBg;
            resources["ControlBorderColor"] = controlBorder;

            // The brush keys mirror the colour keys one to one, using new SolidColorBrush objects
            // built each time ApplyTheme runs.
            resources["SurfacePrimary"] = new SolidColorBrush(surfacePrimary);
            resources["SurfaceSecondary"] = new SolidColorBrush(surfaceSecondary);
            resources["SurfaceTertiary"] = new SolidColorBrush(surfaceTertiary);
            resources["SeparatorBrush"] = new SolidColorBrush(separator);
            resources["TextPrimary"] = new SolidColorBrush(textPrimary);
            resources["TextSecondary"] = new SolidColorBrush(textSecondary);
            resources["TextTertiary"] = new SolidColorBrush(textTertiary);
            resources["AccentHoverBrush"] = new SolidColorBrush(accentHover);
            resources["AccentLightBrush"] = new SolidColorBrush(accentLight);
            resources["NavSidebarBrush"] = new SolidColorBrush(navSidebar);
            resources["NavSeparatorBrush"] = new SolidColorBrush(navSeparator);
            resources["NavHoverBrush"] = new SolidColorBrush(navHover);
            resources["NavTextBrush"] = new SolidColorBrush(navText);
            resources["IconHoverBrush"] = new SolidColorBrush(iconHover);
            resources["IconPressedBrush"] = new SolidColorBrush(iconPressed);
            resources["TabHoverBrush"] = new SolidColorBrush(tabHover);
            resources["SearchFocusBgBrush"] = new SolidColorBrush(searchFocusBg);
            resources["MenuBgBrush"] = new SolidColorBrush(menuBg);
            resources["InputBgBrush"] = new SolidColorBrush(inputBg);
            resources["ControlBorderBrush"] = new SolidColorBrush(controlBorder);

            // Only Dark gets (20, 20, 20); every other theme gets (128, 128, 128), which an
            // overlay may then replace.
            resources["CanvasWorkspaceBrush"] = new SolidColorBrush(theme == AppTheme.Dark
                ? Color.FromRgb(20, 20, 20)
                : Color.FromRgb(128, 128, 128));
            // Must run after the base writes and before the reads below, so that those reads pick
            // up overlay values.
            ApplyAppearance(theme, resources);
            // AccentBrush is not written by this class, so the selection accent comes from
            // whatever brush the resources or the overlay hold, and that brush must be a
            // SolidColorBrush.
            Views.FormboardTheme.SetSelectionAccent(((SolidColorBrush)resources["AccentBrush"]).Color);
            // Points BrandLogoImage at an existing resource object: the light-ink logo for Dark
            // and NightShift, the dark-ink logo otherwise.
            resources["BrandLogoImage"] = resources[
                theme is AppTheme.Dark or AppTheme.NightShift
                    ? "BrandLogoLightInk"
                    : "BrandLogoDarkInk"];

            // NightShift gives dark true and warm true; Dark gives dark true and warm false;
            // FieldManual gives both false but still sets FormboardTechnicalImages to true.
            bool darkFormboard = theme is AppTheme.Dark or AppTheme.NightShift;
            bool warmFormboard = theme == AppTheme.NightShift;
            resources["FormboardWarmPalette"] = warmFormboard;
            resources["FormboardDark"] = darkFormboard;
            resources["FormboardTechnicalImages"] = darkFormboard ||
                theme == AppTheme.FieldManual;
            // Dark themes get a fixed sheet colour, (20, 29, 24) for NightShift and (30, 30, 30)
            // for Dark; other themes reuse the CanvasPaperBrush object as it stands after the
            // overlay.
            resources["FormboardSheetBrush"] = darkFormboard
                ? new SolidColorBrush(warmFormboard
                    ? Color.FromRgb(20, 29, 24)
                    : Color.FromRgb(30, 30, 30))
                : resources["CanvasPaperBrush"];
            // Annotation paper follows the same pattern: (25, 35, 30) for NightShift, (38, 38, 38)
            // for Dark, otherwise CanvasAnnotationPaperBrush.
            resources["FormboardAnnotationPaperBrush"] = darkFormboard
                ? new SolidColorBrush(warmFormboard
                    ? Color.FromRgb(25, 35, 30)
                    : Color.FromRgb(38, 38, 38))
                : resources["CanvasAnnotationPaperBrush"];
            // The backing shares the same brush object placed in FormboardSheetBrush just above.
            resources["FormboardPaperBackingBrush"] = resources["FormboardSheetBrush"];
            // Only Dark gets a new (20, 20, 20) brush. Other themes reuse CanvasWorkspaceBrush,
            // which for NightShift is the (128, 128, 128) brush from above unless the overlay
            // replaced it.
            resources["FormboardWorkspaceBrush"] = theme == AppTheme.Dark
                ? new SolidColorBrush(Color.FromRgb(20, 20, 20))
                : resources["CanvasWorkspaceBrush"];

            // Keep framework system colours aligned with the theme's surface tiers.
            Color app = ((SolidColorBrush)resources["SurfacePrimary"]).Color;
            // These values are read back from the dictionary rather than from the locals so that
            // overlay brushes win; each key must hold a SolidColorBrush at this point or the cast
            // throws.
            Color controlElevated = ((SolidColorBrush)resources["SurfaceTertiary"]).Color;
            Color appText = ((SolidColorBrush)resources["TextPrimary"]).Color;
            Color surfaceElevated = ((SolidColorBrush)resources["MenuBgBrush"]).Color;
            // Menus, menu bars and controls use the menu background as their elevated surface,
            // with the tertiary surface as the menu highlight.
            resources[SystemColors.MenuBrushKey] = new SolidColorBrush(surfaceElevated);
            resources[SystemColors.MenuBarBrushKey] = new SolidColorBrush(surfaceElevated);
            resources[SystemColors.MenuTextBrushKey] = new SolidColorBrush(appText);
            resources[SystemColors.MenuHighlightBrushKey] = new SolidColorBrush(controlElevated);
            resources[SystemColors.MenuBarColorKey] = surfaceElevated;
            resources[SystemColors.MenuColorKey] = surfaceElevated;
            resources[SystemColors.MenuTextColorKey] = appText;
            resources[SystemColors.MenuHighlightColorKey] = controlElevated;
            resources[SystemColors.ControlBrushKey] = new SolidColorBrush(surfaceElevated);
            resources[SystemColors.ControlColorKey] = surfaceElevated;
            resources[SystemColors.ControlTextBrushKey] = new SolidColorBrush(appText);
            resources[SystemColors.ControlTextColorKey] = appText;
            // The window keys use the primary surface rather than the menu background.
            resources[SystemColors.WindowBrushKey] = new SolidColorBrush(app);
            resources[SystemColors.WindowColorKey] = app;
            resources[SystemColors.WindowTextBrushKey] = new SolidColorBrush(appText);
            resources[SystemColors.WindowTextColorKey] = appText;
            // The selection highlight follows the accent colour with fixed white text; inactive
            // selection uses the tertiary surface with primary text.
            resources[SystemColors.HighlightBrushKey] = new SolidColorBrush(
                ((SolidColorBrush)resources["AccentBrush"]).Color);
            resources[SystemColors.HighlightTextBrushKey] =
                new SolidColorBrush(Colors.White);
            resources[SystemColors.InactiveSelectionHighlightBrushKey] =
                new SolidColorBrush(controlElevated);
            resources[SystemColors.InactiveSelectionHighlightTextBrushKey] =
                new SolidColorBrush(appText);
        }

        /// <summary>
        /// Writes {"theme":"&lt;enum name&gt;"}, e.g. {"theme":"NightShift"}. All exceptions are
        /// swallowed, so a failed write leaves the in-memory theme applied but unsaved.
        /// </summary>
        private void SaveThemePreference()
        {
            try
            {
                string? dir = Path.GetDirectoryName(_settingsPath);
                // Creates the directory when it is missing, so the first run can write the file.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir!);

                var data = new { theme = CurrentTheme.ToString() };
                string json = JsonSerializer.Serialize(data);
                AtomicFile.WriteAllText(_settingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Falls back to Dark for a missing file, malformed JSON, a missing or non-string theme
        /// property, or any name that does not parse.
        /// </summary>
        private AppTheme LoadThemePreference()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    string json = File.ReadAllText(_settingsPath);
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("theme", out var themeEl))
                    {
                        // Enum.TryParse also accepts numeric text, so IsDefined is needed: "99"
                        // parses but is not a declared theme and falls through to Dark. Parsing is
                        // case-sensitive, so "nightshift" also falls back.
                        if (Enum.TryParse<AppTheme>(themeEl.GetString(), out AppTheme theme) &&
                            Enum.IsDefined(theme))
                            return theme;
                    }
                }
            }
            catch { }

            return AppTheme.Dark;
        }

        /// <summary>
        /// Declared with PreserveSig, so the call returns the HRESULT instead of throwing on
        /// failure; ApplyTitleBarTheme ignores that result.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll", PreserveSig = true)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd,
            int attr,
            ref int attrValue,
            int attrSize);

        /// <summary>
        /// Sets/clears immersive dark title bar for any window using DwmSetWindowAttribute.
        /// Works on Windows 10/11 and gracefully no-ops on unsupported systems.
        /// Applies dark title bar only when theme is Dark or NightShift.
        /// </summary>
        public static void ApplyTitleBarTheme(Window window)
        {
            try
            {
                // EnsureHandle creates the native window handle if it does not exist yet, so this
                // also works for a window that has not been shown.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(window)
                    .EnsureHandle();

                // DWMWA_USE_IMMERSIVE_DARK_MODE = 20
                const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
                // Dark and NightShift turn dark mode on (1) and every other theme turns it off
                // (0), reading the shared Instance rather than any other ThemeService object.
                int value = Instance.CurrentTheme is AppTheme.Dark
                    or AppTheme.NightShift ? 1 : 0;

                // The size passed is that of the int sent by reference.
                DwmSetWindowAttribute(
                    hwnd,
                    DWMWA_USE_IMMERSIVE_DARK_MODE,
                    ref value,
                    sizeof(int));
            }
            catch
            {
                // DWM not available or unsupported - graceful fallback
            }
        }

        /// <summary>
        /// Optional: enable automatic title bar theming for all newly created/loaded windows.
        /// Call once at app startup if you need windows to auto-dark their title bars.
        /// </summary>
        public void EnableAutoTitleBarTheming()
        {
            // Register to reapply when windows load
            EventManager.RegisterClassHandler(typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, args) =>
                {
                    // RegisterClassHandler covers Window and every subclass for the whole process
                    // and has no matching unregister. Each call to this method therefore adds
                    // another handler, and the title bar is set once per registration on each
                    // Loaded.
                    if (sender is Window window)
                    {
                        // Loaded can fire more than once for a window, and each time the title bar
                        // follows the theme current at that moment.
                        ApplyTitleBarTheme(window);
                    }
                }));
        }
    }
}
