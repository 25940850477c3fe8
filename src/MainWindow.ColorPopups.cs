/*
 * Builds the editor's colour controls and slash-menu rows in code rather than from XAML templates.
 * Two palette surfaces share SharedPalettes and MakeSwatch. One is a modal borderless window from
 * OpenMiniColorPopup that reports back only through its apply and reset callbacks. The other is
 * the toolbar popups, whose content BuildToolbarColorPopup rebuilds on every open and whose picks
 * go to applyToolbarColor. A window-level mouse handler closes those popups when a press lands
 * outside both the popup and its picker button, using IsDescendantOf to walk visual and logical
 * parents, while buttons and swatches share AnimateScale-driven scale feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TextBlock = System.Windows.Controls.TextBlock;

namespace CysaTra
{
    public partial class MainWindow
    {
        // ── Unified mini color popup ───────────────────────────────────────
        private void OpenMiniColorPopup(string title, Action<Color> apply, Action reset,
                                        string resetLabel = "Reset")
        {
            // Opens a chromeless, transparent, topmost window centred on the main window and
            // blocks in ShowDialog until a swatch or the reset button closes it. The choice comes
            // back only through apply or reset, and if the window closes any other way, neither is
            // called.
            var win = new Window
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
            // The popup is its own window and does not search the main window's resources, so the
            // styles and accent dictionaries are merged in here.
            win.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/AccentColors.xaml") });
            win.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/Themes/Styles.xaml") });
            // Copies the current colour of each of these brushes from the main window into a fresh
            // brush that overrides the merged theme value. A key the main window cannot resolve
            // keeps whatever the merged dictionaries hold, because the indexer below also searches
            // merged dictionaries. The copies are snapshots, so a theme change while the dialog is
            // open does not reach it.
            foreach (var key in new[] { "WindowBackground", "PillBackground", "PrimaryText", "SubtleText",
                                         "DividerColor", "AccentBrush", "PillButtonHover", "NoteCardSelectedBackground" })
            {
                if (TryFindResource(key) is SolidColorBrush b)
                    win.Resources[key] = new SolidColorBrush(b.Color);
            }

            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            // Each key is expected to resolve to a SolidColorBrush; AccentBrush is dereferenced
            // for its Color at once.
            var accentColor = ((SolidColorBrush)win.Resources["AccentBrush"]).Color;
            var subtleText = (SolidColorBrush)win.Resources["SubtleText"];
            var primaryText = (SolidColorBrush)win.Resources["PrimaryText"];
            var pillBg = (SolidColorBrush)win.Resources["PillBackground"];
            var dividerColor = (SolidColorBrush)win.Resources["DividerColor"];

            var root = new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = (SolidColorBrush)win.Resources["WindowBackground"],
                Padding = new Thickness(14, 12, 14, 12),
            };
            var rootStack = new StackPanel();

            rootStack.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = ff, FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = primaryText,
                Margin = new Thickness(0, 0, 0, 10),
            });

            var paletteStack = new StackPanel();
            // One labelled group per palette category. Swatches here get an empty tooltip, unlike
            // the toolbar popup, which shows colour names.
            foreach (var category in SharedPalettes)
            {
                paletteStack.Children.Add(new TextBlock
                {
                    Text = category.Family,
                    FontFamily = ff, FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = subtleText,
                    Margin = new Thickness(0, 8, 0, 4),
                });
                var wrap = new WrapPanel();
                foreach (var (colorName, c) in category.Colors)
                {
                    // Each swatch applies its colour and then closes the window, which returns
                    // control from ShowDialog to the caller.
                    wrap.Children.Add(MakeSwatch(c, "",
                        color => { apply(color); win.Close(); }, accentColor));
                }
                paletteStack.Children.Add(wrap);
            }

            // Only the palette scrolls, once it passes 280 units tall; the title, divider and
            // reset button stay fixed outside the scroll area.
            rootStack.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 280,
                Content = paletteStack,
            });

            rootStack.Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(0, 10, 0, 8),
                Background = dividerColor
            });

            // Reset button with spring animations
            var resetBtnWinSt = new ScaleTransform(1, 1);
            var resetBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 6, 12, 6),
                Background = pillBg,
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = resetLabel, FontFamily = ff, FontSize = 11, Foreground = subtleText },
                HorizontalAlignment = HorizontalAlignment.Left,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = resetBtnWinSt,
            };
            // Hover grows to 1.06 and leaving returns to 1.0. Press shrinks to 0.92, and release
            // animates back to 1.0 with 1.08 and 60 as the extra AnimateScale arguments that the
            // other three calls leave at zero.
            resetBtn.MouseEnter += (_, _) => AnimateScale(resetBtnWinSt, 1.06, new Duration(TimeSpan.FromMilliseconds(160)), 0, 0);
            resetBtn.MouseLeave += (_, _) => AnimateScale(resetBtnWinSt, 1.00, new Duration(TimeSpan.FromMilliseconds(200)), 0, 0);
            resetBtn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(resetBtnWinSt, 0.92, new Duration(TimeSpan.FromMilliseconds(70)), 0, 0);
            resetBtn.PreviewMouseLeftButtonUp += (_, _) => AnimateScale(resetBtnWinSt, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.08, 60);
            // Reset fires on press, not on release, and then closes the dialog.
            resetBtn.MouseLeftButtonDown += (_, _) => { reset(); win.Close(); };
            rootStack.Children.Add(resetBtn);

            root.Child = rootStack;
            // The transparent 12-unit padding around the rounded card gives the 24-radius drop
            // shadow room to draw inside the window's bounds.
            var winOuterBorder = new Border { Padding = new Thickness(12), Background = Brushes.Transparent };
            winOuterBorder.Child = root;
            winOuterBorder.Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Direction = 270,
                Color = Colors.Black,
                Opacity = 0.10,
                RenderingBias = RenderingBias.Quality,
            };
            win.Content = winOuterBorder;
            win.ShowDialog();
        }
        // ─────────────────────────────────────────────────────────────────────

        // ── Slash-command context menu ──────────────────────────────────────
        private Border MakeContextMenuRow(SlashCommand cmd, int index, bool selected)
        {
            // Builds one clickable slash-menu row with an icon column followed by the label. The
            // selected background is a new brush made from the current NoteCardSelectedBackground
            // colour, so a later resource change does not alter rows already built.
            var row = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 12, 6),
                Background = selected
                    ? new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color)
                    : Brushes.Transparent,
                Cursor = Cursors.Hand,
                Tag = index,
            };
            var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // The fixed 22-unit icon column keeps labels aligned whether the row shows a vector
            // icon or a text glyph.
            var iconBorder = new Border { Width = 22, VerticalAlignment = VerticalAlignment.Center };
            // When IconPath is set, it is parsed as path markup by Geometry.Parse, which throws on
            // malformed data; otherwise the Icon text is shown in the same column.
            if (cmd.IconPath != null)
            {
                iconBorder.Child = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse(cmd.IconPath),
                    Stroke = (System.Windows.Media.Brush)Resources["SubtleText"],
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                    Fill = System.Windows.Media.Brushes.Transparent,
                    Width = 13,
                    Height = 13,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                };
            }
            else
            {
                iconBorder.Child = new TextBlock
                {
                    Text = cmd.Icon,
                    FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                    FontSize = 13,
                    Foreground = (System.Windows.Media.Brush)Resources["SubtleText"],
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            stack.Children.Add(iconBorder);

            stack.Children.Add(new TextBlock
            {
                Text = cmd.Label,
                FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
                FontSize = 13,
                Foreground = (System.Windows.Media.Brush)Resources["PrimaryText"],
                VerticalAlignment = VerticalAlignment.Center,
            });

            row.Child = stack;
            // Hover paints the selected colour and leaving paints transparent, so a row built as
            // selected loses its highlight once the pointer has passed over it.
            row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(((SolidColorBrush)Resources["NoteCardSelectedBackground"]).Color);
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonDown += (_, _) =>
            {
                // The menu closes and focus returns to NoteContentBox before cmd.Apply runs, so
                // the command runs with the editor focused and the menu gone.
                ContextMenuPopup.IsOpen = false;
                NoteContentBox.Focus();
                cmd.Apply();
            };
            return row;
        }
        // ───────────────────────────────────────────────────────────────────

        // ── Close open color popups when clicking anywhere outside them ──
        private void MainWindow_CloseColorPopupsOnClickOutside(object sender, MouseButtonEventArgs e)
        {
            // Closes each open toolbar colour popup unless the press landed inside that popup's
            // content border or its picker button. A press on the button is left to
            // TextColorPicker_Click or HighlightPicker_Click, which toggle the popup themselves.
            // An original source that is not a DependencyObject becomes null and counts as
            // outside, closing any open popup.
            var src = e.OriginalSource as DependencyObject;

            if (TextColorPopup.IsOpen)
            {
                bool overPicker = src != null && IsDescendantOf(src, TextColorPickerBorder);
                bool overPopup  = src != null && IsDescendantOf(src, TextColorPopupBorder);
                if (!overPicker && !overPopup)
                    TextColorPopup.IsOpen = false;
            }

            if (HighlightColorPopup.IsOpen)
            {
                bool overPicker = src != null && IsDescendantOf(src, HighlightPickerBorder);
                bool overPopup  = src != null && IsDescendantOf(src, HighlightColorPopupBorder);
                if (!overPicker && !overPopup)
                    HighlightColorPopup.IsOpen = false;
            }

            // The custom colour popup gets the same outside-click check with the same source,
            // including when it is null.
            CloseCustomColorPopupIfClickedOutside(src);
        }

        /// <summary>
        /// Returns a stopped timer; once the caller starts it, it polls shouldClose every 500 ms.
        /// The first tick that sees true stops the timer before calling close, so close runs at
        /// most once per Start.
        /// </summary>
        private static System.Windows.Threading.DispatcherTimer MakeIdleTimer(
            Func<bool> shouldClose, Action close)
        {
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            t.Tick += (_, _) =>
            {
                if (!shouldClose()) return;
                t.Stop();
                close();
            };
            return t;
        }

        /// <summary>
        /// Walks up from child until it meets ancestor or runs out of parents. Visual and Visual3D
        /// nodes use their visual parent. Other nodes, such as text elements, and visual nodes with
        /// no visual parent fall back to their logical parent. Example: a press on a Run inside a
        /// TextBlock in TextColorPopupBorder goes Run to TextBlock by logical parent, then by
        /// visual parents up to the border, and returns true.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject child, DependencyObject ancestor)
        {
            DependencyObject? cur = child;
            while (cur != null)
            {
                if (cur == ancestor) return true;
                DependencyObject? parent = null;
                // Any exception from the visual lookup is swallowed and treated as no visual
                // parent, so the logical parent is tried instead.
                try
                {
                    parent = cur is System.Windows.Media.Visual || cur is System.Windows.Media.Media3D.Visual3D
                             ? System.Windows.Media.VisualTreeHelper.GetParent(cur)
                             : null;
                }
                catch { }
                // The loop ends when both lookups give null; reaching a root without meeting
                // ancestor returns false.
                cur = parent ?? System.Windows.LogicalTreeHelper.GetParent(cur);
            }
            return false;
        }

        // ── Unified toolbar color popup ─────────────────────────────────
        private void BuildToolbarColorPopup(StackPanel stack, bool isHighlight, Popup popup)
        {
            // Clears and rebuilds the whole popup on each open, so brushes reflect current
            // resources and controls from earlier opens never pile up. Within this method,
            // isHighlight only changes the title and the reset label; every pick goes through
            // applyToolbarColor.
            stack.Children.Clear();

            var resources = this.Resources;
            var ff = new FontFamily("Segoe UI Variable Text, Segoe UI");
            var accentColor = ((SolidColorBrush)resources["AccentBrush"]).Color;
            var subtleText = (SolidColorBrush)resources["SubtleText"];
            var primaryText = (SolidColorBrush)resources["PrimaryText"];
            var pillBg = (SolidColorBrush)resources["PillBackground"];
            var dividerColor = (SolidColorBrush)resources["DividerColor"];

            // A pick colours the selection and the toolbar swatch and leaves the popup open.
            // Highlights use alpha 100 (the swatch 120), as in the slash picker. null clears the
            // highlight or gives the text the default PrimaryText colour.
            void applyToolbarColor(Color? picked)
            {
                var c = picked ?? (isHighlight ? Colors.Transparent : primaryText.Color);
                if (isHighlight)
                {
                    ApplyBackground(Color.FromArgb(Math.Min(c.A, (byte)100), c.R, c.G, c.B));
                    HighlightSwatchBrush.Color = Color.FromArgb(Math.Min(c.A, (byte)120), c.R, c.G, c.B);
                }
                else
                {
                    ApplyForeground(c);
                    TextColorSwatchBrush.Color = c;
                }
            }

            // Title
            stack.Children.Add(new TextBlock
            {
                Text = isHighlight ? "Highlight" : "Text Color",
                FontFamily = ff,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = primaryText,
                Margin = new Thickness(0, 0, 0, 10)
            });

            var paletteStack = new StackPanel();
            // Saved custom colours come first, newest first; a right-click removes one.
            var customSwatches = new WrapPanel();
            paletteStack.Children.Add(customSwatches);
            void RefreshCustomSwatches()
            {
                customSwatches.Children.Clear();
                foreach (var (hex, c) in LoadCustomColors())
                {
                    var sw = MakeSwatch(c, hex + " (Right-click to delete)", x => applyToolbarColor(x), accentColor);
                    sw.MouseRightButtonDown += (_, me) =>
                    {
                        me.Handled = true;
                        SaveCustomColors(LoadCustomColors().Where(x => x.Hex != hex));
                        RefreshCustomSwatches();
                    };
                    customSwatches.Children.Add(sw);
                }
            }

            foreach (var category in SharedPalettes)
            {
                paletteStack.Children.Add(new TextBlock
                {
                    Text = category.Family,
                    FontFamily = ff,
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = subtleText,
                    Margin = new Thickness(0, 8, 0, 4),
                });
                var wrap = new WrapPanel();
                foreach (var (colorName, c) in category.Colors)
                {
                    // Swatches here show the colour name as a tooltip and, unlike the modal
                    // dialog, leave the popup open after applying.
                    wrap.Children.Add(MakeSwatch(c, colorName,
                        x => applyToolbarColor(x), accentColor));
                }
                paletteStack.Children.Add(wrap);
            }

            // Custom swatches are refreshed on every rebuild, and again after each save below.
            RefreshCustomSwatches();

            var paletteScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 280,
                Content = paletteStack,
            };
            stack.Children.Add(paletteScroll);

            // Divider
            stack.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(0, 10, 0, 8),
                Background = dividerColor
            });

            // Hex preview swatch
            var hexPreview = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = Brushes.Transparent,
                BorderBrush = new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };

            // Hex TextBox
            var hexBox = new TextBox
            {
                Width = 80,
                FontFamily = ff,
                FontSize = 12,
                Foreground = primaryText,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 4),
                MaxLength = 6,
                CharacterCasing = CharacterCasing.Upper,
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };

            var hexBoxBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = pillBg,
                Child = hexBox,
                Margin = new Thickness(0, 0, 6, 0),
                Padding = new Thickness(0)
            };

            // The '#' is a separate label, so the box holds only the six digits its MaxLength
            // allows.
            var hashSign = new TextBlock
            {
                Text = "#",
                FontFamily = ff,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = subtleText,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0),
            };

            // Update preview on hex change
            hexBox.TextChanged += (_, _) =>
            {
                // The preview updates only when the text is exactly six hex digits; partial or
                // invalid input leaves the last valid preview colour in place. Example: "FF8800"
                // parses to 0xFF8800, giving R 255, G 136, B 0.
                var hex = hexBox.Text.TrimStart('#');
                if (hex.Length == 6 && uint.TryParse(hex,
                    System.Globalization.NumberStyles.HexNumber, null, out uint argb))
                {
                    // FromRgb always gives full alpha; six hex digits leave the top byte of the
                    // parsed value at zero.
                    hexPreview.Background = new SolidColorBrush(Color.FromRgb(
                        (byte)((argb >> 16) & 0xFF),
                        (byte)((argb >> 8) & 0xFF),
                        (byte)(argb & 0xFF)));
                }
            };

            // Spring scale transform for save button
            var saveBtnSt = new ScaleTransform(1, 1);

            // Save button to add custom color
            var saveBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(accentColor),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "Save",
                    FontFamily = ff,
                    FontSize = 11,
                    Foreground = Brushes.White
                },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = saveBtnSt
            };
            // Same hover and press scale pattern as the dialog's reset button.
            saveBtn.MouseEnter += (_, _) => AnimateScale(saveBtnSt, 1.06, new Duration(TimeSpan.FromMilliseconds(160)), 0, 0);
            saveBtn.MouseLeave += (_, _) => AnimateScale(saveBtnSt, 1.00, new Duration(TimeSpan.FromMilliseconds(200)), 0, 0);
            saveBtn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(saveBtnSt, 0.92, new Duration(TimeSpan.FromMilliseconds(70)), 0, 0);
            saveBtn.PreviewMouseLeftButtonUp += (_, _) => AnimateScale(saveBtnSt, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.08, 60);
            // Save fires on press or Enter. Text that is not exactly six hex digits after trimming,
            // including text with a '#', returns without saving. A valid colour is stored with
            // AddCustomColor, the swatches are refreshed so it appears, and then it is applied
            // through applyToolbarColor.
            void SaveHex()
            {
                var hex = hexBox.Text.Trim().ToUpperInvariant();
                if (hex.Length != 6 || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint argb)) return;
                var c = Color.FromRgb((byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)(argb & 0xFF));
                AddCustomColor(c);
                RefreshCustomSwatches();
                applyToolbarColor(c);
            }
            saveBtn.MouseLeftButtonDown += (_, _) => SaveHex();
            // Enter in the hex box saves too, like the slash picker's.
            hexBox.KeyDown += (_, ke) =>
            {
                if (ke.Key == Key.Return) { SaveHex(); ke.Handled = true; }
            };

            // Left to right, the row shows the preview circle, the '#', the input box and Save.
            var pickerRow = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };
            pickerRow.Children.Add(hexPreview);
            pickerRow.Children.Add(hashSign);
            pickerRow.Children.Add(hexBoxBorder);
            pickerRow.Children.Add(saveBtn);
            stack.Children.Add(pickerRow);

            // Reset / Clear button
            var resetBtn = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 5, 12, 5),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = pillBg,
                Child = new TextBlock
                {
                    Text = isHighlight ? "Clear highlight" : "Default color",
                    FontFamily = ff,
                    FontSize = 10,
                    Foreground = subtleText
                }
            };

            // Spring scale transform for reset button
            var resetBtnSt = new ScaleTransform(1, 1);
            resetBtn.RenderTransformOrigin = new Point(0.5, 0.5);
            resetBtn.RenderTransform = resetBtnSt;
            // Same scale feedback as Save, applied through the transform attached just above.
            resetBtn.MouseEnter += (_, _) => AnimateScale(resetBtnSt, 1.06, new Duration(TimeSpan.FromMilliseconds(160)), 0, 0);
            resetBtn.MouseLeave += (_, _) => AnimateScale(resetBtnSt, 1.00, new Duration(TimeSpan.FromMilliseconds(200)), 0, 0);
            resetBtn.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(resetBtnSt, 0.92, new Duration(TimeSpan.FromMilliseconds(70)), 0, 0);
            resetBtn.PreviewMouseLeftButtonUp += (_, _) => AnimateScale(resetBtnSt, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.08, 60);
            // Reset passes null instead of a colour, on press; its label reads Clear highlight or
            // Default color depending on isHighlight.
            resetBtn.MouseLeftButtonDown += (_, _) => applyToolbarColor(null);
            stack.Children.Add(resetBtn);
        }

        /// <summary>
        /// Makes a 24-unit round swatch that passes sc to applyColor on press, leaving it to the
        /// callback whether anything closes. Hover outlines the swatch in the accent colour at
        /// alpha 200 and scales it to 1.18; leaving restores the faint 25-alpha black outline and
        /// scale 1.0. Each swatch owns its ScaleTransform, so animating one never moves another.
        /// </summary>
        private Border MakeSwatch(Color sc, string tip, Action<Color> applyColor, Color accentColor)
        {
            var st = new ScaleTransform(1, 1);
            var swatch = new Border
            {
                Width = 24, Height = 24,
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(2, 2, 2, 2),
                Cursor = Cursors.Hand,
                Background = new SolidColorBrush(sc),
                BorderBrush = new SolidColorBrush(Color.FromArgb(25, 0, 0, 0)),
                BorderThickness = new Thickness(1.5),
                ToolTip = tip,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = st,
            };
            swatch.MouseEnter += (_, _) =>
            {
                swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(200, accentColor.R, accentColor.G, accentColor.B));
                swatch.BorderThickness = new Thickness(2.5);
                AnimateScale(st, 1.18, new Duration(TimeSpan.FromMilliseconds(150)), 0, 0);
            };
            swatch.MouseLeave += (_, _) =>
            {
                swatch.BorderBrush = new SolidColorBrush(Color.FromArgb(25, 0, 0, 0));
                swatch.BorderThickness = new Thickness(1.5);
                AnimateScale(st, 1.00, new Duration(TimeSpan.FromMilliseconds(200)), 0, 0);
            };
            // Press shrinks to 0.85, and release runs back to 1.0 with 1.2 and 60 as the extra
            // AnimateScale arguments.
            swatch.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.85, new Duration(TimeSpan.FromMilliseconds(60)), 0, 0);
            swatch.PreviewMouseLeftButtonUp += (_, _) => AnimateScale(st, 1.0, new Duration(TimeSpan.FromMilliseconds(80)), 1.2, 60);
            swatch.MouseLeftButtonDown += (_, e) =>
            {
                applyColor(sc);
            };
            return swatch;
        }

        // ── Saved custom colours ─────────────────────────────────────────
        // _customColors holds upper-case six-digit hex without '#', newest first, at most 20;
        // the pickers see them as ("#RRGGBB", Color) pairs. Entries that do not parse are skipped.
        private List<(string Hex, Color Color)> LoadCustomColors()
        {
            var list = new List<(string Hex, Color Color)>();
            foreach (var h in _customColors)
                try { list.Add(("#" + h, (Color)ColorConverter.ConvertFromString("#" + h))); } catch { }
            return list;
        }

        private void SaveCustomColors(IEnumerable<(string Hex, Color Color)> colors)
        {
            var hexes = colors.Select(x => x.Hex.TrimStart('#').ToUpperInvariant()).Distinct().Take(20).ToList();
            _customColors.Clear();
            _customColors.AddRange(hexes);
            Persist();
        }

        private void AddCustomColor(Color c) =>
            SaveCustomColors(LoadCustomColors().Prepend(($"#{c.R:X2}{c.G:X2}{c.B:X2}", c)));

        /// <summary>
        /// Closes the custom theme colour popup unless the press landed inside it.
        /// </summary>
        private void CloseCustomColorPopupIfClickedOutside(DependencyObject? src)
        {
            if (_customColorPopup is { IsOpen: true } p && (src == null || p.Child == null || !IsDescendantOf(src, p.Child)))
                p.IsOpen = false;
        }

        /// <summary>
        /// Marks the press handled, then toggles: an open text popup just closes. Otherwise the
        /// highlight popup is closed so that only one colour popup shows at a time, then the
        /// content is rebuilt and the text popup opens.
        /// </summary>
        private void TextColorPicker_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (TextColorPopup.IsOpen)
            {
                TextColorPopup.IsOpen = false;
                return;
            }
            HighlightColorPopup.IsOpen = false;
            BuildToolbarColorPopup(TextColorPopupStack, false, TextColorPopup);
            TextColorPopup.IsOpen = true;
        }

        /// <summary>
        /// Mirrors TextColorPicker_Click for the highlight popup, closing the text popup instead.
        /// </summary>
        private void HighlightPicker_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (HighlightColorPopup.IsOpen)
            {
                HighlightColorPopup.IsOpen = false;
                return;
            }
            TextColorPopup.IsOpen = false;
            BuildToolbarColorPopup(HighlightColorPopupStack, true, HighlightColorPopup);
            HighlightColorPopup.IsOpen = true;
        }

        private void TextColor_Click(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Press spring for rows that are not buttons (the sort popup's rows), like the other
        /// Attach* helpers: a shrink on press and a small overshoot back to 1.0 on release.
        /// </summary>
        private static class RowPressSpring
        {
            internal static void Attach(FrameworkElement row)
            {
                var st = new ScaleTransform(1.0, 1.0);
                row.RenderTransform = st;
                row.RenderTransformOrigin = new Point(0.5, 0.5);
                row.PreviewMouseLeftButtonDown += (_, _) => AnimateScale(st, 0.96, new Duration(TimeSpan.FromMilliseconds(70)));
                row.PreviewMouseLeftButtonUp   += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(60)), overshoot: 1.02, overshootDelay: 55);
                row.MouseLeave                 += (_, _) => AnimateScale(st, 1.0,  new Duration(TimeSpan.FromMilliseconds(200)));
            }
        }
    }
}
