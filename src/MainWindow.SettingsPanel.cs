/*
 * Builds and drives the settings overlay: one method fades and slides it out, and the others
 * rebuild its sidebar and the content of the active tab from scratch each time something changes.
 * The sidebar cards and the Storage tab's actions all end by calling BuildSettingsPanel or
 * BuildSettingsSidebar again, so the visual state always comes from _activeSettingsTab and
 * _customStoragePath rather than being patched in place. The Storage tab reads and changes
 * _customStoragePath, copies the data file when the folder changes, and calls Persist after every
 * change to notes or location. Buttons are Borders with scale animations, made by one shared
 * helper. The Themes tab lists the three themes (Accent, Monochrome, Custom) that ApplyTheme
 * knows; the Custom one opens the custom colour popup run by CustomThemeColorPopup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CysaTra;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hides the overlay by running two 180 ms ease-in animations at once: opacity to 0 and a
    /// 24-unit slide along X.
    /// </summary>
    private void CloseSettings()
    {
        // The flag is cleared at once, even though the overlay stays visible until the animations
        // finish.
        _settingsOpen = false;
        DoubleAnimation fade = new(0, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            // HoldEnd keeps opacity at 0 after the animation ends; without it the overlay would
            // snap back to its base value.
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.HoldEnd
        };
        // Hit testing is switched off only once the fade is done, so the invisible overlay no
        // longer catches clicks meant for the window. Until then it can still receive input.
        fade.Completed += (_, _) => SettingsOverlay.IsHitTestVisible = false;
        SettingsOverlay.BeginAnimation(OpacityProperty, fade);

        DoubleAnimation slide = new(24, new Duration(TimeSpan.FromMilliseconds(180)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            FillBehavior = FillBehavior.HoldEnd
        };
        // The slide keeps X at 24 after it ends, also through HoldEnd.
        SettingsSlide.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    /// <summary>
    /// Rebuilds the whole settings UI: first the sidebar, then the content of whichever tab
    /// _activeSettingsTab names.
    /// </summary>
    private void BuildSettingsPanel()
    {
        // A custom colour popup that is still open is closed before the content under it is
        // cleared and rebuilt.
        if (_customColorPopup?.IsOpen == true)
            _customColorPopup.IsOpen = false;
        BuildSettingsSidebar();

        ShowSettingsTab(_activeSettingsTab);
    }

    /// <summary>
    /// Clears and recreates one card per category. The selected look comes only from comparing each
    /// id with _activeSettingsTab, so changing the selection means calling this method again.
    /// </summary>
    private void BuildSettingsSidebar()
    {
        SettingsCategoryPanel.Children.Clear();

        // Each entry is (tab id, path geometry for the icon, label). The id must match a case in
        // ShowSettingsTab.
        var categories = new[]
        {
            ("themes",   "M18,3 L20,5 L9,16 L5,17 L6,13 Z M16,5 L19,8", "Themes"),
            ("storage",  "M3,6 L3,18 Q3,19 4,19 L20,19 Q21,19 21,18 L21,8 Q21,7 20,7 L12,7 L10,5 Q10,4 9,4 L4,4 Q3,4 3,5 Z", "Storage"),
        };

        foreach (var (tabId, iconData, label) in categories)
        {
            bool isSelected = tabId == _activeSettingsTab;
            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var primaryText = (SolidColorBrush)Resources["PrimaryText"];
            var subtleText = (SolidColorBrush)Resources["SubtleText"];

            // Each card gets its own ScaleTransform, which the mouse handlers below animate.
            var st = new ScaleTransform(1.0, 1.0);
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 5),
                Background = isSelected
                    ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color)
                    : Brushes.Transparent,
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = st
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal };

            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(iconData),
                Stroke = isSelected
                    ? new SolidColorBrush(Colors.White)
                    : new SolidColorBrush(subtleText.Color),
                Fill = Brushes.Transparent,
                StrokeThickness = 1.6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 15, Height = 15,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var tb = new TextBlock
            {
                Text = label,
                FontFamily = ff,
                FontSize = 13,
                FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isSelected ? new SolidColorBrush(Colors.White) : primaryText,
                VerticalAlignment = VerticalAlignment.Center
            };

            inner.Children.Add(icon);
            inner.Children.Add(tb);
            card.Child = inner;

            // Hover tint is applied only to cards that are not selected. The scale animation runs
            // for every card.
            card.MouseEnter += (_, _) =>
            {
                if (tabId != _activeSettingsTab)
                    card.Background = new SolidColorBrush(
                        ((SolidColorBrush)Resources["NoteCardHover"]).Color);
                AnimateScale(st, 0.985, new Duration(TimeSpan.FromMilliseconds(180)));
            };
            // On leave, the background goes back to transparent or to the selected colour,
            // depending on whether this card's tab is active at that moment.
            card.MouseLeave += (_, _) =>
            {
                if (tabId != _activeSettingsTab)
                    card.Background = Brushes.Transparent;
                else
                    card.Background = new SolidColorBrush(
                        ((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
                AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(220)));
            };
            // Preview fires before MouseLeftButtonDown, so the press shrink to 0.95 starts before
            // the click handler runs.
            card.PreviewMouseLeftButtonDown += (_, _) =>
                AnimateScale(st, 0.95, new Duration(TimeSpan.FromMilliseconds(70)));
            card.MouseLeftButtonDown += (_, ev) =>
            {
                // Handled stops the click from routing further up to the card's ancestors.
                ev.Handled = true;
                AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.02, 60);
                _activeSettingsTab = tabId;
                // The sidebar is rebuilt so that only the newly chosen card shows the selected
                // style. This replaces the card that was clicked.
                BuildSettingsSidebar();
                ShowSettingsTab(tabId);
            };

            SettingsCategoryPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Clears the content area, sets the title and fills the content for the given tab id.
    /// </summary>
    private void ShowSettingsTab(string tabId)
    {
        SettingsContent.Children.Clear();

        // An unknown id becomes its own title, and the switch below then adds nothing, so the
        // content stays empty.
        SettingsCategoryTitle.Text = tabId switch
        {
            "themes"   => "Themes",
            "storage"  => "Storage",
            _          => tabId
        };

        switch (tabId)
        {
            case "themes":   BuildThemesTab(); break;
            case "storage":  BuildStorageTab(); break;
        }
    }

    /// <summary>
    /// Applies a theme by name: "monochrome" and "custom" (the accent _customThemeColor) are
    /// fixed palettes, and anything else follows the Windows accent colour.
    /// </summary>
    private void ApplyTheme(string theme)
    {
        switch (theme)
        {
            case "monochrome": ApplyMonochromeTheme(); break;
            case "custom":     SetAccentColors(_customThemeColor); break;
            default:           ApplyWindowsAccentColors(); break;
        }
    }

    /// <summary>
    /// One card per theme, in the style of the sidebar cards, with _currentTheme selected.
    /// Choosing a card sets _currentTheme, applies and saves it and rebuilds the panel; the Custom
    /// card then opens the custom colour popup, whose handlers live in CustomThemeColorPopup.
    /// </summary>
    private void BuildThemesTab()
    {
        var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
        var primaryText = (SolidColorBrush)Resources["PrimaryText"];
        var subtleText = (SolidColorBrush)Resources["SubtleText"];
        AddSettingsSectionLabel("THEME", ff, subtleText);

        var themes = new[]
        {
            ("accent",     "Accent",     "Follows your Windows accent color"),
            ("monochrome", "Monochrome", "Greys with a near-black accent"),
            ("custom",     "Custom",     "An accent color of your own"),
        };
        foreach (var (themeId, label, description) in themes)
        {
            bool isSelected = themeId == _currentTheme;
            var st = new ScaleTransform(1.0, 1.0);
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 5),
                Background = isSelected
                    ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color)
                    : Brushes.Transparent,
                Cursor = Cursors.Hand,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = st
            };
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock
            {
                Text = label, FontFamily = ff, FontSize = 13,
                FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = isSelected ? new SolidColorBrush(Colors.White) : primaryText
            });
            inner.Children.Add(new TextBlock
            {
                Text = description, FontFamily = ff, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = isSelected ? new SolidColorBrush(Colors.White) : subtleText
            });
            card.Child = inner;

            card.MouseEnter += (_, _) =>
            {
                if (themeId != _currentTheme)
                    card.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardHover"]).Color);
                AnimateScale(st, 0.985, new Duration(TimeSpan.FromMilliseconds(180)));
            };
            card.MouseLeave += (_, _) =>
            {
                if (themeId != _currentTheme)
                    card.Background = Brushes.Transparent;
                AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(220)));
            };
            card.PreviewMouseLeftButtonDown += (_, _) =>
                AnimateScale(st, 0.95, new Duration(TimeSpan.FromMilliseconds(70)));
            card.MouseLeftButtonDown += (_, ev) =>
            {
                ev.Handled = true;
                _currentTheme = themeId;
                ApplyTheme(themeId);
                Persist();
                // The rebuild repaints the cards with the new theme's colours.
                BuildSettingsPanel();
                if (themeId == "custom") OpenCustomColorPopup();
            };
            SettingsContent.Children.Add(card);
        }

        // The custom colour popup: saved colours, a hex box with preview and Save (Enter saves
        // too). CustomThemeColorPopup applies the colour as the custom theme, saves it and closes
        // _customColorPopup.
        void OpenCustomColorPopup()
        {
            var d = new CustomThemeColorPopup { window = this, accentColor = ((SolidColorBrush)Resources["AccentBrush"]).Color };
            d.swatches = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            d.hexPreview = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            d.hexBox = new TextBox
            {
                Width = 80, MaxLength = 6, CharacterCasing = CharacterCasing.Upper,
                FontFamily = ff, FontSize = 12, Foreground = primaryText,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            d.hexBox.TextChanged += d.HexBox_TextChanged;
            d.hexBox.KeyDown += d.HexBox_KeyDown;
            d.hexBox.Text = $"{_customThemeColor.R:X2}{_customThemeColor.G:X2}{_customThemeColor.B:X2}";
            d.saveBtnSt = new ScaleTransform(1, 1);
            var saveBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(d.accentColor),
                Child = new TextBlock { Text = "Save", FontFamily = ff, FontSize = 11, Foreground = Brushes.White },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = d.saveBtnSt
            };
            saveBtn.MouseEnter += d.SaveBtn_MouseEnter;
            saveBtn.MouseLeave += d.SaveBtn_MouseLeave;
            saveBtn.PreviewMouseLeftButtonDown += d.SaveBtn_MouseDown;
            saveBtn.PreviewMouseLeftButtonUp += d.SaveBtn_MouseUp;
            saveBtn.MouseLeftButtonDown += d.SaveBtn_Click;

            var hexRow = new StackPanel { Orientation = Orientation.Horizontal };
            hexRow.Children.Add(d.hexPreview);
            hexRow.Children.Add(new TextBlock
            {
                Text = "#", FontFamily = ff, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = subtleText, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            });
            hexRow.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = (SolidColorBrush)Resources["PillBackground"],
                Child = d.hexBox,
                Margin = new Thickness(0, 0, 6, 0)
            });
            hexRow.Children.Add(saveBtn);

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "Custom color", FontFamily = ff, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = primaryText, Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(d.swatches);
            panel.Children.Add(hexRow);
            d.RebuildSwatches();

            // StaysOpen: an outside click closes it through CloseCustomColorPopupIfClickedOutside.
            _customColorPopup = new Popup
            {
                PlacementTarget = SettingsContent,
                Placement = PlacementMode.MousePoint,
                AllowsTransparency = true,
                StaysOpen = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = new Border
                {
                    Margin = new Thickness(16, 8, 16, 20),
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(16, 14, 16, 14),
                    Background = (Brush)Resources["WindowBackground"],
                    Child = panel,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 24, ShadowDepth = 4, Direction = 270,
                        Color = Colors.Black, Opacity = 0.10
                    }
                }
            };
            // Once it closes (after a save too), the panel is rebuilt in the current colours.
            _customColorPopup.Closed += (_, _) => { if (_settingsOpen) BuildSettingsPanel(); };
            _customColorPopup.IsOpen = true;
            d.hexBox.Focus();
        }
    }

    /// <summary>
    /// Lays out three sections: the data folder with change and reset, PDF export, and the delete
    /// and restore actions. Every action that changes state ends by rebuilding the panel.
    /// </summary>
    private void BuildStorageTab()
    {
        var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
        var primaryText = (SolidColorBrush)Resources["PrimaryText"];
        var subtleText = (SolidColorBrush)Resources["SubtleText"];
        var dividerColor = (SolidColorBrush)Resources["DividerColor"];
        var accentColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;

        // ── NOTES DIRECTORY ──────────────────────────────────────────────────────
        AddSettingsSectionLabel("NOTES DIRECTORY", ff, subtleText);

        var dirBody = new TextBlock
        {
            Text = "CysaTra stores all your notes in a single data.json file — not as individual files. You can move that file to any folder you like (e.g. a cloud sync folder).",
            FontFamily = ff,
            FontSize = 12,
            Foreground = subtleText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        SettingsContent.Children.Add(dirBody);

        // With no custom path, the default folder is shown. Combining it with data.json and then
        // taking the directory gives folder D back from D plus data.json, with any trailing
        // separator dropped.
        string currentDir = string.IsNullOrWhiteSpace(_customStoragePath)
            ? Path.GetDirectoryName(Path.Combine(DefaultStorageDir, "data.json"))!
            : _customStoragePath;

        // The path card has hover effects only, with no click handler.
        var pathCardSt = new ScaleTransform(1.0, 1.0);
        var pathCard = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardBackground"]).Color),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = pathCardSt,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Direction = 270,
                Color = Colors.Black, Opacity = 0.10,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
            }
        };
        pathCard.MouseEnter += (_, _) =>
        {
            pathCard.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardHover"]).Color);
            AnimateScale(pathCardSt, 0.985, new Duration(TimeSpan.FromMilliseconds(200)));
        };
        pathCard.MouseLeave += (_, _) =>
        {
            pathCard.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardBackground"]).Color);
            AnimateScale(pathCardSt, 1.0, new Duration(TimeSpan.FromMilliseconds(240)));
        };

        var pathPanel = new StackPanel();
        pathPanel.Children.Add(new TextBlock
        {
            Text = "Current location",
            FontFamily = ff,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = subtleText,
            Margin = new Thickness(0, 0, 0, 4)
        });
        var pathText = new TextBlock
        {
            Text = currentDir,
            FontFamily = new FontFamily("Cascadia Code, Consolas, Courier New"),
            FontSize = 11,
            Foreground = primaryText,
            TextWrapping = TextWrapping.Wrap
        };
        pathPanel.Children.Add(pathText);

        pathCard.Child = pathPanel;
        SettingsContent.Children.Add(pathCard);

        var dirRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        // Passing the accent colour makes MakeStorageActionButton swap it for the selected-card
        // colour scheme.
        var changeDirBtn = MakeStorageActionButton("Change folder", accentColor, Colors.White, ff);
        // The handler uses the currentDir that was computed when the tab was built, and shows it
        // as the dialog's starting folder.
        changeDirBtn.MouseLeftButtonDown += (_, me) =>
        {
            me.Handled = true;
            var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Choose a folder for CysaTra data.json",
                UseDescriptionForTitle = true,
                SelectedPath = currentDir
            };
            // If the dialog is cancelled, nothing changes and the panel is not rebuilt.
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
            string newDir = dlg.SelectedPath;
            var oldCustomPath = _customStoragePath;
            try
            {
                // StoragePath is read before and after _customStoragePath changes, so the old and
                // new file paths can be compared.
                var oldFile = StoragePath;
                _customStoragePath = newDir;
                // The folder is created before the copy, so that File.Copy has a target directory.
                Directory.CreateDirectory(newDir);
                var newFile = StoragePath;
                // The comparison ignores case. Picking the same folder again skips the copy, and
                // if no old file exists there is nothing to copy. An existing data file in the new
                // folder is overwritten.
                if (!string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase) && File.Exists(oldFile))
                    File.Copy(oldFile, newFile, overwrite: true);
                // Persist runs after the copy, so the saved state follows the new location, and
                // the suite file names the new data file.
                Persist();
                DordeDor.DordeDorConfig.Update("notes", d => d.NotesDataPath = StoragePath);
                ShowQuickToast("Storage location updated ✓", 1000);
            }
            catch (Exception ex)
            {
                // On failure the old location is kept, a warning shows the exception message, and
                // the early return skips the rebuild of the panel.
                _customStoragePath = oldCustomPath;
                MessageBox.Show($"Could not move data file:\n{ex.Message}", "CysaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            BuildSettingsPanel();
        };
        dirRow.Children.Add(changeDirBtn);

        // The reset button appears only while a custom path is set. Resetting clears that path, so
        // after the rebuild the button is gone.
        if (!string.IsNullOrWhiteSpace(_customStoragePath))
        {
            var resetBtn = MakeStorageActionButton("Reset to default", Colors.Transparent, primaryText.Color, ff, subtleText.Color);
            resetBtn.Margin = new Thickness(8, 0, 0, 0);
            resetBtn.MouseLeftButtonDown += (_, me) =>
            {
                me.Handled = true;
                var oldFile = StoragePath;
                var oldCustomPath = _customStoragePath;
                // An empty string counts as "no custom path" in the IsNullOrWhiteSpace checks, so
                // StoragePath now gives the default file.
                _customStoragePath = "";
                var newFile = StoragePath;
                try
                {
                    // This follows the same rule as changing the folder: copy only when the path
                    // really changes and the old file exists, and create the target directory
                    // first.
                    if (!string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase) && File.Exists(oldFile))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(newFile)!);
                        File.Copy(oldFile, newFile, overwrite: true);
                    }
                    Persist();
                    DordeDor.DordeDorConfig.Update("notes", d => d.NotesDataPath = StoragePath);
                    ShowQuickToast("Restored default location ✓", 1000);
                }
                catch (Exception ex)
                {
                    // As for a failed change of folder, the custom location is kept and a warning
                    // shows the exception message.
                    _customStoragePath = oldCustomPath;
                    MessageBox.Show($"Could not move data file:\n{ex.Message}", "CysaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The panel is rebuilt whether or not the try block succeeded, and shows the
                // location in use.
                BuildSettingsPanel();
            };
            dirRow.Children.Add(resetBtn);
        }
        SettingsContent.Children.Add(dirRow);

        // ── divider ───────────────────────────────────────────────────────────────
        SettingsContent.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 18),
            Background = dividerColor
        });

        // ── EXPORT AS PDF ─────────────────────────────────────────────────────────
        AddSettingsSectionLabel("EXPORT AS PDF", ff, subtleText);

        var pdfBody = new TextBlock
        {
            Text = "Export one note or all notes to PDF. Your notes stay in data.json — this creates separate PDF files for sharing or printing.",
            FontFamily = ff,
            FontSize = 12,
            Foreground = subtleText,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        SettingsContent.Children.Add(pdfBody);

        var pdfRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 20) };
        var exportCurrentBtn = MakeStorageActionButton("Export current note…", accentColor, Colors.White, ff);
        exportCurrentBtn.MouseLeftButtonDown += (_, me) =>
        {
            me.Handled = true;
            // With no note open, a toast is shown instead of calling the export.
            if (_currentNote == null) { ShowQuickToast("No note selected", 900); return; }
            ExportNotesToPdf(new[] { _currentNote });
        };
        pdfRow.Children.Add(exportCurrentBtn);

        var exportAllBtn = MakeStorageActionButton("Export all notes…", Colors.Transparent, primaryText.Color, ff, subtleText.Color);
        exportAllBtn.Margin = new Thickness(8, 0, 0, 0);
        exportAllBtn.MouseLeftButtonDown += (_, me) =>
        {
            me.Handled = true;
            if (_notes.Count == 0) { ShowQuickToast("No notes to export", 900); return; }
            // ToArray passes a snapshot of the list, not the live _notes collection, to the
            // export.
            ExportNotesToPdf(_notes.ToArray());
        };
        pdfRow.Children.Add(exportAllBtn);
        SettingsContent.Children.Add(pdfRow);

        // ── divider ───────────────────────────────────────────────────────────────
        SettingsContent.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 18),
            Background = dividerColor
        });

        // ── DANGER ZONE ───────────────────────────────────────────────────────────
        AddSettingsSectionLabel("DANGER ZONE", ff, subtleText);

        // The card takes an icon geometry, a title, a description, a button label and the action
        // to run when clicked.
        var dangerCard = MakeStorageDangerCard(
            "M3,6 H21 M19,6 V20 Q19,21 18,21 H6 Q5,21 5,20 V6 M8,6 V4 Q8,3 9,3 H15 Q16,3 16,4 V6",
            "Delete all notes",
            "Permanently removes every note and folder. This cannot be undone.",
            "Delete everything",
            ff, primaryText, subtleText,
            onClick: () =>
            {
                // The dialog is modal. Nothing is deleted unless it reports Confirmed.
                var dlg = new DeleteConfirmDialog("ALL notes and folders", this);
                dlg.ShowDialog();
                if (!dlg.Confirmed) return;
                // Notes, folders and history are cleared before the editor and sidebar are reset,
                // and Persist runs last so the saved file matches the empty state.
                _notes.Clear();
                _folders.Clear();
                _noteHistory.Clear();
                _currentNote = null;
                // The editor's document is cleared directly because _currentNote no longer points
                // at any note.
                NoteContentBox.Document.Blocks.Clear();
                RefreshSidebar("");
                Persist();
                ShowQuickToast("All notes deleted", 900);
                BuildSettingsPanel();
            });
        SettingsContent.Children.Add(dangerCard);

        var restoreCard = MakeStorageDangerCard(
            "M4,8 Q4,4 8,4 L16,4 Q20,4 20,8 L20,12 Q20,16 16,16 L8,16 M4,8 L1,11 M4,8 L7,11",
            "Restore default notes",
            "Adds back the original Getting Started folder and notes alongside your existing notes.",
            "Restore defaults",
            ff, primaryText, subtleText,
            onClick: () =>
            {
                // Nothing is cleared first here. SeedDefaultNotes is called on the current
                // collections, and the sidebar is then refreshed and saved.
                SeedDefaultNotes();
                RefreshSidebar("");
                Persist();
                ShowQuickToast("Default notes restored ✓", 900);
                BuildSettingsPanel();
            });
        SettingsContent.Children.Add(restoreCard);

    }

    /// <summary>
    /// Asks for a folder and writes one PDF per note into it, named after the note's title, with
    /// the title and the note's plain text, then shows a toast.
    /// </summary>
    private void ExportNotesToPdf(IReadOnlyList<Note> notes)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = notes.Count == 1 ? "Choose a folder for the PDF" : "Choose a folder for the PDF files",
            UseDescriptionForTitle = true
        };
        if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        try
        {
            // The Core build of PDFsharp takes its fonts (Arial here) from Windows only when asked.
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            var titleFont = new XFont("Arial", 18, XFontStyleEx.Bold);
            var bodyFont = new XFont("Arial", 11);
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var note in notes)
            {
                string title = string.IsNullOrWhiteSpace(note.Title) ? "Untitled" : note.Title;
                string name = string.Concat(title.Split(Path.GetInvalidFileNameChars())).Trim();
                if (name.Length == 0) name = "Untitled";
                string fileName = name;
                for (int i = 2; !usedNames.Add(fileName); i++) fileName = $"{name} ({i})";

                using var doc = new PdfDocument();
                doc.Info.Title = title;
                const double margin = 50, lineHeight = 16;
                var page = doc.AddPage();
                var gfx = XGraphics.FromPdfPage(page);
                double width = page.Width.Point - 2 * margin;
                gfx.DrawString(title, titleFont, XBrushes.Black, new XRect(margin, margin, width, 30), XStringFormats.TopLeft);
                double y = margin + 36;
                // Each text line is word-wrapped to the page width; a full page starts a new one.
                foreach (var textLine in PlainText(note.Content).Replace("\r\n", "\n").Split('\n'))
                {
                    var lines = new List<string>();
                    string current = "";
                    foreach (var word in textLine.Split(' '))
                    {
                        string candidate = current.Length == 0 ? word : current + " " + word;
                        if (current.Length > 0 && gfx.MeasureString(candidate, bodyFont).Width > width)
                        {
                            lines.Add(current);
                            current = word;
                        }
                        else current = candidate;
                    }
                    lines.Add(current);
                    foreach (var line in lines)
                    {
                        if (y + lineHeight > page.Height.Point - margin)
                        {
                            gfx.Dispose();
                            page = doc.AddPage();
                            gfx = XGraphics.FromPdfPage(page);
                            y = margin;
                        }
                        gfx.DrawString(line, bodyFont, XBrushes.Black, margin, y, XStringFormats.TopLeft);
                        y += lineHeight;
                    }
                }
                gfx.Dispose();
                doc.Save(Path.Combine(dlg.SelectedPath, fileName + ".pdf"));
            }
            ShowQuickToast(notes.Count == 1 ? "Exported PDF ✓" : $"Exported {notes.Count} PDFs ✓", 1000);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not export PDF:\n{ex.Message}", "CysaTra", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a pill-shaped button as a Border with a label and a hover and press scale animation.
    /// Callers attach the click handler.
    /// </summary>
    private Border MakeStorageActionButton(
        string label,
        System.Windows.Media.Color bgColor,
        System.Windows.Media.Color fgColor,
        FontFamily ff,
        System.Windows.Media.Color? borderColor = null)
    {
        var accentColor = ((SolidColorBrush)Resources["AccentBrush"]).Color;
        var selCardSolid = ((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color;

        // The match compares only R, G and B, so the alpha of the passed colour does not matter.
        bool useAccent = bgColor.R == accentColor.R && bgColor.G == accentColor.G && bgColor.B == accentColor.B;
        // An accent background is replaced by the selected-card colour with accent-coloured text.
        // Passing AccentBrush's colour with white text therefore gives accent text on the
        // selected-card background.
        if (useAccent) { bgColor = selCardSolid; fgColor = accentColor; }

        var st = new ScaleTransform(1.0, 1.0);
        var btn = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 9, 16, 9),
            Background = new SolidColorBrush(bgColor),
            BorderBrush = borderColor.HasValue
                ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(100, borderColor.Value.R, borderColor.Value.G, borderColor.Value.B))
                : useAccent ? new SolidColorBrush(System.Windows.Media.Color.FromArgb(80, accentColor.R, accentColor.G, accentColor.B))
                : null,
            BorderThickness = borderColor.HasValue || useAccent ? new Thickness(1) : new Thickness(0),
            Cursor = Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = st,
            Child = new TextBlock
            {
                Text = label,
                FontFamily = ff,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(fgColor)
            },
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 24, ShadowDepth = 4, Direction = 270,
                Color = Colors.Black, Opacity = 0.10,
                RenderingBias = System.Windows.Media.Effects.RenderingBias.Quality
            }
        };

        // Hovering grows the button to 1.04, and leaving returns it to 1.0.
        btn.MouseEnter += (_, _) => AnimateScale(st, 1.04, new Duration(TimeSpan.FromMilliseconds(140)));
        btn.MouseLeave += (_, _) => AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(180)));
        // Press and release use Preview events, so the press animation runs even when the caller's
        // MouseLeftButtonDown handler marks the event handled.
        btn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.94, new Duration(TimeSpan.FromMilliseconds(70)));
        btn.PreviewMouseLeftButtonUp += (_, _) => AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.06, 60);

        return btn;
    }

    /// <summary>
    /// Adds an upper-case section heading to the settings content.
    /// </summary>
    private void AddSettingsSectionLabel(string text, FontFamily ff, Brush fg)
    {
        SettingsContent.Children.Add(new TextBlock
        {
            Text = text, FontFamily = ff, FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = fg, Margin = new Thickness(0, 0, 0, 8)
        });
    }

    /// <summary>
    /// A card like the path card, with an icon, a title, a description and a button on the right
    /// that runs onClick.
    /// </summary>
    private UIElement MakeStorageDangerCard(string iconPath, string title, string description, string buttonLabel,
        FontFamily ff, SolidColorBrush primaryText, SolidColorBrush subtleText, Action onClick)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(iconPath),
            Stroke = subtleText, StrokeThickness = 1.6, Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Width = 18, Height = 18, Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock { Text = title, FontFamily = ff, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = primaryText });
        text.Children.Add(new TextBlock { Text = description, FontFamily = ff, FontSize = 11, Foreground = subtleText, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var btn = MakeStorageActionButton(buttonLabel, Colors.Transparent, primaryText.Color, ff, subtleText.Color);
        btn.VerticalAlignment = VerticalAlignment.Center;
        btn.MouseLeftButtonDown += (_, me) => { me.Handled = true; onClick(); };
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);

        return new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 11, 14, 11),
            Margin = new Thickness(0, 0, 0, 10),
            Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardBackground"]).Color),
            Child = grid
        };
    }
}
