/*
 * Turns pointer, toolbar and keyboard input into edits of the rich-text editor NoteContentBox and
 * of the current note. Pointer moves over the editor are hit-tested to find a wired image, and its
 * resize adorner and tools popup are shown, swapped or scheduled to hide through _hoveredImage and
 * _imageHideTimer. Formatting calls apply fonts, colors and quote styling to the editor selection.
 * Insert calls place dividers and tables after the top-level block holding the caret, with an
 * empty paragraph after them for further typing. A modal color picker built in code applies preset
 * or saved custom colors, and the preview key handler sends keys to find, the open popups,
 * markdown shortcuts or block-aware Enter and Backspace, in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CysaTra
{
    public partial class MainWindow : Window
    {
        // ── Image hover detection ─────────────────────────────────────────────

        protected void EditorGrid_MouseMove(object sender, MouseEventArgs e)
        {
            // Bounds are tested against the editor's actual size, so no hit test runs while the
            // pointer is over other parts of the grid, and hitImage stays null there.
            if (NoteContentBox == null) return;
            var pt = e.GetPosition(NoteContentBox);
            bool inside = pt.X >= 0 && pt.Y >= 0
                          && pt.X <= NoteContentBox.ActualWidth
                          && pt.Y <= NoteContentBox.ActualHeight;

            Image? hitImage = null;
            if (inside)
            {
                // Each visual under the point is walked up its parents until the editor itself,
                // looking for an Image that GetTelvatorImageWired accepts. Hits inside an image's
                // children or containers still resolve to the image, and the first match stops the
                // whole test.
                VisualTreeHelper.HitTest(NoteContentBox, null, result =>
                {
                    if (hitImage == null)
                    {
                        for (DependencyObject? d = result.VisualHit;
                             d != null && d != NoteContentBox;
                             d = VisualTreeHelper.GetParent(d) as Visual)
                        {
                            if (d is Image img && GetTelvatorImageWired(img))
                            {
                                hitImage = img;
                                break;
                            }
                        }
                    }
                    return hitImage != null ? HitTestResultBehavior.Stop : HitTestResultBehavior.Continue;
                }, new PointHitTestParameters(pt));
            }

            // Moving onto a new image hides the old one at once and shows the new one. Moving onto
            // nothing schedules a hide rather than hiding, and staying on the same image cancels a
            // pending hide.
            if (hitImage != _hoveredImage)
            {
                _imageHideTimer?.Stop();
                _imageHideTimer = null;

                // _hoveredImage is left set here. Later moves that still hit nothing come back to
                // this branch, stop any pending timer and call ScheduleImageHide again.
                if (_hoveredImage != null && hitImage == null)
                {
                    ScheduleImageHide(_hoveredImage);
                }
                else if (_hoveredImage != null && hitImage != null)
                {
                    HideImageResizeAdorner(_hoveredImage);
                    HideImageToolsPopupIfNotHovering(_hoveredImage);
                    _hoveredImage = hitImage;
                    ShowImageResizeAdorner(_hoveredImage);
                    ShowImageToolsPopup(_hoveredImage);
                }
                else if (hitImage != null)
                {
                    _hoveredImage = hitImage;
                    ShowImageResizeAdorner(_hoveredImage);
                    ShowImageToolsPopup(_hoveredImage);
                }
            }
            else if (hitImage != null)
            {
                _imageHideTimer?.Stop();
                _imageHideTimer = null;
            }
        }

        /// <summary>
        /// Leaving the grid goes through the same delayed hide as moving off an image, so it does
        /// not hide the adorner at once.
        /// </summary>
        protected void EditorGrid_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_hoveredImage != null)
                ScheduleImageHide(_hoveredImage);
        }

        // ── Numbered list renumbering ─────────────────────────────────────────

        void RenumberLists()
        {
            // Held true while the runs are rewritten and cleared at the end, so text-change
            // handling that checks _ignoreTextChange can tell these edits from typing.
            _ignoreTextChange = true;
            int n = 1;
            // Only top-level Paragraph blocks are visited. A table or other non-paragraph block
            // between two list paragraphs is skipped and does not restart the count, while any
            // untagged or non-list paragraph resets it to 1.
            foreach (var block in NoteContentBox.Document.Blocks.OfType<Paragraph>())
            {
                var bt = block.Tag as BlockTag;
                if (bt?.Type == BlockType.NumberedList)
                {
                    var runs = block.Inlines.OfType<Run>().ToList();
                    if (runs.Any())
                    {
                        var first = runs[0];
                        string text = first.Text;
                        // Only a leading "digits, dot, whitespace" prefix is replaced. For example
                        // "12. milk" matches with length 4 and becomes "2. milk" when n is 2; a
                        // list paragraph without that prefix keeps its text but still takes a
                        // number.
                        var match = Regex.Match(text, @"^\d+\.\s");
                        if (match.Success)
                            first.Text = $"{n}. " + text[match.Length..];
                        // A list paragraph with no Run at all is not counted, so the next one
                        // reuses the same number.
                        n++;
                    }
                }
                else
                    n = 1;
            }
            _ignoreTextChange = false;
        }

        // ── Current block type ────────────────────────────────────────────────

        BlockType CurrentBlockType()
        {
            // Falls back to a plain paragraph when there is no editor, when the caret is not
            // inside a Paragraph, or when the paragraph carries no BlockTag.
            var para = NoteContentBox?.CaretPosition?.Paragraph;
            if (para?.Tag is BlockTag bt) return bt.Type;
            return BlockType.Paragraph;
        }

        // ── Font color ────────────────────────────────────────────────────────

        void ApplyFontFamily(string fontList)
        {
            // Focus comes first so the selection being formatted is the editor's and stays visible
            // after a toolbar click.
            NoteContentBox.Focus();
            NoteContentBox.Selection.ApplyPropertyValue(
                TextElement.FontFamilyProperty, new FontFamily(fontList));

            // Keeps a most-recent-first list of at most three fonts with no duplicates. From [A,
            // B, C], choosing D gives [D, A, B]; choosing B instead gives [B, A, C].
            _recentFonts.Remove(fontList);
            _recentFonts.Insert(0, fontList);
            if (_recentFonts.Count > 3) _recentFonts.RemoveAt(_recentFonts.Count - 1);

            // The chosen font also becomes the title font and is stored on the current note, and
            // the sidebar is refreshed so it can show the title in that font.
            NoteTitleBox.FontFamily = new FontFamily(fontList);
            if (_currentNote != null)
            {
                _currentNote.TitleFontFamily = fontList;
                RefreshSidebar("");
            }
        }

        /// <summary>
        /// A new brush is made for each call. Only text in the selection changes; with an empty
        /// selection the call formats the caret position.
        /// </summary>
        void ApplyForeground(Color c)
        {
            NoteContentBox.Focus();
            NoteContentBox.Selection.ApplyPropertyValue(
                TextElement.ForegroundProperty, new SolidColorBrush(c));
        }

        /// <summary>
        /// Sets the inline background of the selected text. The color picker sends Transparent
        /// through its clear-highlight button.
        /// </summary>
        void ApplyBackground(Color c)
        {
            NoteContentBox.Focus();
            NoteContentBox.Selection.ApplyPropertyValue(
                TextElement.BackgroundProperty, new SolidColorBrush(c));
        }

        // ── Slash popup color picker ──────────────────────────────────────────

        void OpenSlashColorPicker(bool isHighlight)
        {
            // The slash popup is closed before the picker opens. Its "/query" text is left alone:
            // the slash command that opened the picker has already removed it.
            CloseSlashPopup(deleteSlash: false);

            // A borderless, transparent, owned and topmost window sized to its content. It is
            // shown modally at the end, so this method returns only after the picker closes.
            var popup = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Topmost = true,
            };

            // Theme dictionaries are merged first. The six brushes below are then copied from this
            // window's current resources as local entries, which take precedence over the merged
            // ones, so the picker follows the live theme without sharing brush instances.
            popup.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/AccentColors.xaml") });
            popup.Resources.MergedDictionaries.Add(
                new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Styles.xaml") });

            foreach (var key in new[] { "WindowBackground", "PillBackground", "PrimaryText",
                                         "SubtleText", "DividerColor", "AccentBrush" })
            {
                if (TryFindResource(key) is SolidColorBrush src)
                    popup.Resources[key] = new SolidColorBrush(src.Color);
            }

            var ff          = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var accentColor = ((SolidColorBrush)popup.Resources["AccentBrush"]).Color;
            // Shared by ApplySlashColor (passed by ref), Deactivated and Closed. It marks that a
            // close is under way, so Deactivated closes only once, and Closed repositions the
            // caret only when it is set.
            bool closing    = false;

            var panel = new StackPanel { Margin = new Thickness(0) };

            panel.Children.Add(new TextBlock
            {
                Text       = isHighlight ? "Highlight Color" : "Text Color",
                FontFamily = ff, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (SolidColorBrush)popup.Resources["PrimaryText"],
                Margin     = new Thickness(0, 0, 0, 10),
            });

            var customSection = new StackPanel();
            panel.Children.Add(customSection);

            // Rebuilds the custom row from storage on every call, so saves and removals show at
            // once. With no saved colors the section stays empty and shows no "CUSTOM" header.
            void RebuildCustomSwatches()
            {
                customSection.Children.Clear();
                var saved = LoadCustomColors();
                if (saved.Count == 0) return;

                customSection.Children.Add(new TextBlock
                {
                    Text = "CUSTOM", FontFamily = ff, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = (SolidColorBrush)popup.Resources["SubtleText"],
                    Margin = new Thickness(0, 6, 0, 4),
                });
                var swatchPanel = new WrapPanel();
                foreach (var (originalHex, c) in saved)
                {
                    var sw = MakeSwatch(c, "Custom", delegate(Color sel) { ApplySlashColor(sel, isHighlight, popup, ref closing); }, accentColor);
                    // A right-click removes every saved entry whose hex equals this swatch's,
                    // writes the list back and redraws the row. Handled is set so the click goes
                    // no further.
                    sw.MouseRightButtonDown += (s, e) =>
                    {
                        SaveCustomColors(LoadCustomColors().Where(x => x.Hex != originalHex));
                        RebuildCustomSwatches();
                        e.Handled = true;
                    };
                    swatchPanel.Children.Add(sw);
                }
                customSection.Children.Add(swatchPanel);
            }
            RebuildCustomSwatches();

            var presets = new StackPanel();
            // SharedPalettes gives a category title and named colors per group. Each group gets a
            // caption and a wrapping row of swatches, and the whole set scrolls once it grows past
            // 320 pixels.
            foreach (var (category, swatches) in SharedPalettes)
            {
                presets.Children.Add(new TextBlock
                {
                    Text = category, FontFamily = ff, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = (SolidColorBrush)popup.Resources["SubtleText"],
                    Margin = new Thickness(0, 6, 0, 4),
                });
                var wp = new WrapPanel();
                foreach (var (name, c) in swatches)
                    wp.Children.Add(MakeSwatch(c, name, delegate(Color sel) { ApplySlashColor(sel, isHighlight, popup, ref closing); }, accentColor));
                presets.Children.Add(wp);
            }
            var presetsScroll = new ScrollViewer
            {
                Content = presets,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 320,
            };
            panel.Children.Add(presetsScroll);

            // Divider
            panel.Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(0, 10, 0, 8),
                Background = (SolidColorBrush)popup.Resources["DividerColor"],
            });

            // Preview swatch
            var previewSwatch = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = Brushes.Transparent,
                BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };

            // Hex input
            var hexBox = new TextBox
            {
                Width = 80, MaxLength = 6,
                CharacterCasing = CharacterCasing.Upper,
                FontFamily = ff, FontSize = 12,
                Foreground = (SolidColorBrush)popup.Resources["PrimaryText"],
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 4),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            var hexBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = (SolidColorBrush)popup.Resources["PillBackground"],
                Child = hexBox,
                Margin = new Thickness(0, 0, 6, 0),
            };

            // Live preview only; nothing is saved here. Fewer than three characters clears the
            // preview, and a missing '#' is added. "F00" previews red, while text ColorConverter
            // cannot parse, such as "12345", throws and the preview goes back to transparent.
            hexBox.TextChanged += (s, e) =>
            {
                string hex = hexBox.Text.Trim();
                if (hex.Length < 3) { previewSwatch.Background = Brushes.Transparent; return; }
                if (!hex.StartsWith("#")) hex = "#" + hex;
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(hex);
                    previewSwatch.Background = new SolidColorBrush(c);
                }
                catch { previewSwatch.Background = Brushes.Transparent; }
            };

            // Save button
            var saveBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(accentColor),
                Child = new TextBlock { Text = "Save", FontFamily = ff, FontSize = 11, Foreground = Brushes.White },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
            };
            var slashSaveSt = (ScaleTransform)saveBtn.RenderTransform;
            // Hover scales the button up and dims the accent to alpha 220, leaving scales it back,
            // and pressing shrinks it to 0.93 until release.
            saveBtn.MouseEnter += (s, e) => { SpringTo(slashSaveSt, 1.07); ((Border)s).Background = new SolidColorBrush(Color.FromArgb(220, accentColor.R, accentColor.G, accentColor.B)); };
            saveBtn.MouseLeave += (s, e) => { SpringTo(slashSaveSt, 1.00); ((Border)s).Background = new SolidColorBrush(accentColor); };
            saveBtn.PreviewMouseLeftButtonDown += (s, e) => SpringTo(slashSaveSt, 0.93);
            saveBtn.PreviewMouseLeftButtonUp += (s, e) => SpringTo(slashSaveSt, 1.00);

            // Only full six-digit input is stored: after '#' is added the length must be 7, and
            // each pair is read as a base-16 byte, so "FF8000" becomes R 255, G 128, B 0. Shorter
            // input such as "F00" still previews but is not saved, nor is input with a character
            // that is not a hex digit, and the box is cleared either way.
            void DoSave()
            {
                string hex = hexBox.Text.Trim();
                if (!hex.StartsWith("#")) hex = "#" + hex;
                // The new color is placed first in the saved list, so it shows as the first custom
                // swatch after the rebuild.
                if (hex.Length == 7 && hex.Skip(1).All(Uri.IsHexDigit))
                    SaveCustomColors(LoadCustomColors().Prepend((hex, Color.FromRgb(
                        Convert.ToByte(hex.Substring(1, 2), 16),
                        Convert.ToByte(hex.Substring(3, 2), 16),
                        Convert.ToByte(hex.Substring(5, 2), 16)))));
                RebuildCustomSwatches();
                hexBox.Text = "";
                previewSwatch.Background = Brushes.Transparent;
            }
            saveBtn.MouseLeftButtonDown += (s, e) => DoSave();
            // Enter in the hex box saves, and Handled stops the key from doing anything else.
            hexBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { DoSave(); e.Handled = true; } };

            var customRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8),
            };
            customRow.Children.Add(previewSwatch);
            customRow.Children.Add(new TextBlock
            {
                Text = "#",
                FontFamily = ff, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = (SolidColorBrush)popup.Resources["SubtleText"],
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
            });
            customRow.Children.Add(hexBorder);
            customRow.Children.Add(saveBtn);
            panel.Children.Add(customRow);

            var resetBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Background = (SolidColorBrush)popup.Resources["PillBackground"],
                Child = new TextBlock
                {
                    Text = isHighlight ? "Clear highlight" : "Default color",
                    FontFamily = ff, FontSize = 11,
                    Foreground = (SolidColorBrush)popup.Resources["SubtleText"],
                },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1, 1),
            };
            var slashResetSt = (ScaleTransform)resetBtn.RenderTransform;
            resetBtn.MouseEnter += (s, e) => { SpringTo(slashResetSt, 1.07); ((Border)s).Background = (SolidColorBrush)popup.Resources["WindowBackground"]; };
            resetBtn.MouseLeave += (s, e) => { SpringTo(slashResetSt, 1.00); ((Border)s).Background = (SolidColorBrush)popup.Resources["PillBackground"]; };
            resetBtn.PreviewMouseLeftButtonDown += (s, e) => SpringTo(slashResetSt, 0.93);
            resetBtn.PreviewMouseLeftButtonUp += (s, e) => SpringTo(slashResetSt, 1.00);
            // Reset sends Transparent (which clears) when picking a highlight and the PrimaryText
            // colour when picking a text color, through the same ApplySlashColor path as the
            // swatches.
            resetBtn.MouseLeftButtonDown += (s, e) =>
            {
                ApplySlashColor(isHighlight ? Colors.Transparent : ((SolidColorBrush)popup.Resources["PrimaryText"]).Color, isHighlight, popup, ref closing);
                e.Handled = true;
            };
            panel.Children.Add(resetBtn);

            var outerBorder = new Border
            {
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16, 14, 16, 14),
                Background = (SolidColorBrush)popup.Resources["WindowBackground"],
                Child = panel,
            };
            popup.Content = outerBorder;

            var idleClose = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            bool everHovered = false;
            // Leaving the picker after having been over it starts a 500 ms check; the picker
            // closes then unless the pointer came back.
            idleClose.Tick += (s, e) =>
            {
                idleClose.Stop();
                if (!closing && !outerBorder.IsMouseOver) { closing = true; popup.Close(); }
            };
            outerBorder.MouseEnter += (s, e) => { everHovered = true; idleClose.Stop(); };
            outerBorder.MouseLeave += (s, e) => { if (everHovered && !closing) idleClose.Start(); };

            // When the picker closes while closing is set, the caret collapses to the start of the
            // selection, so the colored text is no longer shown selected.
            popup.Closed += (s, e) =>
            {
                if (!closing) return;
                NoteContentBox.CaretPosition = NoteContentBox.Selection.Start;
            };
            // Clicking outside deactivates the picker and closes it. Setting closing before Close
            // keeps a second deactivation during the close from closing it again.
            popup.Deactivated += (s, e) =>
            {
                if (closing) return;
                closing = true;
                popup.Close();
            };

            // Blocks until the picker closes; all swatch, save and reset handlers run inside this
            // modal loop.
            popup.ShowDialog();
        }

        /// <summary>
        /// Applies a picked colour to the editor selection and closes the picker once: closing is
        /// shared with the picker's other close paths. Highlights use alpha 100 (the toolbar
        /// swatch 120), so text under them stays readable; a transparent colour clears them.
        /// </summary>
        void ApplySlashColor(Color sc, bool isHighlight, Window popup, ref bool closing)
        {
            if (closing) return;
            closing = true;
            NoteContentBox.Focus();
            if (isHighlight)
            {
                NoteContentBox.Selection.ApplyPropertyValue(TextElement.BackgroundProperty,
                    new SolidColorBrush(Color.FromArgb(Math.Min(sc.A, (byte)100), sc.R, sc.G, sc.B)));
                HighlightSwatchBrush.Color = Color.FromArgb(Math.Min(sc.A, (byte)120), sc.R, sc.G, sc.B);
            }
            else
            {
                NoteContentBox.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, new SolidColorBrush(sc));
                TextColorSwatchBrush.Color = sc;
            }
            popup.Close();
        }

        /// <summary>
        /// Springs a button's scale to the given value over 160 ms.
        /// </summary>
        static void SpringTo(ScaleTransform st, double to) =>
            AnimateScale(st, to, new Duration(TimeSpan.FromMilliseconds(160)));

        // ── Detached block inserts ────────────────────────────────────────────

        void InsertDivider()
        {
            // The rule is a one-pixel rectangle hosted in a BlockUIContainer. An empty paragraph
            // is placed after it so the caret has somewhere to go, since it cannot stand inside
            // the container.
            var rect = new Rectangle
            {
                Height = 1, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Fill = (SolidColorBrush)Resources["DividerColor"],
            };
            var container = new BlockUIContainer(rect) { Margin = new Thickness(0, 6, 0, 6) };
            var newPara = new Paragraph();

            // Find the direct child of Document that contains the caret
            TextElement? caretBlock = NoteContentBox.CaretPosition.Paragraph;
            // Climbs from the caret's paragraph, through cells, rows and list items, to the block
            // that sits directly in the document. A caret inside a table cell or list item
            // therefore places the divider after the whole table or list.
            while (caretBlock != null && caretBlock.Parent != NoteContentBox.Document)
                caretBlock = caretBlock.Parent as TextElement;

            if (caretBlock != null)
            {
                NoteContentBox.Document.Blocks.InsertAfter((Block)caretBlock, container);
                NoteContentBox.Document.Blocks.InsertAfter(container, newPara);
            }
            else
            {
                // With no caret paragraph, or none under the document, the divider and paragraph
                // go at the end of the document.
                NoteContentBox.Document.Blocks.Add(container);
                NoteContentBox.Document.Blocks.Add(newPara);
            }

            NoteContentBox.CaretPosition = newPara.ContentStart;
        }

        void InsertTableWithPrompt()
        {
            // Cancelling either prompt aborts with nothing inserted. Text that does not parse
            // falls back to 2 rows or 3 columns, and InsertTable clamps the range, so "12" rows
            // becomes 8 and "0" columns becomes 1.
            string? rowsStr = PromptString("Insert Table", "Rows (1–8):", "2");
            if (rowsStr == null) return;
            string? colsStr = PromptString("Insert Table", "Columns (1–6):", "3");
            if (colsStr == null) return;
            if (!int.TryParse(rowsStr.Trim(), out int rows)) rows = 2;
            if (!int.TryParse(colsStr.Trim(), out int cols)) cols = 3;
            // Focus comes back to the editor after the prompts, so the caret position used for
            // placing the table is the editor's.
            NoteContentBox.Focus();
            InsertTable(rows, cols);
        }

        void InsertTable(int rows = 2, int cols = 2)
        {
            // Sizes are forced into 1–8 rows and 1–6 columns whatever the caller passes; called
            // with no arguments, the table is 2 by 2.
            rows = Math.Clamp(rows, 1, 8);
            cols = Math.Clamp(cols, 1, 6);
            // All table colors come from the accent: the outer border at alpha 80, cell borders at
            // alpha 60 and the first row tinted at alpha 20 as a header.
            var accentBrush = new SolidColorBrush(((SolidColorBrush)Resources["AccentBrush"]).Color);
            var accentAlpha = new SolidColorBrush(Color.FromArgb(60,
                accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B));

            var table = new System.Windows.Documents.Table
            {
                CellSpacing = 2,
                Margin = new Thickness(0, 6, 0, 6),
                BorderBrush = new SolidColorBrush(Color.FromArgb(80,
                    accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B)),
                BorderThickness = new Thickness(1),
            };

            // Columns
            for (int c = 0; c < cols; c++)
                table.Columns.Add(new System.Windows.Documents.TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            // Row group
            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);

            for (int r = 0; r < rows; r++)
            {
                var row = new System.Windows.Documents.TableRow();
                row.Background = r == 0
                    ? new SolidColorBrush(Color.FromArgb(20,
                        accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B))
                    : Brushes.Transparent;

                for (int c = 0; c < cols; c++)
                {
                    // Every cell gets a paragraph with an empty Run, so each cell has a text
                    // position the caret can enter.
                    var para = new Paragraph(new Run("")) { Margin = new Thickness(0) };
                    var cell = new TableCell(para)
                    {
                        BorderBrush = accentAlpha,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(10, 6, 10, 6),
                    };
                    row.Cells.Add(cell);
                }
                rowGroup.Rows.Add(row);
            }

            // Add a blank paragraph after the table for continued typing
            var afterPara = new Paragraph();

            // Same climb as for dividers: the table goes after the top-level block holding the
            // caret, followed by an empty paragraph, or at the document end when none is found.
            TextElement? caretBlock = NoteContentBox.CaretPosition.Paragraph;
            while (caretBlock != null && caretBlock.Parent != NoteContentBox.Document)
                caretBlock = caretBlock.Parent as TextElement;

            if (caretBlock != null)
            {
                NoteContentBox.Document.Blocks.InsertAfter((Block)caretBlock, table);
                NoteContentBox.Document.Blocks.InsertAfter(table, afterPara);
            }
            else
            {
                NoteContentBox.Document.Blocks.Add(table);
                NoteContentBox.Document.Blocks.Add(afterPara);
            }

            // Position caret in first cell
            var firstCellPara = rowGroup.Rows[0].Cells[0].Blocks.FirstBlock as Paragraph;
            // The caret moves into the first cell, falling back to the paragraph after the table
            // if that cell has no paragraph.
            NoteContentBox.CaretPosition = firstCellPara?.ContentStart ?? afterPara.ContentStart;
        }

        void InsertQuote()
        {
            // Block properties (a left accent bar of 3 and padding) are applied to the paragraphs
            // the selection touches, and foreground and italic style to the selected text. The
            // accent and subtle brushes are applied as they are in Resources, without copying.
            var tr = NoteContentBox.Selection;
            tr.ApplyPropertyValue(Block.BorderBrushProperty, (SolidColorBrush)Resources["AccentBrush"]);
            tr.ApplyPropertyValue(Block.BorderThicknessProperty, new Thickness(3, 0, 0, 0));
            tr.ApplyPropertyValue(Block.PaddingProperty, new Thickness(12, 4, 4, 4));
            tr.ApplyPropertyValue(TextElement.ForegroundProperty, (SolidColorBrush)Resources["SubtleText"]);
            tr.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
        }

        // ── Keyboard shortcuts ────────────────────────────────────────────────

        void NoteContentBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+F / Ctrl+H
            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Runs in the preview phase, before the editor handles the key. Because the
                // Control test uses != 0, Ctrl+Shift+F and Ctrl+Shift+H also open the find bar.
                e.Handled = true;
                OpenFindBar(false);
                return;
            }
            if (e.Key == Key.H && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                OpenFindBar(true);
                return;
            }

            // Slash popup navigation
            if (_slashActive)
            {
                // While a popup is active, arrows, Tab, Enter and Escape drive that popup and are
                // consumed. Other keys go on to the editor, so typing keeps editing the text after
                // the trigger.
                if (e.Key == Key.Down) { MovePopupSelection(1); e.Handled = true; return; }
                if (e.Key == Key.Up) { MovePopupSelection(-1); e.Handled = true; return; }
                if (e.Key == Key.Tab || e.Key == Key.Enter) { CommitSlashSelection(); e.Handled = true; return; }
                if (e.Key == Key.Escape) { CloseSlashPopup(deleteSlash: true); e.Handled = true; return; }
            }
            // The slash popup is checked first, so if both flags are set, its keys win.
            if (_noteLinkActive)
            {
                if (e.Key == Key.Down) { MovePopupSelection(1); e.Handled = true; return; }
                if (e.Key == Key.Up) { MovePopupSelection(-1); e.Handled = true; return; }
                if (e.Key == Key.Tab || e.Key == Key.Enter) { CommitNoteLinkSelection(); e.Handled = true; return; }
                if (e.Key == Key.Escape) { CloseNoteLinkPopup(deleteTrigger: true); e.Handled = true; return; }
            }

            // Markdown shortcuts on Space
            if (e.Key == Key.Space && !_slashActive && !_noteLinkActive)
                if (TryApplyMarkdownShortcut(Key.Space))
                { e.Handled = true; return; }

            // Block structural Enter
            if (e.Key == Key.Enter && !_slashActive && !_noteLinkActive
                && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                // Plain Enter first tries a markdown shortcut, then block-aware handling.
                // Shift+Enter skips both and reaches the editor's own line handling, and a handled
                // Enter syncs the note from the editor right away.
                if (TryApplyMarkdownShortcut(Key.Enter)) { e.Handled = true; SyncCurrentNoteFromEditor(); return; }
                if (HandleBlockEnter()) { e.Handled = true; SyncCurrentNoteFromEditor(); return; }
            }

            // Block backspace
            if (e.Key == Key.Back && !_slashActive && !_noteLinkActive)
                if (HandleBlockBackspace()) { e.Handled = true; SyncCurrentNoteFromEditor(); return; }
        }
    }
}
