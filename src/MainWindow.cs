/*
 * Builds the main note window: it wires editor input, reads the version label and colours the
 * window chrome from the system accent colour, then loads notes and selects the first one. Several
 * one-shot DispatcherTimers debounce editor work. Each timer's Tick stops the timer before acting,
 * so it fires once per start: image sync, word count, RTF sync, date chips and autosave. A
 * 30-second timer keeps recording history snapshots. Accent colours go through SetAccentColors,
 * which updates shared brush resources in place so existing bindings repaint. The stoplight button
 * handlers share the AnimateColor and AnimateOpacity helpers. Loaded handlers run after
 * construction to attach button springs, build the font picker and play the splash.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Markup;

namespace CysaTra;

public partial class MainWindow : Window
{
    private readonly List<Folder> _folders = new();
    private readonly List<Note> _notes = new();
    private readonly List<string> _customColors = new();
    private bool _sidebarVisible = true;
    /// <summary>
    /// Set semantics keep a note from being counted twice in a multi-selection.
    /// </summary>
    private readonly HashSet<Note> _selectedNotes = new();

    // Theme tracking
    private string _currentTheme = "accent";
    /// <summary>
    /// Fixed starting colour for a custom theme, used until one is chosen.
    /// </summary>
    private Color _customThemeColor = Color.FromRgb(0x00, 0x78, 0xD4);
    private string _activeSettingsTab = "themes";
    private string _customStoragePath = "";

    // Mouse trail ghosts
    private readonly List<Window> _trailGhosts = new();
    /// <summary>
    /// Positions for the ghost windows in _trailGhosts.
    /// </summary>
    private readonly List<(double L, double T)> _trailPos = new();

    /// <summary>
    /// Keyed by string; each key holds its own list of snapshots. _lastSnapshotContent keeps the
    /// last content recorded.
    /// </summary>
    private readonly Dictionary<string, List<NoteSnapshot>> _noteHistory = new();
    private string _lastSnapshotContent = "";

    // Image/Attachment Adorners
    private readonly Dictionary<Image, Adorner> _imageAdorners = new();
    /// <summary>
    /// 350 ms debounce before the editor content is synced back into the current note.
    /// </summary>
    private readonly DispatcherTimer _imageSyncTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private Rect _normalBounds = Rect.Empty;

    /// <summary>
    /// Debounce intervals in ms: word count 600, RTF sync 800, date chips 1200.
    /// </summary>
    private readonly DispatcherTimer _wordCountTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly DispatcherTimer _rtfSyncTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private readonly DispatcherTimer _dateChipTimer = new() { Interval = TimeSpan.FromMilliseconds(1200) };
    private string _slashQuery = "";
    private string _noteLinkQuery = "";
    private readonly List<string> _recentFonts = new();
    private int _findMatchIndex = -1;
    private readonly List<(TextRange range, Brush brush)> _findMatches = new();

    public MainWindow()
    {
        // Must run before anything else here, because every named element used below
        // (NoteContentBox, VersionLabel, the brushes) is created by it.
        InitializeComponent();

        // Handle checklist checkbox clicks; date chip clicks
        NoteContentBox.PreviewMouseLeftButtonDown += NoteContentBox_ChecklistClick;
        NoteContentBox.PreviewMouseLeftButtonUp += NoteContentBox_DateChipClick;

        // Version label
        string version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location).FileVersion
            ?? "1.0.0.0";
        version = version.Split('+')[0].Trim();
        VersionLabel.Text = "Release V" + version;

        // StoplightPill visuals
        CloseBrush.Color = StoplightRest;
        MinimizeBrush.Color = StoplightRest;
        MaximizeBrush.Color = StoplightRest;

        // On close, an editor change still waiting for the RTF sync is taken into the note, pending
        // changes are persisted and then the suite config watcher is disposed; the null-conditional
        // allows for no watcher existing.
        Closing += (_, _) => { if (_rtfSyncTimer.IsEnabled) SyncCurrentNoteFromEditor(); Persist(); _suiteWatcher?.Dispose(); };
        Activated += (_, _) => CheckPendingNoteOpen();
        StateChanged += OnWindowStateChanged;
        PreviewMouseLeftButtonDown += MainWindow_CloseColorPopupsOnClickOutside;

        // The popup closes only when the idle check finds the pointer over neither the pill nor
        // the popup itself.
        _fontPickerIdleTimer = MakeIdleTimer(
            () => !FontPickerPillBorder.IsMouseOver && !IsFontPickerPopupHovered(),
            () => { if (_fontPickerPopup != null) _fontPickerPopup.IsOpen = false; });
        _quickToastTimer = new DispatcherTimer();
        _quickToastTimer.Tick += (_, _) => { _quickToastTimer.Stop(); QuickToastPopup.IsOpen = false; };

        // autosave timer
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Autosave fires 1.5 s after the last start, then stops until restarted, so a burst of
        // edits produces a single Persist call.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); SaveStatus(Persist() ? "Saved" : "Not saved"); };

        // Unlike the other timers, this one is not stopped in its Tick, so TryRecordSnapshot is
        // attempted every 30 seconds for as long as the window runs.
        _historySnapshotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _historySnapshotTimer.Tick += (_, _) => TryRecordSnapshot();
        _historySnapshotTimer.Start();

        // Colors & theme events
        ApplyWindowsAccentColors();
        WatchSystemTheme();

        // Paste handler: insert rich content (RTF, XAML, text) intact
        var pasteBinding = new CommandBinding(ApplicationCommands.Paste, (_, e) =>
        {
            // Marking the command handled first keeps the default paste from also running, so
            // content is inserted once.
            e.Handled = true;
            IDataObject? data = Clipboard.GetDataObject();
            if (data is null) return;

            // First try: prefer XAML package (preserves everything including hyperlinks)
            if (data.GetDataPresent(DataFormats.XamlPackage))
            {
                // A XAML package is left to the built-in paste, which handles that format
                // directly.
                NoteContentBox.Paste();
                return;
            }

            // Second try: RTF
            if (data.GetDataPresent(DataFormats.Rtf))
            {
                string? rtf = data.GetData(DataFormats.Rtf) as string;
                if (!string.IsNullOrEmpty(rtf))
                {
                    // The caret is read again after the selection is cleared, because deleting the
                    // selected text moves the insertion point; the pasted content then replaces
                    // the selection.
                    TextPointer caret = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                    if (!NoteContentBox.Selection.IsEmpty)
                        NoteContentBox.Selection.Text = "";
                    caret = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                    // An empty range at the caret makes Load insert the RTF there rather than
                    // overwrite text. If the RTF string is null or empty, control falls through to
                    // the XAML check.
                    var range = new TextRange(caret, caret);
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
                    try
                    {
                        range.Load(ms, DataFormats.Rtf);
                    }
                    catch
                    {
                        // If the RTF cannot be parsed, the built-in paste runs instead, so a paste
                        // is never silently dropped.
                        NoteContentBox.Paste();
                    }
                    return;
                }
            }

            // Third try: XAML
            if (data.GetDataPresent(DataFormats.Xaml))
            {
                string? xaml = data.GetData(DataFormats.Xaml) as string;
                if (!string.IsNullOrEmpty(xaml))
                {
                    TextPointer caret = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                    if (!NoteContentBox.Selection.IsEmpty)
                        NoteContentBox.Selection.Text = "";
                    caret = NoteContentBox.CaretPosition.GetInsertionPosition(LogicalDirection.Forward);
                    var range = new TextRange(caret, caret);
                    using var ms = new MemoryStream(Encoding.UTF8.GetBytes(xaml));
                    try
                    {
                        range.Load(ms, DataFormats.Xaml);
                    }
                    catch
                    {
                        NoteContentBox.Paste();
                    }
                    return;
                }
            }

            // Fallback: default paste behavior
            NoteContentBox.Paste();
        });
        NoteContentBox.CommandBindings.Add(pasteBinding);

        // Spring animations for pill buttons
        Loaded += (_, _) =>
        {
            // Springs go only to buttons whose Style is exactly one of these two resources;
            // derived or locally set styles are skipped.
            var pillStyle = (Style)FindResource("PillIconButton");
            var stoplightStyle = (Style)FindResource("StoplightButton");
            foreach (var btn in FindVisualChildren<Button>(this))
                if (btn.Style == pillStyle || btn.Style == stoplightStyle)
                    AttachButtonSpring(btn);
        };

        PreviewMouseDown += MainWindow_PreviewMouseDown;

        _imageSyncTimer.Tick += (_, _) => { _imageSyncTimer.Stop(); SyncCurrentNoteFromEditor(); };

        _wordCountTimer.Tick += (_, _) => { _wordCountTimer.Stop(); UpdateWordCount(); };

        // The editor is serialized to RTF into the current note before the checklist records are
        // synced; nothing happens when no note is open.
        _rtfSyncTimer.Tick += (_, _) =>
        {
            _rtfSyncTimer.Stop();
            if (_currentNote is not null)
            {
                _currentNote.Content = GetRtf(NoteContentBox);
                SyncChecklistRecords();
            }
        };

        _dateChipTimer.Tick += (_, _) => { _dateChipTimer.Stop(); InsertDateChipsInDocument(true); };

        Loaded += (_, _) => BuildFontPickerPopup();

        // Play splash once the window has loaded
        Loaded += (_, _) => PlaySplashAnimation();

        // Notes are loaded before SelectNote reads index 0, so Load must leave at least one note
        // in _notes.
        Load();
        ApplyButtonLayout();
        UpdateSortButtonIcon();
        SelectNote(_notes[0]);

        // After Load, so a custom storage folder is known and a requested note can be found.
        // Publishes this app's StoragePath to the shared suite config under "notes", then watches
        // that config for changes.
        DordeDor.DordeDorConfig.Update("notes", d => d.NotesDataPath = StoragePath);

        _suiteWatcher = DordeDor.DordeDorConfig.CreateWatcher("notes", OnSuiteConfigChanged);

        CheckPendingNoteOpen();

        // Deselect all notes when clicking empty space in the NotesListPanel
        NotesListPanel.MouseLeftButtonDown += (_, me) =>
        {
            // Source equals the panel only for clicks on its empty background; clicks on cards
            // report the card as Source and keep select mode.
            if (me.Source == NotesListPanel)
                ExitSelectMode();
        };

        // Shift+click → enter select mode
        PreviewKeyDown += MainWindow_ShiftSelectKeyDown;
        PreviewKeyUp += MainWindow_ShiftSelectKeyUp;

        // Find & Replace / Date chip hotkeys at the window level so they
        // work whether focus is in the editor or an adjacent input.
        PreviewKeyDown += (_, e) =>
        {
            // Tests the Control flag rather than equality, so Ctrl+Shift+F and similar chords also
            // trigger these shortcuts. H opens the bar in replace mode.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (e.Key == Key.F)
                {
                    e.Handled = true;
                    OpenFindBar(false);
                }
                if (e.Key == Key.H)
                {
                    e.Handled = true;
                    OpenFindBar(true);
                }
                if (e.Key == Key.D)
                {
                    e.Handled = true;
                    InsertDateChipsInDocument(false);
                }
            }
        };

        // Slow down mouse wheel scrolling in scroll viewers other than the editor
        AddHandler(UIElement.PreviewMouseWheelEvent, new MouseWheelEventHandler((s, e) =>
        {
            // Walks up from the element under the pointer to the nearest ScrollViewer, then stops.
            // The editor's own viewer keeps default wheel behaviour because the event is left
            // unhandled.
            DependencyObject? source = e.OriginalSource as DependencyObject;
            while (source != null)
            {
                if (source is ScrollViewer sv)
                {
                    if (sv != GetEditorScrollViewer())
                    {
                        e.Handled = true;
                        // Scrolls by a quarter of the wheel delta. A standard notch with Delta 120
                        // moves the offset up 30 units, where the default handling would scroll
                        // further.
                        sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta * 0.25);
                    }
                    break;
                }

                // Content elements such as those inside a FlowDocument are not Visuals, so their
                // parent comes from the logical tree; otherwise the walk would stop at a Run.
                if (source is Visual or Visual3D)
                    source = VisualTreeHelper.GetParent(source);
                else
                    source = LogicalTreeHelper.GetParent(source);
            }
        }), handledEventsToo: false);
    }

    private void PlaySplashAnimation()
    {
        // Scale and slide the logo to its title-bar position,
        // then fade the overlay after the logo has landed.

        double titleBarCenterY = -(ActualHeight / 2 - 26 - 10);
        // Intermediate logo scale reached at the end of the hold phase. titleBarCenterY is
        // negative to move the logo upward; with ActualHeight 600 it is -(300 - 26 - 10) = -264.
        // ActualHeight is only valid after layout, which is why this runs from Loaded.
        double holdScale = 0.3269230769230769; // 0.327

        CubicEase easeInOut = new()
        {
            EasingMode = EasingMode.EaseInOut
        };

        CubicEase easeOut = new()
        {
            EasingMode = EasingMode.EaseOut
        };

        // Scale + slide logo simultaneously
        void animate(DependencyProperty prop, DependencyObject target, double to, double phase2Value,
                     double ms, double holdMs)
        {
            // Two key frames. The first reaches phase2Value at holdMs, interpolating from the
            // property's current value. The second eases to the final value over ms more. With the
            // arguments below, scale reaches 0.327 at 480 ms and 1.0 at 700 ms.
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(phase2Value,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(holdMs))));
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(to,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(holdMs + ms)),
                easeInOut));
            ((Animatable)target).BeginAnimation(prop, anim);
        }

        // All three animations share the same timing, so scale and slide move together.
        animate(ScaleTransform.ScaleXProperty, SplashLogoScale, 1.0, holdScale, 220.0, 480.0);
        animate(ScaleTransform.ScaleYProperty, SplashLogoScale, 1.0, holdScale, 220.0, 480.0);
        animate(TranslateTransform.YProperty, SplashLogoTranslate, 0.0, titleBarCenterY, 220.0, 480.0);

        // Fade overlay after 480ms + 80ms delay = 560ms
        var overlayAnim = new DoubleAnimation(1.0, 0.0, new Duration(TimeSpan.FromMilliseconds(320)))
        {
            // The overlay starts fading at 560 ms and is fully transparent at 880 ms.
            BeginTime = TimeSpan.FromMilliseconds(480 + 80),
            EasingFunction = easeOut,
            FillBehavior = FillBehavior.HoldEnd
        };
        // Collapsing after the fade means the transparent overlay no longer covers the window or
        // takes its clicks.
        overlayAnim.Completed += (_, _) => SplashOverlay.Visibility = Visibility.Collapsed;
        SplashOverlay.BeginAnimation(UIElement.OpacityProperty, overlayAnim);
    }

    // ---------------------------------------------------------------
    // Windows accent color extraction (robust registry + DWM)
    // ---------------------------------------------------------------

    private void ApplyWindowsAccentColors()
    {
        // Any failure in either lookup falls through to a fixed default colour, so SetAccentColors
        // is always called exactly once.
        try
        {
            // Preferred: Explorer\Accent\AccentColorMenu (ARGB in BGR order)
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent");
            object? val = key?.GetValue("AccentColorMenu");
            if (val is not null)
            {
                // The registry value comes back boxed as an int; the unchecked-style cast to uint
                // keeps the bit pattern. Red sits in the low byte, then green, then blue. For
                // example, 0xFFD47800 gives R=0x00, G=0x78, B=0xD4.
                uint uv = (uint)(int)val;
                var accent = Color.FromRgb(
                    (byte)(uv & 0xFF),
                    (byte)((uv >> 8) & 0xFF),
                    (byte)((uv >> 16) & 0xFF));
                SetAccentColors(accent);
                return;
            }

            // Fallback: DWM blended colorization (ARGB)
            DwmGetColorizationColor(out uint cv, out _);
            // The DWM colour is ARGB, so red is read from bits 16–23, the reverse of the registry
            // layout.
            var dwmColor = Color.FromRgb(
                (byte)((cv >> 16) & 0xFF),
                (byte)((cv >> 8) & 0xFF),
                (byte)(cv & 0xFF));
            SetAccentColors(dwmColor);
        }
        catch
        {
            SetAccentColors(Color.FromRgb(0x00, 0x78, 0xD4));
        }
    }

    private void SetAccentColors(Color accent)
    {
        // The light and dark variants are fractions of the way from the accent toward white or
        // black. With the default accent (0,120,212), light is (114,180,231): each channel is
        // truncated by the byte cast.
        var light = BlendColors(accent, Colors.White, 0.45f);
        var dark = BlendColors(accent, Colors.Black, 0.25f);

        MutateBrush("AccentBrush", accent);
        MutateBrush("AccentLightBrush", light);
        MutateBrush("AccentDarkBrush", dark);

        // Window chrome — clearly tinted with accent
        MutateBrush("WindowBackground", BlendColors(Colors.White, accent, 0.07f));
        // Chrome surfaces get a stronger tint the closer they sit to the content, from 0.07 for
        // the window background up to 0.32 for pill hover.
        MutateBrush("TitleBarBackground", BlendColors(Colors.White, accent, 0.10f));
        MutateBrush("SidebarBackground", BlendColors(Colors.White, accent, 0.14f));
        MutateBrush("SearchBackground", BlendColors(Colors.White, accent, 0.20f));
        MutateBrush("DividerColor", BlendColors(Colors.White, accent, 0.24f));
        MutateBrush("PillBackground", BlendColors(Colors.White, accent, 0.22f));
        MutateBrush("PillHoverBackground", BlendColors(Colors.White, accent, 0.28f));
        MutateBrush("PillButtonHover", BlendColors(Colors.White, accent, 0.32f));

        // Note cards — clear accent tint for hover and selection
        MutateBrush("NoteCardHover", BlendColors(Colors.White, accent, 0.08f));
        // Here the blend runs from the accent toward white, so a selected card stays 60% accent,
        // far stronger than the 8% hover tint.
        MutateBrush("NoteCardSelectedBackground", BlendColors(accent, Colors.White, 0.40f));

        // The raw colours are stored as resources too, for consumers that need a Color instead of
        // a brush.
        Resources["AccentColorKey"] = accent;
        Resources["AccentColorLightKey"] = light;
        Resources["AccentColorDarkKey"] = dark;
        Resources["WindowShadow"] = new DropShadowEffect
        {
            BlurRadius = 24,
            ShadowDepth = 4,
            Direction = 270,
            Color = Colors.Black,
            Opacity = 0.10,
            RenderingBias = RenderingBias.Quality
        };
    }

    private void MutateBrush(string key, Color color)
    {
        // Changing the colour of the existing brush updates every element already holding that
        // brush. Frozen or sealed brushes cannot be changed, so they are replaced, which only
        // reaches DynamicResource references.
        if (Resources[key] is SolidColorBrush brush && !brush.IsFrozen && !brush.IsSealed)
            brush.Color = color;
        else
            Resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Linear interpolation per channel, alpha included. t = 0 returns a, t = 1 returns b, and
    /// fractional results are truncated toward zero.
    /// </summary>
    private static Color BlendColors(Color a, Color b, float t)
        => Color.FromArgb(
            (byte)(a.A + (b.A - a.A) * t),
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));

    private void WatchSystemTheme()
    {
        // The handler marshals to the window's dispatcher because UserPreferenceChanged is not
        // guaranteed to arrive on the UI thread.
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.General)
                Dispatcher.Invoke(() =>
                {
                    // Accent colours are reapplied only while the accent theme is active, so a
                    // system change does not overwrite a chosen custom theme.
                    if (_currentTheme == "accent")
                        ApplyWindowsAccentColors();
                });
        };
    }

    // ---------------------------------------------------------------
    // Animation Helpers & Stoplight Pill Events
    // ---------------------------------------------------------------

    /// <summary>Stoplight pill hover: whole pill expands 6%.</summary>
    private void Stoplight_MouseEnter(object s, MouseEventArgs e)
    {
        AnimateScale(StoplightPillScale, 1.06,
            new Duration(TimeSpan.FromMilliseconds(200)));
        // Windows-style buttons all turn the same grey on hover; otherwise each button gets its
        // own active colour.
        if (_windowsStyleButtons)
        {
            var grey = Color.FromRgb(0x88, 0x88, 0x88);
            AnimateColor(CloseBrush, CloseBrush.Color, grey, FadeInDur);
            AnimateColor(MinimizeBrush, MinimizeBrush.Color, grey, FadeInDur);
            AnimateColor(MaximizeBrush, MaximizeBrush.Color, grey, FadeInDur);
        }
        else
        {
            AnimateColor(CloseBrush, CloseBrush.Color, CloseActive, FadeInDur);
            AnimateColor(MinimizeBrush, MinimizeBrush.Color, MinimizeActive, FadeInDur);
            AnimateColor(MaximizeBrush, MaximizeBrush.Color, MaximizeActive, FadeInDur);
        }
    }

    /// <summary>Stoplight pill leave: return to normal + icons fade out.</summary>
    private void Stoplight_MouseLeave(object s, MouseEventArgs e)
    {
        AnimateScale(StoplightPillScale, 1.0,
            new Duration(TimeSpan.FromMilliseconds(250)));
        // Colours always return to rest on leave, but icon fading happens only in the non-Windows
        // style, because in that style the icons are shown per button on hover.
        AnimateColor(CloseBrush, CloseBrush.Color, StoplightRest, FadeOutDur);
        AnimateColor(MinimizeBrush, MinimizeBrush.Color, StoplightRest, FadeOutDur);
        AnimateColor(MaximizeBrush, MaximizeBrush.Color, StoplightRest, FadeOutDur);
        if (!_windowsStyleButtons)
        {
            AnimateOpacity(CloseIconGrid, 0.0, FadeOutDur);
            AnimateOpacity(MinimizeIconRect, 0.0, FadeOutDur);
            AnimateOpacity(MaximizeIconGrid, 0.0, FadeOutDur);
        }
    }

    /// <summary>Pill press: quick scale-down to 90%.</summary>
    private void StoplightPill_MouseDown(object s, MouseButtonEventArgs e)
    {
        AnimateScale(StoplightPillScale, 0.90,
            new Duration(TimeSpan.FromMilliseconds(80)));
    }

    /// <summary>Pill release: bounce slightly above target then settle back.</summary>
    private void StoplightPill_MouseUp(object s, MouseButtonEventArgs e)
    {
        AnimateScale(StoplightPillScale, 1.0,
            new Duration(TimeSpan.FromMilliseconds(60)), 1.08, 60);
    }

    private void BtnClose_MouseEnter(object s, MouseEventArgs e) =>
        AnimateOpacity(CloseIconGrid, 1.0, FadeInDur);

    private void BtnClose_MouseLeave(object s, MouseEventArgs e) =>
        AnimateOpacity(CloseIconGrid, 0.0, FadeOutDur);

    private void BtnMinimize_MouseEnter(object s, MouseEventArgs e) =>
        AnimateOpacity(MinimizeIconRect, 1.0, FadeInDur);

    private void BtnMinimize_MouseLeave(object s, MouseEventArgs e) =>
        AnimateOpacity(MinimizeIconRect, 0.0, FadeOutDur);

    private void BtnMaximize_MouseEnter(object s, MouseEventArgs e) =>
        AnimateOpacity(MaximizeIconGrid, 1.0, FadeInDur);

    private void BtnMaximize_MouseLeave(object s, MouseEventArgs e) =>
        AnimateOpacity(MaximizeIconGrid, 0.0, FadeOutDur);

    /// <summary>
    /// Passing the brush's current colour as from, which reflects any running animation, makes an
    /// interrupted fade continue from what is on screen. HoldEnd keeps the target colour after
    /// completion.
    /// </summary>
    private static void AnimateColor(SolidColorBrush brush, Color from, Color to,
        Duration dur)
        => brush.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(from, to, dur)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.HoldEnd
            });

    /// <summary>
    /// With no from value, the animation starts at the current animated opacity, so quick enter and
    /// leave reversals stay smooth.
    /// </summary>
    private static void AnimateOpacity(UIElement el, double to, Duration dur)
        => el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(to, dur)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            FillBehavior = FillBehavior.HoldEnd
        });

    private void ApplyButtonLayout()
    {
        // Find the stoplight pill Border (parent of the StackPanel)
        if (BtnClose.Parent is StackPanel pillStack &&
            pillStack.Parent is Border pillBorder)
        {
            // The stoplight pill and the search pill are always placed on opposite sides, each
            // inset from its edge (14 and 16). If BtnClose is not inside a StackPanel inside a
            // Border, positioning is skipped but the icons are still rebuilt.
            pillBorder.HorizontalAlignment = _buttonsOnRight
                ? HorizontalAlignment.Right
                : HorizontalAlignment.Left;
            pillBorder.Margin = _buttonsOnRight
                ? new Thickness(0, 0, 14, 0)
                : new Thickness(14, 0, 0, 0);

            // Search pill moves to opposite side
            TitleBarPill.HorizontalAlignment = _buttonsOnRight
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            TitleBarPill.Margin = _buttonsOnRight
                ? new Thickness(16, 0, 0, 0)
                : new Thickness(0, 0, 16, 0);
        }

        // Rebuild icon visuals for current style
        RebuildStoplightIcons();
    }

    /// <summary>
    /// The notes file: data.json in the custom folder when one is set, else in the default folder.
    /// Recomputed on each read, so a change of folder takes effect at once.
    /// </summary>
    private string StoragePath => System.IO.Path.Combine(
        string.IsNullOrWhiteSpace(_customStoragePath) ? DefaultStorageDir : _customStoragePath, "data.json");

    /// <summary>The whole document as RTF.</summary>
    private static string GetRtf(RichTextBox rtb)
    {
        var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        using var ms = new MemoryStream();
        range.Save(ms, DataFormats.Rtf);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Replaces the document with the RTF that GetRtf wrote; an empty string leaves it empty.</summary>
    private static void SetRtf(RichTextBox rtb, string rtf)
    {
        rtb.Document.Blocks.Clear();
        if (string.IsNullOrEmpty(rtf)) return;
        var range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
        range.Load(ms, DataFormats.Rtf);
    }

    /// <summary>The text of an RTF string; text that is not RTF comes back as it is.</summary>
    private static string PlainText(string rtf)
    {
        if (!rtf.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal)) return rtf;
        var doc = new FlowDocument();
        var range = new TextRange(doc.ContentStart, doc.ContentEnd);
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(rtf));
        range.Load(ms, DataFormats.Rtf);
        return range.Text;
    }
}
