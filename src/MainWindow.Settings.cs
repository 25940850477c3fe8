/*
 * Builds and runs the date-chip popover and the opening of the settings overlay. The popover is
 * built entirely in code: it reads the calendar data file named in shared suite settings, lists
 * that day's entries, and offers a new-entry form. Its save button writes a pending-event hint
 * into shared settings, and its second button launches the companion calendar executable. A
 * separate direct-write path appends an event to the calendar JSON file through a temporary file
 * that then replaces it. The settings handlers share the _settingsOpen flag with CloseSettings,
 * which decides whether a toolbar click opens or closes the animated overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DordeDor;
using Microsoft.Win32;

namespace CysaTra;

public partial class MainWindow
{
    /// <summary>
    /// Opens a popup under the given chip. When date is null it shows only an empty header, because
    /// the event list comes back empty and both the "no events" line and the new-event form require
    /// a date. Nothing is returned; the popup manages its own closing through handlers attached to
    /// this window.
    /// </summary>
    private void ShowDateChipPopover(System.Windows.Controls.Border chip, DateTime? date, Note note)
    {
        var fontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // These casts assume the resources are SolidColorBrush instances; any other brush type
        // throws before the popup exists.
        var accentColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        var primaryText = (SolidColorBrush)Resources["PrimaryText"];
        var subtle = (SolidColorBrush)Resources["SubtleText"];

        // Read before any UI is built so the list below can decide between event rows and the "No
        // events" line.
        var calEvents = ReadCalendarEventsForDate(date);

        // AllowsTransparency lets the rounded corners and shadow show over whatever is behind
        // them, and the fade animation needs it too; StaysOpen is true, so closing is left
        // entirely to the handlers attached further down.
        var popup = new Popup
        {
            PlacementTarget = chip,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 6,
            AllowsTransparency = true,
            StaysOpen = true,
            PopupAnimation = PopupAnimation.Fade,
            HorizontalOffset = -16
        };

        // The outer margin keeps clear space inside the popup's bounds so the 24-pixel blurred
        // shadow is not cut off at the popup edge.
        var outer = new System.Windows.Controls.Border
        {
            Margin = new Thickness(16, 8, 16, 20),
            CornerRadius = new CornerRadius(18),
            Background = (Brush)Resources["WindowBackground"],
            MinWidth = 290,
            MaxWidth = 360,
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Color = Colors.Black,
                Opacity = 0.10,
                RenderingBias = RenderingBias.Quality
            }
        };
        var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 16) };
        outer.Child = panel;

        // Date header
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = date?.ToString("dddd, MMMM d") ?? "",
            FontFamily = fontFamily,
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = primaryText,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // Existing events (if any)
        if (calEvents.Count > 0)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "ON THIS DAY",
                FontFamily = fontFamily,
                FontSize = 9.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = subtle,
                Margin = new Thickness(0, 0, 0, 6)
            });
            // Each tuple comes from ReadCalendarEventsForDate; the colour string is parsed
            // directly, so it must be a colour text WPF's ColorConverter accepts.
            foreach (var (title, colorCode, timeStr) in calEvents)
            {
                var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 5) };
                row.Children.Add(new System.Windows.Controls.Border
                {
                    Width = 7, Height = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorCode)),
                    Margin = new Thickness(0, 4, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top
                });
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = string.IsNullOrEmpty(timeStr) ? title : $"{timeStr}  {title}",
                    FontFamily = fontFamily,
                    FontSize = 12,
                    Foreground = primaryText,
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(row);
            }
            panel.Children.Add(new System.Windows.Controls.Border
            {
                Height = 1,
                Background = (Brush)Resources["DividerColor"],
                Margin = new Thickness(0, 10, 0, 12)
            });
        }
        else if (date.HasValue)
        {
            // Reached only for a real date with no matching entries; a null date shows neither
            // this line nor the list.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "No events on this day",
                FontFamily = fontFamily,
                FontSize = 12,
                Foreground = subtle,
                Margin = new Thickness(0, 0, 0, 12)
            });
        }

        if (date.HasValue)
        {
            // Declared up front so the button handlers below can capture the boxes and transforms
            // they work on.
            System.Windows.Controls.TextBox titleBox;
            System.Windows.Controls.TextBox startBox;
            System.Windows.Controls.TextBox endBox;
            ScaleTransform saveSt;
            ScaleTransform openSt;

            // Section label
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "NEW EVENT",
                FontFamily = fontFamily,
                FontSize = 9.5,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = subtle,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // Title input — macOS-style search field
            titleBox = new System.Windows.Controls.TextBox
            {
                Text = note?.Title ?? "",
                FontFamily = fontFamily,
                FontSize = 13,
                Padding = new Thickness(12, 9, 12, 9),
                Background = Brushes.Transparent,
                Foreground = primaryText,
                BorderThickness = new Thickness(0),
                CaretBrush = new SolidColorBrush(accentColor)
            };
            var titleBorder = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Background = (Brush)Resources["SearchBackground"],
                Margin = new Thickness(0, 0, 0, 8),
                Child = titleBox
            };
            panel.Children.Add(titleBorder);

            // Time row: [start] → [end]
            startBox = new System.Windows.Controls.TextBox
            {
                Text = date?.Date.AddHours(9).ToString("h:mm tt"),
                FontFamily = fontFamily,
                FontSize = 12,
                Padding = new Thickness(10, 7, 4, 7),
                Background = Brushes.Transparent,
                Foreground = primaryText,
                BorderThickness = new Thickness(0),
                TextAlignment = TextAlignment.Center,
                CaretBrush = new SolidColorBrush(accentColor),
                MinWidth = 72
            };
            var arrow = new System.Windows.Controls.TextBlock
            {
                Text = "→",
                FontFamily = fontFamily,
                FontSize = 12,
                Foreground = subtle,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0)
            };
            endBox = new System.Windows.Controls.TextBox
            {
                Text = date?.Date.AddHours(10).ToString("h:mm tt"),
                FontFamily = fontFamily,
                FontSize = 12,
                Padding = new Thickness(4, 7, 10, 7),
                Background = Brushes.Transparent,
                Foreground = primaryText,
                BorderThickness = new Thickness(0),
                TextAlignment = TextAlignment.Center,
                CaretBrush = new SolidColorBrush(accentColor),
                MinWidth = 72
            };
            var timeRow = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Background = (Brush)Resources["SearchBackground"],
                Margin = new Thickness(0, 0, 0, 12),
                Child = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Children = { startBox, arrow, endBox }
                }
            };
            panel.Children.Add(timeRow);

            var saveGrid = new Grid();
            // Two star columns around a fixed 8-pixel gap split the width evenly; a 320-pixel row
            // gives each button 156 pixels.
            saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            saveGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // "Save" — accent primary with hover scale
            saveSt = new ScaleTransform(1, 1);
            var saveBtn = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0, 10, 0, 10),
                Background = new SolidColorBrush(accentColor),
                Cursor = System.Windows.Input.Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = saveSt,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = "Save event",
                    FontFamily = fontFamily,
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            // Hover grows the button to 1.02 and leave returns it to 1.0; the 0.98 press scale
            // stays until the pointer leaves.
            saveBtn.MouseEnter += (_, _) => AnimateScale(saveSt, 1.02, new Duration(TimeSpan.FromMilliseconds(160)));
            saveBtn.MouseLeave += (_, _) => AnimateScale(saveSt, 1.0, new Duration(TimeSpan.FromMilliseconds(200)));
            saveBtn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(saveSt, 0.98, new Duration(TimeSpan.FromMilliseconds(80)));
            // date.Value is always set here because this whole block runs only when date.HasValue.
            // The click hands the day, the current title text and the note's id to
            // SendEventToCalendar.
            saveBtn.MouseLeftButtonDown += (_, _) => SendEventToCalendar(date.Value, titleBox.Text, note?.Id);
            Grid.SetColumn(saveBtn, 0);

            // "Open TelvatorCalendar" — tinted subtle with hover/press scale
            openSt = new ScaleTransform(1, 1);
            var openBtn = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(0, 10, 0, 10),
                Background = new SolidColorBrush(Color.FromArgb(22, accentColor.R, accentColor.G, accentColor.B)),
                Cursor = System.Windows.Input.Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = openSt,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = "TelvatorCalendar →",
                    FontFamily = fontFamily,
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(accentColor),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            openBtn.MouseEnter += (_, _) => AnimateScale(openSt, 1.02, new Duration(TimeSpan.FromMilliseconds(160)));
            openBtn.MouseLeave += (_, _) => AnimateScale(openSt, 1.0, new Duration(TimeSpan.FromMilliseconds(200)));
            openBtn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(openSt, 0.98, new Duration(TimeSpan.FromMilliseconds(80)));
            openBtn.MouseLeftButtonDown += (_, _) =>
            {
                try
                {
                    // If the entry assembly or its location is missing, the directory falls back
                    // to empty, so the probes below resolve against the current working directory.
                    var exeDir = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? "") ?? "";
                    // Three candidate locations are tried in order: four levels up into a sibling
                    // project's release build output, then two levels up, then a subfolder beside
                    // this executable. The first one where the executable exists is started, and
                    // the handler returns.
                    var calDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(exeDir, "..", "..", "..", "..", "TelvatorCalendar", "bin", "Release", "net10.0-windows"));
                    var calExe = System.IO.Path.Combine(calDir, "TelvatorCalendar.exe");
                    if (File.Exists(calExe)) { System.Diagnostics.Process.Start(calExe); return; }
                    calDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(exeDir, "..", "..", "TelvatorCalendar"));
                    calExe = System.IO.Path.Combine(calDir, "TelvatorCalendar.exe");
                    if (File.Exists(calExe)) { System.Diagnostics.Process.Start(calExe); return; }
                    calDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(exeDir, "TelvatorCalendar"));
                    calExe = System.IO.Path.Combine(calDir, "TelvatorCalendar.exe");
                    // When no candidate exists nothing is launched and no message is shown; any
                    // exception from path handling or process start is swallowed as well.
                    if (File.Exists(calExe)) { System.Diagnostics.Process.Start(calExe); return; }
                }
                catch { /* ignore */ }
            };
            Grid.SetColumn(openBtn, 2);

            saveGrid.Children.Add(saveBtn);
            saveGrid.Children.Add(openBtn);
            panel.Children.Add(saveGrid);
        }

        // The popup is opened before the entrance animation is set up, so its content is already
        // visible to layout when the transforms start.
        popup.Child = outer;
        popup.IsOpen = true;

        // Attach the "click outside to close" handlers BEFORE the animation runs so
        // any handler failure later doesn't leave us uncancellable. Each handler
        // self-cleans on fire to avoid accumulation.
        MouseButtonEventHandler? outsideClickHandler = null;
        // Both handlers are declared as null first so each lambda can refer to itself and to the
        // other when detaching from the window.
        EventHandler? deactivatedHandler = null;
        // A left press anywhere in this window outside the popup, seen in the tunnelling phase
        // before any child handles it, closes the popup and removes both window-level handlers.
        // Presses inside the popup reach this handler too, because a popup without a parent
        // routes its events through its PlacementTarget (the chip); those are left alone.
        outsideClickHandler = (_, me) =>
        {
            if (me.OriginalSource is DependencyObject src && IsDescendantOf(src, outer)) return;
            try { popup.IsOpen = false; } catch { /* popup may be mid-close */ }
            PreviewMouseLeftButtonDown -= outsideClickHandler;
            try { Deactivated -= deactivatedHandler; } catch { /* best-effort */ }
        };
        // Switching away from the window closes the popup the same way, so it never lingers over
        // other applications.
        deactivatedHandler = (_, _) =>
        {
            try { popup.IsOpen = false; } catch { /* popup may be mid-close */ }
            PreviewMouseLeftButtonDown -= outsideClickHandler;
            try { Deactivated -= deactivatedHandler; } catch { /* best-effort */ }
        };
        PreviewMouseLeftButtonDown += outsideClickHandler;
        Deactivated += deactivatedHandler;
        // Closing by any route, including the handlers above, detaches both window handlers again.
        // Removing a handler that is no longer attached does nothing, so repeated detaching is
        // harmless.
        popup.Closed += (_, _) =>
        {
            try { Deactivated -= deactivatedHandler; } catch { /* best-effort */ }
            try { PreviewMouseLeftButtonDown -= outsideClickHandler; } catch { /* best-effort */ }
        };

        // Entrance animation — popup content only, never the chip behind it.
        // Start scaled down + faded out, then grow in from the top edge.
        var scale = new ScaleTransform(0.92, 0.92);
        // Origin (0.5, 0) anchors the scale at the top centre, so the card grows downward from the
        // chip rather than from its middle.
        outer.RenderTransform = scale;
        outer.RenderTransformOrigin = new Point(0.5, 0);
        outer.Opacity = 0;
        var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        // HoldEnd keeps opacity at 1 and scale at 1.0 after the animations finish; otherwise the
        // values would drop back to the starting 0 and 0.92 set just above.
        outer.BeginAnimation(System.Windows.UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(140))) { FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
        scale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.92, 1.0, new Duration(TimeSpan.FromMilliseconds(200))) { EasingFunction = easeOut, FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0.92, 1.0, new Duration(TimeSpan.FromMilliseconds(200))) { EasingFunction = easeOut, FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });

    }

    /// <summary>
    /// Returns title, colour text and display time for every entry whose Start falls on the given
    /// day. An empty list means there is no date, no data file, no Events property, or a failure
    /// before any match was collected.
    /// </summary>
    private static List<(string title, string colorCode, string timeStr)> ReadCalendarEventsForDate(DateTime? date)
    {
        var result = new List<(string, string, string)>();
        if (!date.HasValue) return result;
        try
        {
            var data = DordeDorConfig.Read();
            // A blank configured path falls back to the suite default, the same rule
            // SaveEventDirectlyToCalendar uses, so reading and writing target the same file.
            var calendarPath = string.IsNullOrWhiteSpace(data.CalendarDataPath)
                ? DordeDorConfig.DefaultCalendarDataPath
                : data.CalendarDataPath;
            if (!File.Exists(calendarPath)) return result;

            using var doc = JsonDocument.Parse(File.ReadAllText(calendarPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("Events", out var eventsArr)) return result;

            // An exception at any point, such as Events not being an array, a non-string Start or
            // a non-boolean AllDay, ends the loop through the outer catch and returns whatever
            // matches were gathered before it.
            foreach (var ev in eventsArr.EnumerateArray())
            {
                if (!ev.TryGetProperty("Start", out var startEl)) continue;
                // TryParse uses the current culture; a stored offset converts the value to local
                // time before the day comparison, so an entry near midnight can move to the
                // neighbouring day.
                if (!DateTime.TryParse(startEl.GetString(), out var start)) continue;
                // Only the date parts are compared, so a Start of 14:30 on the chosen day matches
                // and is shown as "2:30 PM".
                if (start.Date != date.Value.Date) continue;

                var title = ev.TryGetProperty("Title", out var t) ? t.GetString() ?? "" : "";
                // A missing or null Color falls back to the same default colour used for new
                // events below.
                var colorCode = ev.TryGetProperty("Color", out var c) ? c.GetString() ?? "#0078D4" : "#0078D4";
                var allDay = ev.TryGetProperty("AllDay", out var ad) && ad.GetBoolean();
                var timeStr = allDay ? "" : start.ToString("h:mm tt");
                result.Add((title, colorCode, timeStr));
            }
        }
        catch { /* best effort */ }
        return result;
    }

    /// <summary>
    /// Does not write the calendar file itself. It records a pending-event hint in shared suite
    /// settings, stamped with the request time in UTC, for the companion app to pick up, then
    /// brings that app forward if it is running.
    /// </summary>
    private void SendEventToCalendar(DateTime date, string suggestedTitle, string? noteId = null)
    {
        DordeDorConfig.Update("notes", d =>
        {
            d.PendingEvent = new DordeDorConfig.PendingEventHint
            {
                // The day only, in the yyyy-MM-dd form that PendingEventHint.Date documents.
                Date = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                SuggestedTitle = suggestedTitle,
                SourceNoteId = noteId ?? "",
                RequestedAt = DateTime.UtcNow.ToString("o")
            };
        });

        bool calRunning = false;
        // Only the first process with that name is considered; the loop breaks after one attempt
        // whether or not it succeeded.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("TelvatorCalendar"))
        {
            // If bringing the window forward throws, calRunning stays false and the toast tells
            // the user the event will be picked up on the next launch instead.
            try { NativeSetForeground(p.MainWindowHandle); calRunning = true; }
            catch { /* ignore */ }
            break;
        }
        ShowQuickToast(calRunning ? "Sent to TelvatorCalendar ✓" : "TelvatorCalendar will open it on next launch");
    }

    /// <summary>
    /// Appends one timed event straight into the calendar JSON file and shows a toast with the
    /// outcome. Any exception before the final move leaves the existing file unchanged and shows
    /// the failure toast.
    /// </summary>
    private void SaveEventDirectlyToCalendar(DateTime date, string title, DateTime start, DateTime end, string? noteId = null)
    {
        try
        {
            var suiteData = DordeDorConfig.Read();
            var calendarPath = string.IsNullOrWhiteSpace(suiteData.CalendarDataPath)
                ? DordeDorConfig.DefaultCalendarDataPath
                : suiteData.CalendarDataPath;

            var jsonOpts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
            System.Text.Json.Nodes.JsonObject root;
            if (File.Exists(calendarPath))
            {
                // A file whose content parses to JSON null yields a fresh empty object; content
                // that is not an object makes AsObject throw, which ends in the failure toast.
                root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(calendarPath))?.AsObject()
                    ?? new System.Text.Json.Nodes.JsonObject();
            }
            else
            {
                // For a missing file the directory is created first so the temporary file written
                // below has somewhere to go.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(calendarPath)!);
                root = new System.Text.Json.Nodes.JsonObject();
            }

            if (!root.ContainsKey("Events"))
                root["Events"] = new System.Text.Json.Nodes.JsonArray();

            var eventsArr = root["Events"]!.AsArray();

            // Get default calendar
            var calendarId = "";
            var calendarColor = "#0078D4";
            // The first entry of Calendars, when present and non-empty, supplies the calendar id
            // and colour; otherwise the event gets an empty id and the default colour.
            if (root.TryGetPropertyValue("Calendars", out var calNode) && calNode is System.Text.Json.Nodes.JsonArray calArr && calArr.Count > 0)
            {
                var first = calArr[0]?.AsObject();
                calendarId = first?["Id"]?.GetValue<string>() ?? "";
                calendarColor = first?["Color"]?.GetValue<string>() ?? "#0078D4";
            }

            // Start and End use the round-trip format, matching what ReadCalendarEventsForDate
            // parses back; a new GUID gives every appended event a distinct Id.
            var newEvent = new System.Text.Json.Nodes.JsonObject
            {
                ["Id"] = Guid.NewGuid().ToString(),
                ["Title"] = title,
                ["Description"] = "",
                ["Start"] = start.ToString("o"),
                ["End"] = end.ToString("o"),
                ["AllDay"] = false,
                ["Color"] = calendarColor,
                ["CalendarId"] = calendarId,
                ["RepeatRule"] = "None",
                ["LinkedNoteId"] = noteId ?? ""
            };

            eventsArr.Add(newEvent);

            var updated = root.ToJsonString(jsonOpts);
            // Writing to a side file and then moving it over the target with overwrite means a
            // failure during the write never leaves a half-written calendar file.
            var tmp = calendarPath + ".tmp";
            File.WriteAllText(tmp, updated);
            File.Move(tmp, calendarPath, overwrite: true);
            ShowQuickToast("Event saved ✓");
        }
        catch (Exception)
        {
            ShowQuickToast("Couldn't save — try TelvatorCalendar directly");
        }
    }

    private static void NativeSetForeground(IntPtr hwnd) => SetForegroundWindow(hwnd);

    private void BtnScanDates_Click(object sender, RoutedEventArgs e)
    {
        // Passing false (not silent) lets InsertDateChipsInDocument show its toast.
        InsertDateChipsInDocument(false);
    }

    // ===== Settings panel =====

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // _settingsOpen is the single source of truth, so one button both opens and closes the
        // overlay.
        if (_settingsOpen)
            CloseSettings();
        else
            OpenSettings();
    }

    private void SettingsOverlay_BackdropClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside the settings card bubble up to the overlay too; comparing OriginalSource
        // closes only when the bare backdrop itself was clicked.
        if (e.OriginalSource == SettingsOverlay)
            CloseSettings();
    }

    private void SettingsClose_Click(object sender, MouseButtonEventArgs e)
    {
        // Marking the event handled stops it from routing further up to ancestors such as the
        // overlay's backdrop handler.
        e.Handled = true;
        CloseSettings();
    }

    private void SettingsCloseBtn_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        AnimateScale(SettingsCloseBtnScale, 1.12, new Duration(TimeSpan.FromMilliseconds(160)));
        // A new brush is made from the resource's colour, so the shared resource brush itself is
        // never modified.
        if (sender is System.Windows.Controls.Border b)
            b.Background = new SolidColorBrush(((SolidColorBrush)Resources["PillButtonHover"]).Color);
    }

    private void SettingsCloseBtn_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        AnimateScale(SettingsCloseBtnScale, 1.0, new Duration(TimeSpan.FromMilliseconds(200)));
        if (sender is System.Windows.Controls.Border b)
            b.Background = new SolidColorBrush(((SolidColorBrush)Resources["PillBackground"]).Color);
    }

    private void OpenSettings()
    {
        // The flag is set before the animation starts, so a second click during the fade already
        // takes the closing path.
        _settingsOpen = true;
        // The overlay is made hit-testable so backdrop clicks reach SettingsOverlay_BackdropClick
        // while it is shown.
        SettingsOverlay.IsHitTestVisible = true;
        // BuildSettingsPanel is called on every opening, before the fade begins.
        BuildSettingsPanel();
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var dur = new Duration(TimeSpan.FromMilliseconds(220));
        // Explicit start values restart each opening from fully transparent and 30 pixels to the
        // right, even if an earlier animation is still holding its end values.
        SettingsOverlay.BeginAnimation(OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease, FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
        SettingsSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(30, 0, dur) { EasingFunction = ease, FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
    }
}
